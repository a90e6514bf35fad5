/*
 * Holds the backtest result shown in the view, which is either one strategy's result or a combined
 * result built from the selected strategies, together with a text summary, per-statistic display
 * strings and a flat bet list. The display strings are computed from CurrentResult and
 * SkippedRaceCount, so every path that changes them (UpdateFromResult, UpdateFromMultipleResults,
 * Clear) raises their change notifications by hand after setting the backing properties.
 * UpdateFromMultipleResults hands off to Clear when no selected strategy has a result and to
 * UpdateFromResult when exactly one does, and only builds a combined result for two or more.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// バックテスト結果管理クラス
/// </summary>
public partial class BacktestResultManager : ObservableObject
{
    [ObservableProperty]
    private bool _hasResult = false;

    /// <summary>
    /// Either the result passed to UpdateFromResult or the combined object built in
    /// UpdateFromMultipleResults, and null after Clear; every Display property reads from it.
    /// </summary>
    [ObservableProperty]
    private BacktestResult? _currentResult;

    [ObservableProperty]
    private string _summaryDisplay = string.Empty;

    /// <summary>
    /// SkippedDisplay is computed from this value, so each update also raises a notification for
    /// SkippedDisplay explicitly.
    /// </summary>
    [ObservableProperty]
    private int _skippedRaceCount = 0;

    [ObservableProperty]
    private int _totalPredictionRaceCount = 0;

    /// <summary>
    /// The same collection instance is kept for the object's lifetime and is cleared and refilled
    /// in place, so UI bindings stay attached.
    /// </summary>
    public ObservableCollection<BetResultDisplayItem> BetResultDisplayItems { get; } = new();

    /// <summary>
    /// スキップ表示テキスト
    /// </summary>
    public string SkippedDisplay =>
        SkippedRaceCount <= 0
            ? string.Empty
            : $"※ {SkippedRaceCount:N0}レースでモデル推論が利用できず、バックテスト対象から除外しました";

    // ============================================================
    // 各統計項目の個別表示プロパティ
    // ============================================================
    public string HitRateDisplay => CurrentResult == null ? "-" : $"{CurrentResult.HitRate * 100:F1}%";
    public string ReturnRateDisplay => CurrentResult == null ? "-" : $"{CurrentResult.ReturnRate * 100:F1}%";
    /// <summary>
    /// Custom sign format: positive values get a leading plus, negatives a minus and zero shows as
    /// "0", e.g. 1500 gives "+1,500円" and -200 gives "-200円".
    /// </summary>
    public string TotalProfitDisplay => CurrentResult == null ? "-" : $"{CurrentResult.TotalProfit:+#,0;-#,0;0}円";
    public string MaxDrawdownDisplay => CurrentResult == null ? "-" : $"{CurrentResult.MaxDrawdown:N0}円";
    public string TotalRacesDisplay => CurrentResult == null ? "-" : $"{CurrentResult.TotalRaces:N0}";
    public string HitsDisplay => CurrentResult == null ? "-" : $"{CurrentResult.Hits:N0}";
    public string TotalInvestmentDisplay => CurrentResult == null ? "-" : $"{CurrentResult.TotalInvestment:N0}円";
    public string TotalReturnDisplay => CurrentResult == null ? "-" : $"{CurrentResult.TotalReturn:N0}円";

    /// <summary>
    /// バックテスト実行時の情報をもとに結果表示を更新
    /// </summary>
    public void UpdateFromResult(BacktestResult result, int skippedRaceCount = 0, int totalPredictionRaceCount = 0)
    {
        // CurrentResult is assigned before NotifyDisplayPropertiesChanged runs, so listeners that
        // re-read the Display properties see the new values.
        CurrentResult = result;
        HasResult = true;
        SkippedRaceCount = skippedRaceCount;
        TotalPredictionRaceCount = totalPredictionRaceCount;
        SummaryDisplay = BuildSummaryDisplay(result, skippedRaceCount, totalPredictionRaceCount);
        OnPropertyChanged(nameof(SkippedDisplay));
        NotifyDisplayPropertiesChanged();

        // The list is cleared even when the new result has no BetResults, so rows from an earlier
        // result never remain.
        BetResultDisplayItems.Clear();
        if (result.BetResults is { } betResults)
        {
            foreach (var item in BetResultDisplayItem.CreateFromBetResults(betResults))
            {
                BetResultDisplayItems.Add(item);
            }
        }
    }

    /// <summary>
    /// 複数戦略の結果をもとに結果表示を更新
    /// </summary>
    public void UpdateFromMultipleResults(
        IReadOnlyList<SelectableStrategyItem> strategies,
        int skippedRaceCount = 0,
        int totalPredictionRaceCount = 0)
    {
        // Only strategies that are both selected and have a result count; unselected strategies
        // that hold results are ignored.
        var results = strategies
            .Where(s => s.IsSelected && s.Result != null)
            .Select(s => s.Result!)
            .ToList();

        if (results.Count == 0)
        {
            Clear();
            return;
        }

        if (results.Count == 1)
        {
            UpdateFromResult(results[0], skippedRaceCount, totalPredictionRaceCount);
            return;
        }

        // The combined result sets only the summed and maximum fields listed here, and the rate
        // and profit displays read whatever BacktestResult exposes for those members on this
        // object.
        var combined = new BacktestResult
        {
            StrategyId = "combined",
            StrategyDisplayName = $"複合（{results.Count}戦略）",
            TotalRaces = results.Max(r => r.TotalRaces),
            TotalBets = results.Sum(r => r.TotalBets),
            Hits = results.Sum(r => r.Hits),
            TotalInvestment = results.Sum(r => r.TotalInvestment),
            TotalReturn = results.Sum(r => r.TotalReturn),
            MaxDrawdown = results.Max(r => r.MaxDrawdown),
            BetResults = new List<BetResult>()
        };

        CurrentResult = combined;
        HasResult = true;
        SkippedRaceCount = skippedRaceCount;
        TotalPredictionRaceCount = totalPredictionRaceCount;
        SummaryDisplay = BuildMultiStrategySummaryDisplay(strategies, skippedRaceCount, totalPredictionRaceCount);
        OnPropertyChanged(nameof(SkippedDisplay));
        NotifyDisplayPropertiesChanged();

        BetResultDisplayItems.Clear();

        // Flattens bets from all selected strategies, treating a null list as empty, and sorts
        // them by race id and then strategy id so bets on the same race appear together.
        var allBetResults = results
            .SelectMany(r => r.BetResults ?? new List<BetResult>())
            .OrderBy(b => b.RaceId)
            .ThenBy(b => b.StrategyId)
            .ToList();

        // Numbering restarts at 1 and runs across the merged list, so Index reflects the sorted
        // position rather than each strategy's own order.
        var index = 1;
        foreach (var bet in allBetResults)
        {
            BetResultDisplayItems.Add(new BetResultDisplayItem(bet, index++));
        }
    }

    /// <summary>
    /// 結果をクリア
    /// </summary>
    public void Clear()
    {
        // Resets every backing value to its initial state and then notifies the computed
        // properties, leaving the display strings at "-" or empty.
        CurrentResult = null;
        HasResult = false;
        SummaryDisplay = string.Empty;
        SkippedRaceCount = 0;
        TotalPredictionRaceCount = 0;
        BetResultDisplayItems.Clear();
        OnPropertyChanged(nameof(SkippedDisplay));
        NotifyDisplayPropertiesChanged();
    }

    /// <summary>
    /// 各統計項目プロパティの変更通知を発火
    /// </summary>
    private void NotifyDisplayPropertiesChanged()
    {
        OnPropertyChanged(nameof(HitRateDisplay));
        OnPropertyChanged(nameof(ReturnRateDisplay));
        OnPropertyChanged(nameof(TotalProfitDisplay));
        OnPropertyChanged(nameof(MaxDrawdownDisplay));
        OnPropertyChanged(nameof(TotalRacesDisplay));
        OnPropertyChanged(nameof(HitsDisplay));
        OnPropertyChanged(nameof(TotalInvestmentDisplay));
        OnPropertyChanged(nameof(TotalReturnDisplay));
    }

    /// <summary>
    /// Builds the multi-line summary for a single result; the two breakdown lines appear only when
    /// skippedRaceCount is positive.
    /// </summary>
    private static string BuildSummaryDisplay(BacktestResult result, int skippedRaceCount, int totalPredictionRaceCount)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"戦略: {result.StrategyDisplayName}");
        sb.AppendLine($"対象レース数: {result.TotalRaces:N0}");
        if (skippedRaceCount > 0)
        {
            sb.AppendLine($"  - モデル予測成功: {result.TotalRaces:N0}レース");
            sb.AppendLine($"  - 推論不可スキップ: {skippedRaceCount:N0}レース");
        }
        sb.AppendLine($"総賭け回数: {result.TotalBets:N0}");
        sb.AppendLine($"的中数: {result.Hits:N0}");
        sb.AppendLine($"的中率: {result.HitRate * 100:F1}%");
        sb.AppendLine($"総投資額: {result.TotalInvestment:N0}円");
        sb.AppendLine($"総払戻額: {result.TotalReturn:N0}円");
        sb.AppendLine($"収支: {result.TotalProfit:N0}円");
        sb.AppendLine($"回収率: {result.ReturnRate * 100:F1}%");
        sb.AppendLine($"最大ドローダウン: {result.MaxDrawdown:N0}円");
        return sb.ToString();
    }

    private static string BuildMultiStrategySummaryDisplay(
        IReadOnlyList<SelectableStrategyItem> strategies,
        int skippedRaceCount,
        int totalPredictionRaceCount)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("【複数戦略サマリー】");

        // Uses the same filter as UpdateFromMultipleResults, so the summary and the combined
        // totals cover the same strategies.
        var selectedStrategies = strategies.Where(s => s.IsSelected && s.Result != null).ToList();

        foreach (var strategy in selectedStrategies)
        {
            var result = strategy.Result!;
            sb.AppendLine();
            sb.AppendLine($"■ {result.StrategyDisplayName}");
            sb.AppendLine($"  的中率: {result.HitRate * 100:F1}% | 回収率: {result.ReturnRate * 100:F1}%");
            sb.AppendLine($"  投資: {result.TotalInvestment:N0}円 → 払戻: {result.TotalReturn:N0}円");
            sb.AppendLine($"  収支: {result.TotalProfit:N0}円");
        }

        // The total block appears only when at least two strategies are listed.
        if (selectedStrategies.Count > 1)
        {
            var totalInv = selectedStrategies.Sum(s => s.Result!.TotalInvestment);
            var totalRet = selectedStrategies.Sum(s => s.Result!.TotalReturn);
            var totalProfit = totalRet - totalInv;
            // Falls back to 0 when total investment is 0 to avoid dividing by zero; otherwise, for
            // example, an investment of 10,000 with a return of 8,500 gives 0.85, shown as
            // "85.0%".
            var totalReturnRate = totalInv > 0 ? (double)totalRet / (double)totalInv : 0;

            sb.AppendLine();
            sb.AppendLine("【合計】");
            sb.AppendLine($"  投資: {totalInv:N0}円 → 払戻: {totalRet:N0}円");
            sb.AppendLine($"  収支: {totalProfit:N0}円 | 回収率: {totalReturnRate * 100:F1}%");
        }

        if (skippedRaceCount > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"※ {skippedRaceCount:N0}レースで推論不可によりスキップ");
        }

        return sb.ToString();
    }
}
