namespace GalreMex.Services.Win5.Models;

/// <summary>
/// WIN5 ルールベースバックテストの対象日 1 件分の集計。
/// </summary>
public class Win5BacktestRoundResult
{
    /// <summary>対象日付（yyyy/MM/dd）</summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>日付の表示用</summary>
    public string DateDisplay { get; set; } = string.Empty;

    /// <summary>シナリオ ID</summary>
    public string ScenarioId { get; set; } = string.Empty;

    /// <summary>投資額（円）</summary>
    public int Investment { get; set; }

    /// <summary>購入組数</summary>
    public int CombinationCount { get; set; }

    /// <summary>WIN5 的中かどうか</summary>
    public bool IsWin5Hit { get; set; }

    /// <summary>レースごとの的中フラグ（5 鞍分）</summary>
    public bool[] RaceHits { get; set; } = new bool[5];

    /// <summary>部分的中数（0〜5）</summary>
    public int PartialHitCount { get; set; }

    /// <summary>払戻額（円）</summary>
    public long Payout { get; set; }

    /// <summary>収支（払戻 − 投資）</summary>
    public long Profit { get; set; }

    /// <summary>累積残高</summary>
    public long CumulativeBalance { get; set; }

    /// <summary>累積回収率（0.0〜1.0+）</summary>
    public double CumulativeReturnRate { get; set; }

    /// <summary>レースごとの採用馬数</summary>
    public int[] SelectionCounts { get; set; } = new int[5];

    /// <summary>当たりの組み合わせの馬番（テーブル表示用）</summary>
    public string WinningKumibanDisplay { get; set; } = string.Empty;

    /// <summary>WIN5 的中確率</summary>
    public float Win5Probability { get; set; }
}
