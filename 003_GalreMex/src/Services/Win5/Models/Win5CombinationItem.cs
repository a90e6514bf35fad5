namespace GalreMex.Services.Win5.Models;

/// <summary>
/// WIN5組み合わせ候補の表示用データ
/// </summary>
public class Win5CombinationItem
{
    /// <summary>
    /// 予想順位（1位〜）
    /// </summary>
    public int Rank { get; set; }

    /// <summary>
    /// 各レースの馬番（5レース分）
    /// </summary>
    public int[] Umabans { get; set; } = new int[5];

    /// <summary>
    /// 各レースの単勝人気
    /// </summary>
    public int[] Ninkis { get; set; } = new int[5];

    /// <summary>
    /// 各レースの単勝オッズ
    /// </summary>
    public decimal[] WinOdds { get; set; } = new decimal[5];

    /// <summary>
    /// 各レースの着順
    /// </summary>
    public int[] Chakujuns { get; set; } = new int[5];

    /// <summary>
    /// 予測的中確率
    /// </summary>
    public float PredictedProbability { get; set; }

    /// <summary>
    /// 組み合わせオッズ（5鞍の単オッズ積）
    /// </summary>
    public decimal OddsProduct { get; set; }

    /// <summary>
    /// 仮想払戻額（円）
    /// </summary>
    public decimal VirtualPayout { get; set; }

    /// <summary>
    /// 平均人気
    /// </summary>
    public double AverageNinki { get; set; }

    /// <summary>
    /// 最高人気
    /// </summary>
    public int MinNinki { get; set; }

    /// <summary>
    /// 最低人気
    /// </summary>
    public int MaxNinki { get; set; }

    /// <summary>
    /// 的中したか
    /// </summary>
    public bool IsHit { get; set; }

    /// <summary>
    /// 的中ランク
    /// </summary>
    public int PayoutLevel { get; set; }

    /// <summary>
    /// 人気データが未取得のレースがあるか
    /// </summary>
    public bool HasUnknownNinki => Ninkis.Any(n => n == 0);

    #region 表示用プロパティ

    /// <summary>
    /// 買い目表示 "馬番-馬番-馬番-馬番-馬番"
    /// </summary>
    public string CombinationDisplay => string.Join("-", Umabans);

    /// <summary>
    /// 人気表示 "人気-人気-人気-人気-人気"
    /// </summary>
    public string NinkiDisplay => HasUnknownNinki
        ? string.Join("-", Ninkis.Select(n => n == 0 ? "-" : n.ToString()))
        : string.Join("-", Ninkis);

    /// <summary>
    /// 予測確率表示 "xx.xxxx%"
    /// </summary>
    public string PredictedProbabilityDisplay => $"{PredictedProbability * 100:F4}%";

    /// <summary>
    /// 1レース目オッズ表示
    /// </summary>
    public string Odds1Display => FormatOdds(WinOdds[0]);

    /// <summary>
    /// 2レース目オッズ表示
    /// </summary>
    public string Odds2Display => FormatOdds(WinOdds[1]);

    /// <summary>
    /// 3レース目オッズ表示
    /// </summary>
    public string Odds3Display => FormatOdds(WinOdds[2]);

    /// <summary>
    /// 4レース目オッズ表示
    /// </summary>
    public string Odds4Display => FormatOdds(WinOdds[3]);

    /// <summary>
    /// 5レース目オッズ表示
    /// </summary>
    public string Odds5Display => FormatOdds(WinOdds[4]);

    /// <summary>
    /// 組合せオッズ積表示（小数点1桁）
    /// </summary>
    public string OddsProductDisplay => OddsProduct > 0 ? $"{OddsProduct:N1}" : "-";

    /// <summary>
    /// 仮想払戻表示（¥3桁区切り）
    /// </summary>
    public string VirtualPayoutDisplay => VirtualPayout > 0 ? $"¥{VirtualPayout:N0}" : "-";

    /// <summary>
    /// 平均人気表示（小数点1桁）
    /// </summary>
    public string AverageNinkiDisplay => HasUnknownNinki ? "-" : $"{AverageNinki:F1}";

    /// <summary>
    /// 着順表示 "1-3-2-2-1"
    /// </summary>
    public string ChakujunDisplay => Chakujuns.All(c => c == 0)
        ? "-"
        : string.Join("-", Chakujuns.Select(c => c == 0 ? "-" : c.ToString()));

    /// <summary>
    /// 的中表示
    /// </summary>
    public string HitDisplay => IsHit ? "的中" : "";

    /// <summary>
    /// オッズを表示用にフォーマット
    /// </summary>
    private static string FormatOdds(decimal odds)
    {
        // Zero or negative odds mean not yet fetched and show as "-"; for example 3.45 is shown as
        // "3.5" (F1 rounds).
        return odds > 0 ? $"{odds:F1}" : "-";
    }

    #endregion
}
