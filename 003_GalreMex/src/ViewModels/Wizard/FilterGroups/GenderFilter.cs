/*
 * Holds the five sex-restriction checkboxes, all checked by default. Generated setters invoke the
 * matching OnXChanged hook only on an actual value change, and each hook calls RaiseFilterChanged,
 * giving listeners one parameterless signal per edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>
/// 性別条件フィルタグループ
/// </summary>
public partial class GenderFilter : ObservableObject, IFilterGroup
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
    /// SuppressEvents is read at the moment of each change, so setting it back to false afterwards
    /// does not replay the skipped notifications.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    /// <summary>性別限定なし</summary>
    [ObservableProperty]
    private bool _includeNoRestriction = true;

    /// <summary>牝馬限定</summary>
    [ObservableProperty]
    private bool _includeFillyOnly = true;

    /// <summary>牡馬・セン馬限定</summary>
    [ObservableProperty]
    private bool _includeColtGeldingOnly = true;

    /// <summary>牡馬・牝馬限定</summary>
    [ObservableProperty]
    private bool _includeColtFillyOnly = true;

    /// <summary>その他の性別条件</summary>
    [ObservableProperty]
    private bool _includeOtherSexRestriction = true;

    partial void OnIncludeNoRestrictionChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeFillyOnlyChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeColtGeldingOnlyChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeColtFillyOnlyChanged(bool value) => RaiseFilterChanged();

    partial void OnIncludeOtherSexRestrictionChanged(bool value) => RaiseFilterChanged();
}
