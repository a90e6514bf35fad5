namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// レースの現在状態（発走時刻の変更などを画面上で反映するための情報）
/// </summary>
public sealed class RaceScheduleStatus
{
    /// <summary>データ区分</summary>
    public string? DataKubun { get; init; }

    /// <summary>最新の発走時刻（HHMM）。未確定なら<c>null</c></summary>
    public int? LatestHassoTime { get; init; }

    /// <summary>勝ち馬の馬番</summary>
    public IReadOnlyList<int> WinnerUmabans { get; init; } = [];

    /// <summary>このレコード単体で、出走取消・競走除外の有無を確認できたか。</summary>
    public bool IsScratchInfoAvailable { get; init; } = true;

    /// <summary>返還対象の馬番</summary>
    public IReadOnlyList<int> RefundUmabans { get; init; } = [];

    /// <summary>馬体重が取り込まれているか</summary>
    public bool HasHorseWeight { get; init; }
}
