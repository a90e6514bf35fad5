/*
 * Plain mutable holders for WIN5 optimisation: one horse's probability and odds, one leg's
 * candidates and chosen horse numbers, and the overall result with cost, probability and per-leg
 * counts. The display properties format these values with the current culture on every read.
 * ExpectedValue is recomputed each time from WinProbability and WinOdds.
 */
namespace GalreMex.Services.Win5.Models;

/// <summary>WIN5 の 1 頭の予測。</summary>
public class Win5HorsePrediction
{
    public int Umaban { get; set; }
    public string Bamei { get; set; } = string.Empty;

    /// <summary>1 着確率。</summary>
    public float WinProbability { get; set; }

    /// <summary>単勝オッズ (未取得は 0)。</summary>
    public decimal WinOdds { get; set; }

    /// <summary>最適化で選ばれたか。</summary>
    public bool IsSelected { get; set; }

    /// <summary>期待値 (1 着確率 × 単勝オッズ)。オッズ未取得は 0。</summary>
    public float ExpectedValue => WinOdds > 0 ? WinProbability * (float)WinOdds : 0f;

    /// <summary>
    /// P1 multiplies by 100 and keeps one decimal, so 0.1234 shows as about 12.3 %.
    /// </summary>
    public string WinProbabilityDisplay => $"{WinProbability:P1}";
    public string WinOddsDisplay => WinOdds > 0 ? WinOdds.ToString("F1") : "-";
    /// <summary>
    /// Odds of 0 mean not fetched and show as a hyphen; probability 0.2 with odds 6.5 shows 1.30.
    /// </summary>
    public string ExpectedValueDisplay => WinOdds > 0 ? ExpectedValue.ToString("F2") : "-";
}

/// <summary>WIN5 の 1 レースの予測と選択。</summary>
public class Win5RacePrediction
{
    public int RaceIndex { get; set; }
    public Win5RaceInfo RaceInfo { get; set; } = new();
    public List<Win5HorsePrediction> HorsePredictions { get; set; } = new();

    /// <summary>選んだ馬番。</summary>
    public List<int> SelectedUmabans { get; set; } = new();

    /// <summary>選んだ馬の 1 着確率の合計。</summary>
    public float SelectionProbability { get; set; }

    /// <summary>選んだ馬の単勝オッズ逆数の占有率 (オッズが無ければ null)。</summary>
    public float? OddsShare { get; set; }

    public string ModelName { get; set; } = string.Empty;
    public Win5PredictionModelRole ModelRole { get; set; }
}

/// <summary>WIN5 最適化の結果。</summary>
public class Win5OptimizationResult
{
    public List<Win5RacePrediction> RacePredictions { get; set; } = new();

    /// <summary>組み合わせ数 (点数)。</summary>
    public int CombinationCount { get; set; }

    /// <summary>必要金額 (1 点 100 円)。</summary>
    public int TotalCost { get; set; }

    /// <summary>的中確率。</summary>
    public float Win5Probability { get; set; }

    /// <summary>各レースのオッズ占有率の積。</summary>
    public float OddsShareProduct { get; set; }

    /// <summary>予算 (円)。</summary>
    public int Budget { get; set; }

    /// <summary>レースごとの選択頭数。</summary>
    public List<int> SelectionCounts { get; set; } = new();

    public Win5OptimizationMode Mode { get; set; }
    public Win5OptimizationInputMode InputMode { get; set; }

    /// <summary>目標的中確率 (目標確率ベースのとき)。</summary>
    public float? TargetProbability { get; set; }

    /// <summary>目標的中確率を達成したか。</summary>
    public bool IsTargetAchieved { get; set; }

    /// <summary>
    /// N0 adds group separators and no decimals, so 1234 shows as 1,234点 under a culture that uses
    /// commas.
    /// </summary>
    public string CombinationCountDisplay => $"{CombinationCount:N0}点";
    public string TotalCostDisplay => $"{TotalCost:N0}円";
    /// <summary>
    /// Four decimals of percent keep tiny WIN5 probabilities visible: 0.0000123 shows as about
    /// 0.0012 %.
    /// </summary>
    public string Win5ProbabilityDisplay => $"{Win5Probability:P4}";
    public string OddsShareProductDisplay => $"{OddsShareProduct:P4}";
}
