namespace GalreMex.Services.Backtest.Models;

/// <summary>
/// バックテスト設定
/// </summary>
public class BacktestConfig
{
    /// <summary>
    /// モデルファイルのパス
    /// </summary>
    public string ModelPath { get; set; } = string.Empty;

    /// <summary>
    /// バックテスト開始日
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// バックテスト終了日
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// 馬券購入戦略ID
    /// </summary>
    public string StrategyId { get; set; } = string.Empty;

    /// <summary>
    /// 単位賭け金（デフォルト100円）
    /// </summary>
    public decimal UnitBet { get; set; } = 100;

    /// <summary>
    /// 初期所持金
    /// </summary>
    public decimal InitialBalance { get; set; } = 10000;

    /// <summary>
    /// 設定が有効かチェック
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrEmpty(ModelPath) &&
        !string.IsNullOrEmpty(StrategyId) &&
        UnitBet > 0 &&
        InitialBalance > 0 &&
        StartDate.HasValue &&
        EndDate.HasValue &&
        StartDate.Value <= EndDate.Value;
}

/// <summary>
/// バックテスト進捗情報
/// </summary>
public class BacktestProgress
{
    /// <summary>
    /// 現在処理中のレースインデックス
    /// </summary>
    public int CurrentRaceIndex { get; set; }

    /// <summary>
    /// 総レース数
    /// </summary>
    public int TotalRaces { get; set; }

    /// <summary>
    /// 現在処理中のレースID
    /// </summary>
    public string CurrentRaceId { get; set; } = string.Empty;

    /// <summary>
    /// 現在の所持金
    /// </summary>
    public decimal CurrentBalance { get; set; }

    /// <summary>
    /// 現在の回収率
    /// </summary>
    public double CurrentReturnRate { get; set; }

    /// <summary>
    /// 進捗状況メッセージ
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 進捗パーセンテージ
    /// </summary>
    public double ProgressPercentage => TotalRaces > 0 ? (double)CurrentRaceIndex / TotalRaces * 100 : 0;

    /// <summary>
    /// 完了したかどうか
    /// </summary>
    public bool IsComplete => TotalRaces > 0 && CurrentRaceIndex >= TotalRaces;
}

/// <summary>
/// バックテスト結果
/// </summary>
public class BacktestResult
{
    /// <summary>
    /// 対象レース数
    /// </summary>
    public int TotalRaces { get; set; }

    /// <summary>
    /// 投票回数
    /// </summary>
    public int TotalBets { get; set; }

    /// <summary>
    /// 的中回数
    /// </summary>
    public int Hits { get; set; }

    /// <summary>
    /// 総投資額
    /// </summary>
    public decimal TotalInvestment { get; set; }

    /// <summary>
    /// 総回収額
    /// </summary>
    public decimal TotalReturn { get; set; }

    /// <summary>
    /// 最大ドローダウン
    /// </summary>
    public decimal MaxDrawdown { get; set; }

    /// <summary>
    /// 的中率
    /// </summary>
    public double HitRate => TotalBets > 0 ? (double)Hits / TotalBets : 0;

    /// <summary>
    /// 回収率
    /// </summary>
    public double ReturnRate => TotalInvestment > 0 ? (double)TotalReturn / (double)TotalInvestment : 0;

    /// <summary>
    /// 総損益
    /// </summary>
    public decimal TotalProfit => TotalReturn - TotalInvestment;

    /// <summary>
    /// 戦略ID
    /// </summary>
    public string StrategyId { get; set; } = string.Empty;

    /// <summary>
    /// 戦略表示名
    /// </summary>
    public string StrategyDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// 賭式別の結果
    /// </summary>
    public List<BetResult> BetResults { get; set; } = [];

    /// <summary>
    /// 回収率時系列
    /// </summary>
    public List<ReturnCurvePoint> ReturnCurve { get; set; } = [];
}

/// <summary>
/// 賭式別の結果
/// </summary>
public class BetResult
{
    /// <summary>
    /// 賭式
    /// </summary>
    public BetType BetType { get; set; }

    /// <summary>
    /// 対象レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 対象組み合わせ
    /// </summary>
    public string Target { get; set; } = string.Empty;

    /// <summary>
    /// 賭け金
    /// </summary>
    public decimal BetAmount { get; set; }

