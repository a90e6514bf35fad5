/*
 * Declares the contract for syncing and reading per-race data, such as race lists, runners, odds,
 * weights, cancellations, payouts and changes, plus the result object a bulk realtime sync reports
 * back. Besides abstract members, the interface carries a default GetRaceAvailabilities that
 * builds one status per race from three per-race checks. It removes duplicate IDs with ordinal
 * comparison before ToDictionary, so repeats do not throw, and && skips a check that is not
 * required. For example, with IDs A, A, B and requiresOdds false, the result has two entries,
 * IsOddsAvailable is never called and the flag stays false.
 */
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// RCVN（直近6週最適化）同期サービスのインターフェース
/// 出走表データの取得、結果確定取込みなどの機能を提供
/// </summary>
public interface IRcvnSyncService
{
    Task<Result<IReadOnlyList<DateTime>>> GetAvailableRaceDatesAsync();
    Task<Result<IReadOnlyList<RA>>> GetRacesByDateAsync(DateTime date);
    Task<Result<RA>> GetRaceDetailAsync(string raceId);
    Task<Result<IReadOnlyList<SE>>> GetRaceHorsesAsync(string raceId);
    Task<Result<RealtimeSyncResult>> SyncRealtimeDataAsync(
        IReadOnlyList<RA> races,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a tuple rather than a Result: whether odds were updated and, separately, an error
    /// code that may be null.
    /// </summary>
    Task<(bool OddsUpdated, int? BlockingErrorCode)> SyncSingleRaceOddsAsync(
        string raceId,
        CancellationToken ct = default);
    bool IsHorseWeightAvailable(string raceId);
    bool IsOddsAvailable(string raceId);
    /// <summary>
    /// Nullable, and GetRaceAvailabilities copies this value into IsCancelled unchanged, null
    /// included.
    /// </summary>
    bool? IsRaceCancelled(string raceId);
    RaceScheduleStatus GetRaceScheduleStatus(string raceId);
    IReadOnlyDictionary<int, int> GetTanshoPayouts(string raceId);
    RaceChanges GetRaceChanges(string raceId);

    void ClearAvailabilityCache();

    /// <summary>
    /// レースID群に対して「中止・取消」「馬体重到着」「オッズ到着」をバッチ取得し、
    /// RaceAvailabilityStatus辞書にまとめて返す。
    /// サービス内のSQLiteキャッシュが利いているので、ループ内で個別に呼ぶよりも高速。
    /// </summary>
    IReadOnlyDictionary<string, RaceAvailabilityStatus> GetRaceAvailabilities(
        IEnumerable<string> raceIds,
        bool requiresHorseWeight,
        bool requiresOdds)
        => raceIds.Distinct(StringComparer.Ordinal).ToDictionary(
            raceId => raceId,
            raceId => new RaceAvailabilityStatus
            {
                IsCancelled = IsRaceCancelled(raceId),
                IsHorseWeightAvailable = requiresHorseWeight && IsHorseWeightAvailable(raceId),
                IsOddsAvailable = requiresOdds && IsOddsAvailable(raceId)
            }, StringComparer.Ordinal);
}

/// <summary>
/// リアルタイムデータ取得の結果
/// </summary>
public class RealtimeSyncResult
{
    public int HorseWeightSuccessCount { get; set; }
    public int OddsSuccessCount { get; set; }
    /// <summary>オッズ鮮度管理で「DB最新」と判定されHTTP取得がスキップされた件数</summary>
    public int OddsSkippedCount { get; set; }
    public int RaceResultSuccessCount { get; set; }
    public int TotalRaceCount { get; set; }
    public int FailureCount { get; set; }
    /// <summary>
    /// Get-only and initialized empty, so callers append to this list rather than replace it.
    /// </summary>
    public List<string> FailureMessages { get; } = [];
    /// <summary>
    /// Derived only from FailureCount, so adding to FailureMessages without incrementing the count
    /// leaves this false.
    /// </summary>
    public bool HasFailures => FailureCount > 0;
    /// <summary>JVLink/ネットワークメンテナンス（-1079/-1080）で終了したかどうか</summary>
    public bool IsMaintenance { get; set; }
    /// <summary>認証等の重大エラーコード（取得失敗時）。正常時/メンテ時はnull</summary>
    public int? BlockingErrorCode { get; set; }
    /// <summary>いずれかの種別(出走表/馬体重/オッズ/結果)でDB挿入が1件以上発生したか</summary>
    public bool AnyDataUpdated { get; set; }
    /// <summary>
    /// 結果確定の期待を満たさない残存レース数。
    /// - 発走済みレースのうち、1着タイム未登録 かつ 払戻のない「確定結果なし」レース
    /// - 発走時刻を経過しているにも関わらずスクレイピングがスキップされ続けた「タイミング詰まり」レース
    /// 過去日のレース（確定していて当然）は含めず、本当に気をつけるべき残存だけを数える
    /// </summary>
    public int StuckRaceCount { get; set; }
    /// <summary>StuckRaceCountの対象となったレースのID一覧（なぜ未確定なのかわかるよう）</summary>
    public List<string> StuckRaceIds { get; } = [];
}
