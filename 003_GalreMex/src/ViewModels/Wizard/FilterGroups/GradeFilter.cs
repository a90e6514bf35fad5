/*
 * Holds six grade-class checkboxes, all starting checked, and turns any edit to one of them into a
 * FilterChanged event carrying no data, so listeners must re-read every property to rebuild their
 * view. Generated setters reach the OnXChanged hooks only when the value differs, so assigning an
 * unchanged value raises nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>
/// 格付フィルタグループ
/// </summary>
public partial class GradeFilter : ObservableObject, IFilterGroup
{
    /// <summary>
    /// フィルタ条件が変更されたときに発火する
    /// </summary>
    public event Action? FilterChanged;

    /// <summary>
    /// FilterChanged の発火を一時的に抑止するかどうかのフラグ。
    /// 一括設定中に true に設定すると、プロパティ変更時の再検索を抑止できる。
    /// </summary>
    public bool SuppressEvents { get; set; }

    /// <summary>
    /// During a batch update with SuppressEvents true, unchecking all six raises no events. Without
    /// the flag the same batch would fire six times, once per property.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    /// <summary>グレード競走を含める</summary>
    [ObservableProperty]
    private bool _includeGraded = true;

    /// <summary>障害グレード競走を含める</summary>
    [ObservableProperty]
    private bool _includeJumpGraded = true;

    /// <summary>非重賞の特別競走を含める</summary>
    [ObservableProperty]
    private bool _includeNonGradedStakes = true;

    /// <summary>リステッドを含める</summary>
    [ObservableProperty]
    private bool _includeListed = true;

    /// <summary>オープン特別を含める</summary>
    [ObservableProperty]
    private bool _includeOpenSpecial = true;

    /// <summary>その他のグレードを含める</summary>
    [ObservableProperty]
    private bool _includeOtherGrade = true;

    partial void OnIncludeGradedChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeJumpGradedChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeNonGradedStakesChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeListedChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeOpenSpecialChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeOtherGradeChanged(bool value) => RaiseFilterChanged();
}
