namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 予測進捗状況
/// </summary>
public class PredictionProgress
{
    /// <summary>
    /// 現在処理中のレース番号 (1始まり)
    /// </summary>
    public int CurrentRaceIndex { get; set; }

    /// <summary>
    /// 進行中のレース名
    /// </summary>
    public string CurrentRaceName { get; set; } = string.Empty;

    /// <summary>
    /// 総レース数
    /// </summary>
    public int TotalRaces { get; set; }

    /// <summary>
    /// 進捗メッセージ
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 進捗率(0.0～1.0)
    /// </summary>
    public double ProgressPercentage => TotalRaces > 0 ? (double)CurrentRaceIndex / TotalRaces : 0;
}
