/*
 * Provides the tuning metric list and the betting strategy list, and keeps the selection valid for
 * the current task type. The constructor fills strategies from an optional factory, selects the
 * first strategy and selects Auto. UpdateTuningMetricAvailability then enables metrics for a task
 * type and falls back to Auto if the selected metric becomes disabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest;
using GalreMex.Services.Training.Models;
using System.Collections.ObjectModel;
using System.Linq;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

public partial class TuningMetricSettingsManager : ObservableObject, ITuningMetricSettingsManager
{
    /// <summary>
    /// The first entry must stay Auto, because the constructor selects index 0 as the default.
    /// </summary>
    public ObservableCollection<TuningMetricTypeItem> TuningMetricTypes { get; } = new()
    {
        new(TuningMetricType.Auto, "自動（タスクに応じて選択）", "二値分類→AUC、回帰→R²、多クラス分類→MacroAccuracy"),
        new(TuningMetricType.AUC, "AUC", "ROC曲線下面積（二値分類向け）", TaskType.BinaryClassification),
        new(TuningMetricType.Accuracy, "精度（Accuracy）", "正解率",
            TaskType.BinaryClassification, TaskType.MulticlassClassification),
        new(TuningMetricType.F1Score, "F1スコア", "適合率と再現率の調和平均（二値分類向け）", TaskType.BinaryClassification),
        new(TuningMetricType.RSquared, "R²（決定係数）", "回帰タスク向け", TaskType.Regression),
        new(TuningMetricType.ReturnRate, "回収率", "バックテストベースの回収率評価（時間がかかります）")
    };

    public ObservableCollection<BettingStrategyItem> AvailableBettingStrategies { get; } = new();

    [ObservableProperty]
    private TuningMetricTypeItem? _selectedTuningMetric;

    [ObservableProperty]
    private BettingStrategyItem? _selectedBettingStrategy;

    /// <summary>
    /// This is a computed property, so OnSelectedTuningMetricChanged raises its change
    /// notification.
    /// </summary>
    public bool IsReturnRateSelected => SelectedTuningMetric?.Type == TuningMetricType.ReturnRate;

    partial void OnSelectedTuningMetricChanged(TuningMetricTypeItem? value)
    {
        OnPropertyChanged(nameof(IsReturnRateSelected));
    }

    public TuningMetricSettingsManager(IBettingStrategyFactory? bettingStrategyFactory = null)
    {
        // Without a factory, the strategy list stays empty and SelectedBettingStrategy stays null,
        // so a captured setup stores no strategy id.
        if (bettingStrategyFactory != null)
        {
            foreach (var strategy in bettingStrategyFactory.GetAvailableStrategies())
            {
                AvailableBettingStrategies.Add(new BettingStrategyItem(strategy));
            }
            if (AvailableBettingStrategies.Count > 0)
            {
                SelectedBettingStrategy = AvailableBettingStrategies[0];
            }
        }
        SelectedTuningMetric = TuningMetricTypes[0];
    }

    public void UpdateTuningMetricAvailability(TaskType taskType)
    {
        foreach (var item in TuningMetricTypes)
        {
            item.IsEnabled = item.SupportsTaskType(taskType);
        }

        // When a task type change disables the chosen metric, the selection falls back to Auto.
        // First throws if the Auto entry is ever removed.
        if (SelectedTuningMetric != null && !SelectedTuningMetric.IsEnabled)
        {
            SelectedTuningMetric = TuningMetricTypes.First(x => x.Type == TuningMetricType.Auto);
        }
    }
}
