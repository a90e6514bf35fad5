/*
 * Holds one horse-number-axis column for a selectable list. DisplayText adds the (×18頭) mark to
 * BaseName, and the NotifyPropertyChangedFor attribute raises a DisplayText change whenever
 * BaseName changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard
{
    /// <summary>
    /// 馬番軸（×18頭）カラムのモデル
    /// </summary>
    public partial class HorseBaseColumnItem : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        private string _baseName = string.Empty;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// 画面表示用テキスト
        /// </summary>
        public string DisplayText => $"{BaseName} (×18頭)";
    }
}