    /// <summary>
    /// 払戻額（0 = ハズレ）
    /// </summary>
    public decimal ReturnAmount { get; set; }

    /// <summary>
    /// 当たった（払戻額 > 0）
    /// </summary>
    public bool IsHit => ReturnAmount > 0;

    /// <summary>
    /// 累積残高
    /// </summary>
    public decimal CumulativeBalance { get; set; }

    /// <summary>
    /// 戦略ID
    /// </summary>
    public string StrategyId { get; set; } = string.Empty;

    /// <summary>
    /// 戦略表示名
    /// </summary>
    public string StrategyDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// オッズ
    /// </summary>
    public decimal Odds { get; set; }

    /// <summary>
    /// 複勝オッズ下限
    /// </summary>
    public decimal PlaceOddsMin { get; set; }

    /// <summary>
    /// 複勝オッズ上限
    /// </summary>
    public decimal PlaceOddsMax { get; set; }

    /// <summary>
    /// 的中確率
    /// </summary>
    public double Probability { get; set; }

    /// <summary>
    /// 期待値（Probability * Odds）
    /// </summary>
    public decimal ExpectedValue => (decimal)Probability * Odds;

    /// <summary>
    /// 純利益（ReturnAmount - BetAmount）
    /// </summary>
    public decimal Profit => ReturnAmount - BetAmount;
}

/// <summary>
/// 賭式 enum の表示名エクステンション
/// </summary>
public static class BetTypeExtensions
{
    /// <summary>
    /// Any value not listed falls back to the enum name, so adding a new BetType never throws here.
    /// </summary>
    public static string ToDisplayName(this BetType betType) => betType switch
    {
        BetType.Win => "単勝",
        BetType.Place => "複勝",
        BetType.Quinella => "馬連",
        BetType.Wide => "ワイド",
        BetType.Exacta => "馬単",
        BetType.Trio => "三連複",
        BetType.Trifecta => "三連単",
        _ => betType.ToString()
    };
}

/// <summary>
/// レースごとの予測データ
/// </summary>
public class BacktestPrediction
{
    /// <summary>
    /// レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 馬番
    /// </summary>
    public int Umaban { get; set; }

    /// <summary>
    /// モデル出力スコア
    /// </summary>
    public double Score { get; set; }

    /// <summary>
    /// 的中確率
    /// </summary>
    public double Probability { get; set; }

    /// <summary>
    /// 予測順位
    /// </summary>
    public int PredictedRank { get; set; }

    /// <summary>
    /// 実際の着順
    /// </summary>
    public int ActualRank { get; set; }

    /// <summary>
    /// 最終単勝オッズ
    /// </summary>
    public decimal FinalOdds { get; set; }

    /// <summary>
    /// 最終複勝オッズ下限
    /// </summary>
    public decimal FinalPlaceOddsMin { get; set; }

    /// <summary>
    /// 最終複勝オッズ上限
    /// </summary>
    public decimal FinalPlaceOddsMax { get; set; }

    /// <summary>
    /// 複勝オッズ中央値（min/max の平均）
    /// </summary>
    public decimal PlaceOddsAverage => (FinalPlaceOddsMin + FinalPlaceOddsMax) / 2m;

    /// <summary>
    /// 確定複勝払戻
    /// </summary>
    public int ActualPlacePayout { get; set; }

    /// <summary>
    /// 勝馬かどうか
    /// </summary>
    public bool IsWin => ActualRank == 1;

    /// <summary>
    /// 複勝圏かどうか（3着以内）
    /// </summary>
    public bool IsPlace => ActualRank is >= 1 and <= 3;
}

/// <summary>
/// 回収率曲線の時系列データポイント
/// </summary>
public class ReturnCurvePoint
{
    /// <summary>
    /// レースインデックス
    /// </summary>
    public int RaceIndex { get; set; }

    /// <summary>
    /// レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 累積投資額
    /// </summary>
    public decimal CumulativeInvestment { get; set; }

    /// <summary>
    /// 累積回収額
    /// </summary>
    public decimal CumulativeReturn { get; set; }

    /// <summary>
    /// 累積回収率
    /// </summary>
    public double CumulativeReturnRate { get; set; }

    /// <summary>
    /// この時点の残高
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>
    /// 累積収支
    /// </summary>
    public decimal CumulativeProfit => CumulativeReturn - CumulativeInvestment;
}
