/*
 * Holds the per-column transformation items shown on screen, turns them into a config dictionary
 * keyed by column name for saving, and tracks the latest pending load task. CanShowTransformations
 * is raised by hand after Clear and SetTransformations, because collection changes do not notify
 * that computed property.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

public partial class TransformationSettingsManager : ObservableObject, ITransformationSettingsManager
{
    [ObservableProperty]
    private bool _isExpanded;

    public ObservableCollection<TransformationItem> FeatureTransformations { get; } = new();

    public bool CanShowTransformations => FeatureTransformations.Count > 0;

    public Array TransformationTypes => Enum.GetValues(typeof(TransformationType));

    public List<AggregationMethodItem> AggregationMethods => AggregationMethodItem.AvailableMethods;

    public void Clear()
    {
        FeatureTransformations.Clear();
        OnPropertyChanged(nameof(CanShowTransformations));
    }

    public void SetTransformations(IEnumerable<TransformationItem> items)
    {
        FeatureTransformations.Clear();
        foreach (var item in items)
        {
            FeatureTransformations.Add(item);
        }

        OnPropertyChanged(nameof(CanShowTransformations));
    }

    public Dictionary<string, TransformationConfig> GetTransformationsDictionary()
    {
        // ToDictionary throws on duplicate names, so column names must be unique. The
        // missing-value strategy is null when none is selected.
        return FeatureTransformations.ToDictionary(
            t => t.Name,
            t => new TransformationConfig
            {
                Type = t.TransformationType,
                MinCategoryFrequency = t.MinCategoryFrequency,
                MaxCategories = t.MaxCategories,
                CoverageRatio = t.CoverageRatio,
                NumberOfBits = t.NumberOfBits,
                BinCount = t.BinCount,
                MissingValueStrategy = t.SelectedMissingValueStrategy?.Strategy.ToConfigString()
            });
    }

    private Task _pendingLoad = Task.CompletedTask;

    public void RegisterPendingLoad(Task loadTask)
    {
        // A new task replaces the previous one rather than chaining onto it; null is rejected.
        _pendingLoad = loadTask ?? throw new ArgumentNullException(nameof(loadTask));
    }

    public async Task WaitForPendingLoadAsync()
    {
        // 待機中に読み込みが差し替えられても、最新の読み込みが終わるまで待つ。
        Task current;
        do
        {
            current = _pendingLoad;
            // If RegisterPendingLoad swapped in a new task during the await, the loop awaits that
            // one too. Exceptions from an awaited task propagate to the caller.
            await current;
        }
        while (!ReferenceEquals(current, _pendingLoad));
    }
}
