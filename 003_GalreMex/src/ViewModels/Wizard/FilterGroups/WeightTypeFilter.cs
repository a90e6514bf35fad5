/*
 * Holds five weight-type checkboxes, each starting true, and turns every real change to one of
 * them into a FilterChanged call unless SuppressEvents is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>Filter by handicapping weight type: ハンデ / 別定 / 馬齢 / 定量 / その他.</summary>
public partial class WeightTypeFilter : ObservableObject, IFilterGroup
{
    [ObservableProperty] private bool _includeHandicap = true;
    [ObservableProperty] private bool _includeSpecialWeight = true;
    [ObservableProperty] private bool _includeWeightForAge = true;
    [ObservableProperty] private bool _includeFixedWeight = true;
    [ObservableProperty] private bool _includeOtherWeightType = true;

    public event System.Action? FilterChanged;

    /// <summary>When true, filter property changes do not fire FilterChanged.</summary>
    public bool SuppressEvents { get; set; }

    /// <summary>
    /// SuppressEvents is checked at each change. Setting it, assigning several flags and then
    /// clearing it gives no FilterChanged for those assignments, and clearing it does not replay
    /// them.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    partial void OnIncludeHandicapChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeSpecialWeightChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeWeightForAgeChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeFixedWeightChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeOtherWeightTypeChanged(bool value) => RaiseFilterChanged();
}
