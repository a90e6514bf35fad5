/*
 * Turns one WIN5 backtest round result into the preformatted strings for one row of the results
 * table, alongside its number and hit flag.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5Backtest.Components;

public class Win5BacktestRoundDisplayItem
{
    public int Index { get; set; }
    public string DateDisplay { get; set; } = string.Empty;
    public string InvestmentDisplay { get; set; } = string.Empty;
    public int CombinationCount { get; set; }
    public string PartialHitDisplay { get; set; } = string.Empty;
    public string HitDisplay { get; set; } = string.Empty;
    public string PayoutDisplay { get; set; } = string.Empty;
    public string ProfitDisplay { get; set; } = string.Empty;
    public string BalanceDisplay { get; set; } = string.Empty;
    public string ReturnRateDisplay { get; set; } = string.Empty;
    public string WinningKumibanDisplay { get; set; } = string.Empty;
    public string SelectionCountsDisplay { get; set; } = string.Empty;
    public string ProbabilityDisplay { get; set; } = string.Empty;
    public bool IsWin5Hit { get; set; }

    public static Win5BacktestRoundDisplayItem CreateFrom(Win5BacktestRoundResult result, int index)
    {
        return new Win5BacktestRoundDisplayItem
        {
            Index = index,
            DateDisplay = result.DateDisplay,
            InvestmentDisplay = $"¥{result.Investment:N0}",
            CombinationCount = result.CombinationCount,
            PartialHitDisplay = $"{result.PartialHitCount}/5",
            HitDisplay = result.IsWin5Hit ? "的中" : "",
            PayoutDisplay = result.Payout > 0 ? $"¥{result.Payout:N0}" : "-",
            ProfitDisplay = $"{result.Profit:+#,0;-#,0;0}",
            BalanceDisplay = $"{result.CumulativeBalance:+#,0;-#,0;0}",
            ReturnRateDisplay = $"{result.CumulativeReturnRate * 100:F1}%",
            WinningKumibanDisplay = result.WinningKumibanDisplay,
            SelectionCountsDisplay = string.Join("-", result.SelectionCounts),
            ProbabilityDisplay = $"{result.Win5Probability * 100:F4}%",
            IsWin5Hit = result.IsWin5Hit
        };
    }
}
