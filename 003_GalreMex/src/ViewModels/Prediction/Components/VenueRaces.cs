/*
 * Holds one venue's heading and its races for the race list. Only IsExpanded is observable and it
 * starts expanded; the name and races are fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// レース一覧の 1 競馬場分（見出しと、その場のレース）。
/// </summary>
public partial class VenueRaces : ObservableObject
{
    public VenueRaces(string displayName, IReadOnlyList<RaceListItem> races)
    {
        DisplayName = displayName;
        Races = races;
    }

    public string DisplayName { get; }

    public IReadOnlyList<RaceListItem> Races { get; }

    [ObservableProperty]
    private bool _isExpanded = true;
}
