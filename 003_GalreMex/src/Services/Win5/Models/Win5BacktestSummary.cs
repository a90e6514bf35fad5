namespace GalreMex.Services.Win5.Models;

/// <summary>
/// WIN5 ルールベースバックテストのシナリオ単位の集計結果。
/// </summary>
public class Win5BacktestSummary
{
    /// <summary>シナリオ ID</summary>
    public string ScenarioId { get; set; } = string.Empty;

    /// <summary>シナリオ表示名</summary>
    public string ScenarioDisplayName { get; set; } = string.Empty;

    /// <summary>対象日数</summary>
    public int TotalRounds { get; set; }

    /// <summary>5 鞍的中（WIN5 的中）回数</summary>
    public int Win5Hits { get; set; }

    /// <summary>WIN5 的中率（0.0〜1.0）</summary>
    public double Win5HitRate => TotalRounds > 0 ? (double)Win5Hits / TotalRounds : 0.0;

    /// <summary>総投資額（円）</summary>
    public long TotalInvestment { get; set; }

    /// <summary>総払戻額（円）</summary>
    public long TotalReturn { get; set; }

    /// <summary>総収支（円）</summary>
    public long TotalProfit => TotalReturn - TotalInvestment;

    /// <summary>回収率（0.0〜1.0+）。投資 0 は 0。</summary>
    public double ReturnRate => TotalInvestment > 0 ? (double)TotalReturn / TotalInvestment : 0.0;

    /// <summary>最大ドローダウン額</summary>
    public long MaxDrawdown { get; set; }

    /// <summary>スキップした対象日数</summary>
    public int SkippedRounds { get; set; }

    /// <summary>部分的中数の分布（PartialHitDistribution[i] = 部分的中数 i の対象日数）</summary>
    public int[] PartialHitDistribution { get; set; } = new int[6];

    /// <summary>対象日ごとの集計行</summary>
    public IReadOnlyList<Win5BacktestRoundResult> RoundResults { get; set; } = Array.Empty<Win5BacktestRoundResult>();

    #region 表示用プロパティ

    /// <summary>WIN5 的中率表示（%）</summary>
    public string Win5HitRateDisplay => $"{Win5HitRate * 100:F1}%";

    /// <summary>回収率表示（%）</summary>
    public string ReturnRateDisplay => $"{ReturnRate * 100:F1}%";

    /// <summary>投資合計表示（3 桁区切り）</summary>
    public string TotalInvestmentDisplay => $"{TotalInvestment:N0}";

    /// <summary>払戻合計表示（3 桁区切り）</summary>
    public string TotalReturnDisplay => $"{TotalReturn:N0}";

    /// <summary>収支表示（符号付き 3 桁区切り）</summary>
    public string TotalProfitDisplay => $"{TotalProfit:+#,0;-#,0;0}";

    /// <summary>最大ドローダウン額表示</summary>
    public string MaxDrawdownDisplay => $"{MaxDrawdown:N0}";

    /// <summary>部分的中数分布表示（"件数 (比率%)"）</summary>
    public IReadOnlyList<string> PartialHitDistributionDisplay =>
        PartialHitDistribution.Select(count =>
            TotalRounds > 0 ? $"{count} ({(double)count / TotalRounds * 100:F0}%)" : "0").ToList();

    #endregion
}
