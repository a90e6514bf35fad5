/*
 * Represents one strategy in the selection list, holding its identity, chart color, the selected
 * and shown-in-graph flags, and its own backtest result. Assigning Result triggers
 * OnResultChanged, which notifies HasResult and every per-strategy Display property and rebuilds
 * this strategy's bet list, so these views update without BacktestResultManager.
 * BacktestResultManager reads IsSelected and Result to decide which strategies to combine.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest.Models;
using OxyPlot;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// 選択可能な戦略アイテム
/// </summary>
public partial class SelectableStrategyItem : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Converts the OxyPlot color to a WPF color from its red, green and blue channels only, so the
    /// result is always fully opaque.
    /// </summary>
    public System.Windows.Media.Color WpfColor => 
        System.Windows.Media.Color.FromRgb(Color.R, Color.G, Color.B);

    public OxyColor Color { get; set; } = OxyColors.CornflowerBlue;

    public bool HasResult => Result != null;

    /// <summary>
    /// Read by BacktestResultManager to decide which strategies go into the combined result and
    /// summary.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _showInGraph = true;

    /// <summary>
    /// この戦略のベッドリストデータ（戦略ごと）
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<BetResultDisplayItem> BetResultDisplayItems { get; } =
        new();

    [ObservableProperty]
    private BacktestResult? _result;

    /// <summary>
    /// Runs after Result is assigned a different value; HasResult and the Display properties are
    /// computed and raise no notifications of their own, so each of them is notified here.
    /// </summary>
    partial void OnResultChanged(BacktestResult? value)
    {
        // 戦略詳細の各統計値は Result プロパティを参照するため、Result の設定時に通知
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(HitRateDisplay));
        OnPropertyChanged(nameof(ReturnRateDisplay));
        OnPropertyChanged(nameof(TotalProfitDisplay));
        OnPropertyChanged(nameof(MaxDrawdownDisplay));
        OnPropertyChanged(nameof(TotalRacesDisplay));
        OnPropertyChanged(nameof(HitsDisplay));
        OnPropertyChanged(nameof(TotalInvestmentDisplay));
        OnPropertyChanged(nameof(TotalReturnDisplay));

        // Assigning null clears this strategy's list; otherwise it is refilled from the new result
        // and numbered from 1 in the result's own bet order.
        BetResultDisplayItems.Clear();
        if (value?.BetResults is { } betResults)
        {
            var index = 1;
            foreach (var betResult in betResults)
            {
                BetResultDisplayItems.Add(new BetResultDisplayItem(betResult, index++));
            }
        }
    }

    // ============================================================
    // 各戦略の統計項目の個別表示プロパティ
    // ============================================================
    public string HitRateDisplay => Result == null ? "-" : $"{Result.HitRate * 100:F1}%";
    public string ReturnRateDisplay => Result == null ? "-" : $"{Result.ReturnRate * 100:F1}%";
    public string TotalProfitDisplay => Result == null ? "-" : $"{Result.TotalProfit:+#,0;-#,0;0}円";
    public string MaxDrawdownDisplay => Result == null ? "-" : $"{Result.MaxDrawdown:N0}円";
    public string TotalRacesDisplay => Result == null ? "-" : $"{Result.TotalRaces:N0}";
    public string HitsDisplay => Result == null ? "-" : $"{Result.Hits:N0}";
    public string TotalInvestmentDisplay => Result == null ? "-" : $"{Result.TotalInvestment:N0}円";
    public string TotalReturnDisplay => Result == null ? "-" : $"{Result.TotalReturn:N0}円";
}
