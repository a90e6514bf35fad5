using System.Collections.Generic;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテスト予測プログレス情報
/// </summary>
public class BacktestPredictionProgress
{
    /// <summary>
    /// 現在のレースインデックス（0-based）
    /// </summary>
    public int CurrentRaceIndex { get; set; }

    /// <summary>
    /// 処理対象の総レース数
    /// </summary>
    public int TotalRaces { get; set; }

    /// <summary>
    /// 進捗率（0.0 〜 1.0）
    /// </summary>
    public double ProgressPercentage => TotalRaces > 0 ? (double)CurrentRaceIndex / TotalRaces : 0.0;

    /// <summary>
    /// 現在処理中のレースID
    /// </summary>
    public string CurrentRaceId { get; set; } = string.Empty;

    /// <summary>
    /// 処理中のレースの予測結果（中間結果用）
    /// </summary>
    public Dictionary<string, List<BacktestPrediction>>? PartialPredictions { get; set; }

    /// <summary>
    /// ステータスメッセージ
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// バックテスト予測結果
/// </summary>
public class BacktestPredictionResult
{
    /// <summary>
    /// 処理が成功したかどうか
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// 予測結果（レースIDごとの予測リスト）
    /// </summary>
    public Dictionary<string, List<BacktestPrediction>> PredictionsByRaceId { get; set; } = new();

    /// <summary>
    /// エラーメッセージ（失敗時）
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 処理したレース数
    /// </summary>
    public int ProcessedRaceCount { get; set; }

    /// <summary>
    /// 総予測件数
    /// </summary>
    public int TotalPredictionCount { get; set; }

    /// <summary>
    /// スキップしたレース数（データ不足等）
    /// </summary>
    public int SkippedRaceCount { get; set; }

    // ========== オッズ取得状況 ==========

    /// <summary>
    /// DBからオッズを取得した対象レース数（レースごとの馬オッズストア存在判定の分母）。
    /// オッズ判定を行っていない経路（LightGBMの馬場別モデル等）では 0。
    /// </summary>
    public int OddsCheckedRaceCount { get; set; }

    /// <summary>
    /// 上記のうちオッズが欠損しており本命印を空白にしたレース数。
    /// 【オッズ ▲.▲】表示の発火条件は OddsCheckedRaceCount &gt; 0 かつ この値 == OddsCheckedRaceCount。
    /// </summary>
    public int OddsMissingRaceCount { get; set; }

    /// <summary>
    /// オッズ判定を行ったすべてのレースでオッズが欠損していたかどうか
    /// （期間全件オッズ未発売 ＝「開催中の未確定案件」表示の判定に使用）。
    /// </summary>
    public bool AllOddsMissing => OddsCheckedRaceCount > 0
                                  && OddsMissingRaceCount >= OddsCheckedRaceCount;

    /// <summary>
    /// The odds counts default to 0, and with OddsCheckedRaceCount 0 AllOddsMissing is always
    /// false.
    /// </summary>
    public static BacktestPredictionResult Success(
        Dictionary<string, List<BacktestPrediction>> predictions,
        int processedRaceCount,
        int totalPredictionCount,
        int skippedRaceCount = 0,
        int oddsCheckedRaceCount = 0,
        int oddsMissingRaceCount = 0)
    {
        return new BacktestPredictionResult
        {
            IsSuccess = true,
            PredictionsByRaceId = predictions,
            ProcessedRaceCount = processedRaceCount,
            TotalPredictionCount = totalPredictionCount,
            SkippedRaceCount = skippedRaceCount,
            OddsCheckedRaceCount = oddsCheckedRaceCount,
            OddsMissingRaceCount = oddsMissingRaceCount
        };
    }

    /// <summary>
    /// A failed result keeps an empty PredictionsByRaceId and zero counts, so callers must check
    /// IsSuccess before reading them.
    /// </summary>
    public static BacktestPredictionResult Failure(string errorMessage)
    {
        return new BacktestPredictionResult
        {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
    }
}

/// <summary>
/// ベースライン情報
/// </summary>
public class BaselineInfo
{
    /// <summary>
    /// 一意識別子
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 表示名（UI表示用）
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// 説明（ツールチップ用）
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 推奨戦略ID
    /// </summary>
    public string RecommendedStrategyId { get; set; } = string.Empty;
}
