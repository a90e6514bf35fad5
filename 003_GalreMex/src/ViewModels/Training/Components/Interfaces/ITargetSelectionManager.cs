using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 予測対象選択を管理するマネージャーのインターフェース
/// </summary>
public interface ITargetSelectionManager : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
    /// <summary>
    /// 利用可能な予測対象タイプのコレクション
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<TargetTypeItem> AvailableTargetTypes { get; }

    /// <summary>
    /// 選択された予測対象
    /// </summary>
    TargetTypeItem? SelectedTargetType { get; set; }

    /// <summary>
    /// 予測対象が選択されているかどうか
    /// </summary>
    bool HasSelectedTarget { get; }

    /// <summary>
    /// 予測対象が選択されたときに発生するイベントです
    /// </summary>
    event System.EventHandler<TargetTypeItem>? TargetSelected;

    /// <summary>
    /// データ粒度に基づいて予測対象を更新します
    /// </summary>
    /// <param name="granularity">データ粒度</param>
    void UpdateAvailableTargetTypes(DataGranularity granularity);

    /// <summary>
    /// クラス不均衡対策が有効かどうか
    /// </summary>
    bool UseUnbalancedClassHandling { get; set; }

    /// <summary>
    /// 正例の割合（正例数 / 総データ数）
    /// </summary>
    double? PositiveClassRatio { get; set; }

    /// <summary>
    /// クラス不均衡対策を表示するかどうか
    /// </summary>
    bool ShowUnbalancedClassHandling { get; }

    /// <summary>
    /// 正例割合の表示テキスト
    /// </summary>
    string PositiveClassRatioDisplay { get; }

    /// <summary>
    /// 正例割合を計算します
    /// </summary>
    /// <param name="targetType">予測対象</param>
    System.Threading.Tasks.Task CalculatePositiveClassRatioAsync(TargetType targetType);

    /// <summary>
    /// 正例割合を計算します（既定値の更新制御付き）
    /// </summary>
    /// <param name="targetType">予測対象</param>
    /// <param name="updateHandlingDefault">UseUnbalancedClassHandling の既定値を更新するかどうか</param>
    System.Threading.Tasks.Task CalculatePositiveClassRatioAsync(TargetType targetType, bool updateHandlingDefault);
}
