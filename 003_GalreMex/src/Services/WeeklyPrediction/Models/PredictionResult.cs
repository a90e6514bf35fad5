using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 予測結果
/// </summary>
public class PredictionResult
{
    /// <summary>
    /// レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 競馬場コード
    /// </summary>
    public string JyoCd { get; set; } = string.Empty;

    /// <summary>
    /// 競馬場名
    /// </summary>
    public string CourseName { get; set; } = string.Empty;

    /// <summary>
    /// 開催年月日 (YYYYMMDD)
    /// </summary>
    public int RaceDate { get; set; }

    /// <summary>
    /// レース番号
    /// </summary>
    public int RaceNum { get; set; }

    /// <summary>
    /// レース名
    /// </summary>
    public string RaceName { get; set; } = string.Empty;

    /// <summary>
    /// レース条件名
    /// </summary>
    public string RaceConditionName { get; set; } = string.Empty;

    /// <summary>
    /// トラック種別
    /// </summary>
    public string TrackType { get; set; } = string.Empty;

    /// <summary>
    /// 距離(m)
    /// </summary>
    public int Distance { get; set; }

    /// <summary>
    /// 発走時刻
    /// </summary>
    public string StartTime { get; set; } = string.Empty;

    /// <summary>
    /// 各馬の予測結果リスト
    /// </summary>
    public List<HorsePrediction> Horses { get; set; } = [];

    /// <summary>
    /// 予測成功フラグ
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// エラーメッセージ (失敗時)
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 失敗理由の要旨。
    /// 集約ビューの件数内訳は本フィールドを優先してグループ化し、同じ原因を1行に集約する。
    /// </summary>
    public string FailureSummary { get; set; } = string.Empty;

    /// <summary>
    /// 使用したモデル名
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 予測日時 (ローカル時刻)
    /// </summary>
    public System.DateTime PredictedAt { get; set; }

    /// <summary>
    /// 使用したモデルのタスク種別
    /// </summary>
    public TaskType TaskType { get; set; }

    /// <summary>
    /// 使用したモデルの目的変数の種別
    /// </summary>
    public TargetType? TargetType { get; set; }

    /// <summary>
    /// 使用したモデルのスコアの向き
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>
    /// 各馬の予測結果を複製した結果を返します。
    /// </summary>
    public PredictionResult WithClonedHorses()
    {
        // MemberwiseClone copies every field, so the copy shares all reference members except
        // Horses, which is replaced below.
        var result = (PredictionResult)MemberwiseClone();
        // A null Horses list becomes an empty list. Each horse is cloned, so edits to copied rows
        // do not reach the original.
        result.Horses = Horses is null
            ? []
            : Horses.Select(horse => horse.Clone()).ToList();
        return result;
    }

    /// <summary>
    /// 予測入力に使った馬体重・増減のfingerprint。
    /// </summary>
    public string? HorseWeightInputFingerprint { get; set; }

    /// <summary>予測時点のレース変更状態を予測行へ固定するスナップショット。</summary>
    public string? ChangedWeather { get; set; }
    /// <summary>
    /// These values are set at prediction time. Nothing here recomputes them from later race
    /// changes.
    /// </summary>
    public string? ChangedTrackCondition { get; set; }
    public int? ChangedDistance { get; set; }
    public string? ChangedTrackType { get; set; }
    /// <summary>
    /// HasRaceChanges is set on its own. It is not derived from the Changed fields above.
    /// </summary>
    public bool HasRaceChanges { get; set; }
}
