/*
 * Holds the turf, dirt and steeplechase checkboxes and reports any change to them through
 * FilterChanged, following the same path of generated setter, hook and suppression check as the
 * other filter groups.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>Filter by surface: turf / dirt / steeplechase.</summary>
public partial class SurfaceFilter : ObservableObject, IFilterGroup
{
    [ObservableProperty] private bool _includeTurf = true;
    [ObservableProperty] private bool _includeDirt = true;
    [ObservableProperty] private bool _includeSteeplechase = true;

    /// <summary>
    /// Carries no arguments, so subscribers read the flags back from this instance.
    /// </summary>
    public event System.Action? FilterChanged;

    /// <summary>When true, filter property changes do not fire FilterChanged.</summary>
    public bool SuppressEvents { get; set; }

    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    partial void OnIncludeTurfChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeDirtChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeSteeplechaseChanged(bool value) => RaiseFilterChanged();
}
