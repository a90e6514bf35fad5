namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 馬ごとの予測結果
/// </summary>
public class HorsePrediction
{
    /// <summary>
    /// 馬名
    /// </summary>
    public string HorseName { get; set; } = string.Empty;

    /// <summary>
    /// 馬番
    /// </summary>
    public int Umaban { get; set; }

    /// <summary>
    /// 枠番
    /// </summary>
    public int Wakuban { get; set; }

    /// <summary>
    /// 騎手名
    /// </summary>
    public string JockeyName { get; set; } = string.Empty;

    /// <summary>
    /// スコア
    /// </summary>
    public double Score { get; set; }

    /// <summary>
    /// 生の予測確率
    /// </summary>
    public double RawProbability { get; set; }

    /// <summary>
    /// 正規化した予測確率
    /// </summary>
    public double NormalizedProbability { get; set; }

    /// <summary>
    /// 予測着順
    /// </summary>
    public int PredictedRank { get; set; }

    /// <summary>
    /// 表示用の予測着順（取消・除外は「取消」、それ以外は予測順位）
    /// </summary>
    public string PredictedRankDisplay => IsScratched ? "取消" : PredictedRank.ToString();

    /// <summary>
    /// 単勝オッズ（例: 5.5倍の場合は5.5）。オッズ取得不能時は<c>null</c>
    /// </summary>
    public decimal? Odds { get; set; }

    /// <summary>
    /// オッズ取得元・発売状態の表示文言
    /// </summary>
    public string OddsStatus { get; set; } = string.Empty;

    /// <summary>騎手変更の有無を予測時点で固定したスナップショット。</summary>
    public bool HasJockeyChange { get; set; }
    /// <summary>
    /// These names are held next to HasJockeyChange as part of the same prediction-time snapshot.
    /// Either may be null.
    /// </summary>
    public string? ChangedJockeyName { get; set; }
    public string? OriginalJockeyName { get; set; }

    /// <summary>出走取消・競走除外の有無を予測時点で固定したスナップショット。</summary>
    public bool IsScratched { get; set; }

    /// <summary>
    /// 浅いコピーを返します。
    /// </summary>
    public HorsePrediction Clone() => (HorsePrediction)MemberwiseClone();
}
