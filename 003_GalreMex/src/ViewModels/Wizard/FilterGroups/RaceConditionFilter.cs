/*
 * Holds six race-condition checkboxes as observable bool properties and turns any change to them
 * into one parameterless FilterChanged notification. The toolkit-generated setters call the
 * matching On...Changed hook, which forwards to RaiseFilterChanged. SuppressEvents silences only
 * FilterChanged, while PropertyChanged still fires.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>Filter by race condition: 3win/2win/1win/新馬/未勝利/OP.</summary>
public partial class RaceConditionFilter : ObservableObject, IFilterGroup
{
    /// <summary>
    /// All flags start true, so a fresh instance excludes nothing.
    /// </summary>
    [ObservableProperty] private bool _include3WinClass = true;
    [ObservableProperty] private bool _include2WinClass = true;
    [ObservableProperty] private bool _include1WinClass = true;
    [ObservableProperty] private bool _includeNewcomer = true;
    [ObservableProperty] private bool _includeMaiden = true;
    [ObservableProperty] private bool _includeOpen = true;

    public event System.Action? FilterChanged;

    /// <summary>When true, filter property changes do not fire FilterChanged.</summary>
    public bool SuppressEvents { get; set; }

    /// <summary>
    /// Generated setters skip the hook when the new value equals the old one, so reassigning a
    /// value raises nothing.
    /// </summary>
    private void RaiseFilterChanged()
    {
        if (!SuppressEvents)
            FilterChanged?.Invoke();
    }

    partial void OnInclude3WinClassChanged(bool value) => RaiseFilterChanged();
    partial void OnInclude2WinClassChanged(bool value) => RaiseFilterChanged();
    partial void OnInclude1WinClassChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeNewcomerChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeMaidenChanged(bool value) => RaiseFilterChanged();
    partial void OnIncludeOpenChanged(bool value) => RaiseFilterChanged();
}
