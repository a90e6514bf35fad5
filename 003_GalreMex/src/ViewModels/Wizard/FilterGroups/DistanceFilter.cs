/*
 * Holds the distance-band checkboxes plus an optional custom range, and reports any edit through a
 * single FilterChanged event. Each generated property setter calls its OnXChanged hook only when
 * the value actually changes. All eight hooks go through RaiseFilterChanged, which SuppressEvents
 * can silence during batch updates.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>
/// 距離フィルタグループ
/// </summary>
public partial class DistanceFilter : ObservableObject, IFilterGroup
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
    /// Nothing is buffered while suppressed: edits made with SuppressEvents true produce no event
    /// at all, even after the flag is reset.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    /// <summary>スプリント～短距離を含める</summary>
    [ObservableProperty]
    private bool _includeSprint = true;

    /// <summary>マイルを含める</summary>
    [ObservableProperty]
    private bool _includeMile = true;

    /// <summary>中距離を含める</summary>
    [ObservableProperty]
    private bool _includeMiddle = true;

    /// <summary>クラシックディスタンスを含める</summary>
    [ObservableProperty]
    private bool _includeClassic = true;

    /// <summary>長距離を含める</summary>
    [ObservableProperty]
    private bool _includeLong = true;

    /// <summary>任意距離で絞り込むかどうか（チェックタブのみ）</summary>
    [ObservableProperty]
    private bool _useCustomDistance;

    /// <summary>任意距離の最小値（チェックタブのみ）</summary>
    [ObservableProperty]
    private int _customMinDistance = 1000;

    /// <summary>任意距離の最大値（チェックタブのみ）</summary>
    [ObservableProperty]
    private int _customMaxDistance = 3600;

    partial void OnIncludeSprintChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeMileChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeMiddleChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeClassicChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeLongChanged(bool value) => RaiseFilterChanged();

    partial void OnUseCustomDistanceChanged(bool value) => RaiseFilterChanged();

    /// <summary>
    /// Min and max each fire their own event and neither setter touches the other. Moving from
    /// 1000–3600 to 1200–1400 therefore fires twice, with 1200–3600 seen in between. These events
    /// fire even while UseCustomDistance is false.
    /// </summary>
    partial void OnCustomMinDistanceChanged(int value) => RaiseFilterChanged();

    partial void OnCustomMaxDistanceChanged(int value) => RaiseFilterChanged();
}
