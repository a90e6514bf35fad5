/*
 * Holds the latest WIN5 optimization result with display strings exposed as CommunityToolkit
 * observable properties. UpdateResult copies or formats values from a result, and Clear resets
 * every display to "-". Result raises no change notification of its own, but HasResult, which is
 * set right after it, does. Win5InfoCoordinator reads HasResult and Result together before syncing
 * predictions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// Win5ViewModelから切り出した最適化結果管理マネージャー
/// </summary>
public partial class Win5OptimizationManager : ObservableObject
{
    /// <summary>
    /// 最適化結果
    /// </summary>
    public Win5OptimizationResult? Result { get; private set; }

    /// <summary>
    /// 最適化結果があるかどうか
    /// </summary>
    [ObservableProperty]
    private bool _hasResult;

    /// <summary>
    /// 組合せ数表示
    /// </summary>
    [ObservableProperty]
    private string _combinationCountDisplay = "-";

    /// <summary>
    /// 合計金額表示
    /// </summary>
    [ObservableProperty]
    private string _totalCostDisplay = "-";

    /// <summary>
    /// WIN5的中確率表示
    /// </summary>
    [ObservableProperty]
    private string _win5ProbabilityDisplay = "-";

    /// <summary>
    /// オッズ逆数積（参考）表示
    /// </summary>
    [ObservableProperty]
    private string _oddsShareProductDisplay = "-";

    /// <summary>
    /// 予算表示
    /// </summary>
    [ObservableProperty]
    private string _budgetDisplay = "-";

    /// <summary>
    /// 選択数パターン表示
    /// </summary>
    [ObservableProperty]
    private string _selectionPatternDisplay = "-";

    /// <summary>
    /// 必要WIN5的中確率表示
    /// </summary>
    [ObservableProperty]
    private string _targetProbabilityDisplay = "-";

    /// <summary>
    /// 必要確率の達成状況表示
    /// </summary>
    [ObservableProperty]
    private string _targetAchievementDisplay = "-";

    /// <summary>
    /// 最適化結果を更新
    /// </summary>
    public void UpdateResult(Win5OptimizationResult result)
    {
        // Result is assigned before HasResult, so handlers reacting to the HasResult change
        // already see the new result.
        Result = result;
        HasResult = true;

        CombinationCountDisplay = result.CombinationCountDisplay;
        TotalCostDisplay = result.TotalCostDisplay;
        Win5ProbabilityDisplay = result.Win5ProbabilityDisplay;
        OddsShareProductDisplay = result.OddsShareProductDisplay;
        // Example: a budget of 10000 displays as "¥10,000", with the separator taken from the
        // current culture.
        BudgetDisplay = $"¥{result.Budget:N0}";
        // Example: selection counts [1, 2, 3, 1, 2] display as "1-2-3-1-2".
        SelectionPatternDisplay = string.Join("-", result.SelectionCounts);

        // 必要確率の達成状況は、目標確率指定モードで目標確率がある場合のみ表示する。
        if (result.InputMode == Win5OptimizationInputMode.TargetProbabilityBased
            && result.TargetProbability is not null)
        {
            // The probability is stored as a fraction, so 0.0123 displays as "1.23%".
            TargetProbabilityDisplay = $"{result.TargetProbability.Value * 100:F2}%";
            TargetAchievementDisplay = result.IsTargetAchieved
                ? "達成"
                : "未達（上限内の最大確率パターン）";
        }
        else
        {
            TargetProbabilityDisplay = "-";
            TargetAchievementDisplay = "-";
        }
    }

    /// <summary>
    /// 最適化結果をクリア
    /// </summary>
    public void Clear()
    {
        // Result is cleared before HasResult turns false, so handlers never see a stale result
        // alongside a false flag.
        Result = null;
        HasResult = false;

        CombinationCountDisplay = "-";
        TotalCostDisplay = "-";
        Win5ProbabilityDisplay = "-";
        OddsShareProductDisplay = "-";
        BudgetDisplay = "-";
        SelectionPatternDisplay = "-";
        TargetProbabilityDisplay = "-";
        TargetAchievementDisplay = "-";
    }
}
