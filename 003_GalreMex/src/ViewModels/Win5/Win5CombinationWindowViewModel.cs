/*
 * Fills the combination-list window from an optimization result. Initialize asks
 * Win5CombinationGenerator for the row items and for the header text, which it builds from the
 * selection counts and the combination count. It sets HasResults when at least one race in the
 * WIN5 info has finished.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5組み合わせ一覧ウインドウのViewModel
/// </summary>
public partial class Win5CombinationWindowViewModel : ObservableObject
{
    public ObservableCollection<Win5CombinationItem> Combinations { get; } = new();

    [ObservableProperty] private string _headerDisplay = string.Empty;
    [ObservableProperty] private bool _hasResults;

    public void Initialize(
        Win5OptimizationResult result,
        Win5Info win5Info,
        IReadOnlyList<Dictionary<int, int>> ninkiPerRace)
    {
        // The items are fully materialized before Combinations is cleared, so an exception during
        // generation leaves the existing list untouched.
        var items = Win5CombinationGenerator.Generate(result, win5Info, ninkiPerRace).ToList();

        var header = Win5CombinationGenerator.GetHeaderDisplay(result.SelectionCounts, result.CombinationCount);
        var hasResults = win5Info.Races.Any(r => r.IsFinished);

        Combinations.Clear();
        foreach (var item in items)
            Combinations.Add(item);

        HeaderDisplay = header;
        HasResults = hasResults;
    }
}
