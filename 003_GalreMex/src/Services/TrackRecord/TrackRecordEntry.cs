using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Training.Models;

using Newtonsoft.Json;
using System;

namespace GalreMex.Services.TrackRecord;

/// <summary>
/// バックテスト実行履歴の1件
/// </summary>
public class TrackRecordEntry
{
    /// <summary>
    /// モデル名
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 学習データ境界日（旧エントリは null）
    /// </summary>
    public int? TrainingDataEndDate { get; set; }

    /// <summary>
    /// 戦略表示名（単勝、複勝 など）
    /// </summary>
    public string StrategyDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// バックテスト開始日
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// バックテスト終了日
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// 対象レース数
    /// </summary>
    public int TotalRaces { get; set; }

    /// <summary>
    /// 馬券点数
    /// </summary>
    public int TotalBets { get; set; }

    /// <summary>
    /// 的中点数
    /// </summary>
    public int Hits { get; set; }

    /// <summary>
    /// 投資ユニット数
    /// </summary>
    public decimal TotalInvestment { get; set; }

    /// <summary>
    /// 払戻ユニット数
    /// </summary>
    public decimal TotalReturn { get; set; }

    /// <summary>
    /// 記録日時
    /// </summary>
    public DateTime RecordedAt { get; set; }

    /// <summary>オッズ未取得でベット対象外にしたレース数</summary>
    public int OddsMissingRaceCount { get; set; }

    /// <summary>
    /// 回収率（TotalReturn / TotalInvestment、投資0は0）
    /// </summary>
    [JsonIgnore]
    public decimal ReturnRate => TotalInvestment > 0
        ? TotalReturn / TotalInvestment
        : 0m;

    /// <summary>
    /// 的中率（Hits / TotalBets、0除算回避）
    /// </summary>
    [JsonIgnore]
    public double HitRate => TotalBets > 0
        ? (double)Hits / TotalBets
        : 0.0;

    /// <summary>
    /// バックテスト結果から実績エントリーを生成する
    /// </summary>
    public static TrackRecordEntry FromBacktest(
        SavedModelInfo model,
        DateTime startDate,
        DateTime endDate,
        BacktestResult result,
        DateTime recordedAt,
        int oddsMissingRaceCount = 0)
    {
        // This copies counts and amounts from the result as they are; ReturnRate and HitRate are
        // worked out from these values each time they are read.
        return new TrackRecordEntry
        {
            ModelName = model.Name,
            TrainingDataEndDate = model.TrainingDataEndDate,
            StrategyDisplayName = result.StrategyDisplayName,
            StartDate = startDate,
            EndDate = endDate,
            TotalRaces = result.TotalRaces,
            TotalBets = result.TotalBets,
            Hits = result.Hits,
            TotalInvestment = result.TotalInvestment,
            TotalReturn = result.TotalReturn,
            RecordedAt = recordedAt,
            OddsMissingRaceCount = oddsMissingRaceCount,
        };
    }
}
