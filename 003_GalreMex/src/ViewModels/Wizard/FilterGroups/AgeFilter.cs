/*
 * Holds the age checkboxes for one filter group, all starting checked, and turns each change into
 * one FilterChanged notification that carries no data. The toolkit-generated setters call the
 * matching OnXChanged hook only when the new value differs. Every hook goes through
 * RaiseFilterChanged, so listeners learn that something changed but not which box.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>
/// 馬齢フィルタグループ
/// </summary>
public partial class AgeFilter : ObservableObject, IFilterGroup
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
    /// With no subscribers the null-conditional call does nothing. Changes made while suppressed
    /// are not queued, so whoever clears SuppressEvents must trigger any refresh itself.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    /// <summary>2歳を含める</summary>
    [ObservableProperty]
    private bool _include2yo = true;

    /// <summary>3歳を含める</summary>
    [ObservableProperty]
    private bool _include3yo = true;

    /// <summary>3歳以上を含める</summary>
    [ObservableProperty]
    private bool _include3yoAndUp = true;

    /// <summary>4歳以上を含める</summary>
    [ObservableProperty]
    private bool _include4yoAndUp = true;

    partial void OnInclude2yoChanged(bool value) => RaiseFilterChanged();

    partial void OnInclude3yoChanged(bool value) => RaiseFilterChanged();

    partial void OnInclude3yoAndUpChanged(bool value) => RaiseFilterChanged();

    partial void OnInclude4yoAndUpChanged(bool value) => RaiseFilterChanged();
}
