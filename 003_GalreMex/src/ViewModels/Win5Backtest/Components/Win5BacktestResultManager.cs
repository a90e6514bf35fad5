/*
 * Keeps WIN5 backtest results per scenario and exposes their summaries plus display rows for the
 * selected summary. In incremental use, InitializeForIncrementalUpdate registers an empty list per
 * scenario id. Each AddRoundResults call appends to those lists and rebuilds all summaries.
 * UpdateFromResults instead replaces everything with ready-made summaries. Any change of
 * SelectedSummary rebuilds RoundDisplayItems through the generated change hook.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// WIN5バックテストの結果管理を行うクラス
/// </summary>
public partial class Win5BacktestResultManager : ObservableObject
{
    /// <summary>
    /// 各シナリオの蓄積済み回次結果 (ScenarioId → RoundResults)
    /// </summary>
    private readonly Dictionary<string, List<Win5BacktestRoundResult>> _scenarioRoundResults = new();

    public ObservableCollection<Win5BacktestSummary> Summaries { get; } = new();
    public ObservableCollection<Win5BacktestRoundDisplayItem> RoundDisplayItems { get; } = new();

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private Win5BacktestSummary? _selectedSummary;

    /// <summary>
    /// Called by the generated setter, so setting null also empties the round rows.
    /// </summary>
    partial void OnSelectedSummaryChanged(Win5BacktestSummary? value)
    {
        UpdateRoundDisplayItems();
    }

    /// <summary>
    /// インクリメンタル更新の初期化
    /// 各シナリオのSummaryを空で作成し、回次結果をリアルタイム追加可能にする
    /// </summary>
    public void InitializeForIncrementalUpdate(
        IReadOnlyList<Win5BacktestScenario> scenarios)
    {
        _scenarioRoundResults.Clear();
        Summaries.Clear();
        RoundDisplayItems.Clear();
        HasResult = false;
        SelectedSummary = null;

        foreach (var scenario in scenarios)
        {
            // Only ids registered here accept results later; a duplicate id ends up with a single
            // fresh list.
            _scenarioRoundResults[scenario.Id] = new List<Win5BacktestRoundResult>();
        }
    }

    /// <summary>
    /// 新しい回次結果をリアルタイムで追加し、各サマリーを更新する
    /// </summary>
    public void AddRoundResults(
        IReadOnlyList<Win5BacktestRoundResult> roundResults,
        IReadOnlyList<Win5BacktestScenario> scenarios)
    {
        // 新しい回次結果を各シナリオのリストに追加
        foreach (var result in roundResults)
        {
            // Results for an unregistered scenario id are dropped.
            if (_scenarioRoundResults.TryGetValue(result.ScenarioId, out var list))
            {
                list.Add(result);
            }
        }

        // 現在選択中のシナリオを記憶
        var selectedScenarioId = SelectedSummary?.ScenarioId;

        // Summariesを再構築 (回次結果が蓄積されたらすぐ表示)
        Summaries.Clear();
        // Summaries follow the order of scenarios, and a scenario with no results yet gets no
        // summary.
        foreach (var scenario in scenarios)
        {
            if (_scenarioRoundResults.TryGetValue(scenario.Id, out var accumulated) && accumulated.Count > 0)
            {
                // The summary keeps a reference to this same accumulated list as its RoundResults,
                // so later appends also show up in it.
                Summaries.Add(BuildSummary(scenario, accumulated));
            }
        }

        HasResult = Summaries.Count > 0;

        // 選択を復元
        if (selectedScenarioId != null)
        {
            // The old summary objects are gone, so the selection moves to the rebuilt one with the
            // same id, or falls back to the first summary.
            SelectedSummary = Summaries.FirstOrDefault(s => s.ScenarioId == selectedScenarioId)
                              ?? Summaries.FirstOrDefault();
        }
        else
        {
            SelectedSummary = Summaries.FirstOrDefault();
        }
    }

    /// <summary>
    /// バックテスト結果を更新する
    /// </summary>
    public void UpdateFromResults(IReadOnlyList<Win5BacktestSummary> summaries)
    {
        // Emptying the dictionary means later AddRoundResults calls drop every result until
        // InitializeForIncrementalUpdate runs again.
        _scenarioRoundResults.Clear();
        Summaries.Clear();
        foreach (var summary in summaries)
        {
            Summaries.Add(summary);
        }

        HasResult = Summaries.Count > 0;
        // Selecting the first summary fills RoundDisplayItems through the change hook.
        SelectedSummary = Summaries.FirstOrDefault();
    }

    /// <summary>
    /// 結果をクリアする
    /// </summary>
    public void Clear()
    {
        _scenarioRoundResults.Clear();
        Summaries.Clear();
        SelectedSummary = null;
        RoundDisplayItems.Clear();
        HasResult = false;
    }

    /// <summary>
    /// SelectedSummaryの回次結果から表示用アイテムを更新
    /// </summary>
    private void UpdateRoundDisplayItems()
    {
        RoundDisplayItems.Clear();
        // A missing selection or a missing round list leaves the rows empty.
        if (SelectedSummary?.RoundResults == null) return;

        // Indexes are 1-based and follow the order of RoundResults.
        int index = 1;
        foreach (var result in SelectedSummary.RoundResults)
        {
            RoundDisplayItems.Add(Win5BacktestRoundDisplayItem.CreateFrom(result, index++));
        }
    }

    /// <summary>
    /// 蓄積済み回次結果からサマリーを計算する
    /// </summary>
    private static Win5BacktestSummary BuildSummary(
        Win5BacktestScenario scenario,
        List<Win5BacktestRoundResult> roundResults)
    {
        // 部分的中分布を計算 (0～5個の的中数の分布)
        var partialHitDist = new int[6];
        foreach (var result in roundResults)
        {
            // PartialHitCount indexes the array directly, so it must be between 0 and 5, or this
            // throws.
            partialHitDist[result.PartialHitCount]++;
        }

        // 最大ドローダウン計算
        long maxDrawdown = 0;
        // The peak starts at 0, so losses from the very first round count as drawdown. For profits
        // +100, -300, +50 the running balance is 100, -200, -150. The peak stays 100, the
        // drawdowns are 0, 300, 250, and the maximum is 300.
        long peakBalance = 0;
        long runningBalance = 0;
        foreach (var result in roundResults)
        {
            runningBalance += result.Profit;
            if (runningBalance > peakBalance)
                peakBalance = runningBalance;

            var drawdown = peakBalance - runningBalance;
            if (drawdown > maxDrawdown)
                maxDrawdown = drawdown;
        }

        // SkippedRounds is always 0 here; totals are plain sums over the accumulated rounds.
        return new Win5BacktestSummary
        {
            ScenarioId = scenario.Id,
            ScenarioDisplayName = scenario.DisplayName,
            TotalRounds = roundResults.Count,
            Win5Hits = roundResults.Count(r => r.IsWin5Hit),
            PartialHitDistribution = partialHitDist,
            TotalInvestment = roundResults.Sum(r => r.Investment),
            TotalReturn = roundResults.Sum(r => r.Payout),
            MaxDrawdown = maxDrawdown,
            SkippedRounds = 0,
            RoundResults = roundResults
        };
    }
}
