/*
 * Declares IRaceDataService, the race database contract. It reads races, entries, odds, weights
 * and payouts by date, race ID or kettoNum, and reports the available years, month days and date
 * range. It tracks setup state per dataSpec, can reset or rebuild dataSpecs from a setup start
 * time, and runs sync, cancel and cleanup operations. Most members return Result wrappers, while
 * SaveSetupFromTimeAsync, ResetSetupCompletedAsync and RebuildAsync return plain Tasks. The
 * service is IDisposable, so its owner must dispose it when finished.
 */
using JvLinkWrapper.Core;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Infrastructure;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services;

/// <summary>レース DB（読取・セットアップ同期）サービスのインターフェース。</summary>
public interface IRaceDataService : IDisposable
{
    /// <summary>現在接続している DB ファイルのパス。</summary>
    string DatabaseFilePath { get; }

    /// <summary>JVLink セットアップのレコード同期セッションを発行する。</summary>
    SyncSession BeginSyncSession(
        IProgress<JvLinkWrapper.Protocol.Messages.ProgressUpdate>? progress = null
    );

    /// <summary>最古と最新のデータ日付（RACE テーブルから YEAR+MONTHDAY で取得）。</summary>
    Task<Result<(DateTime? OldestDate, DateTime? NewestDate)>> GetRaceDateRangeAsync();

    /// <summary>利用可能な年の一覧（新しい順）。</summary>
    Result<IReadOnlyList<string>> GetAvailableYears();

    /// <summary>指定した年で利用可能な月日の一覧（MMDD形式、新しい順）。</summary>
    Result<IReadOnlyList<int>> GetAvailableMonthDays(string year);

    /// <summary>指定した年月日のレース一覧を取得する（YYYYMMDD + MDhh ソート順）。</summary>
    Result<IReadOnlyList<RA>> GetRacesByDate(string year, int monthDay);

    /// <summary>指定したレースに出走する馬一覧を取得する。</summary>
    Result<IReadOnlyList<SE>> GetHorsesByRaceId(string raceId);

    /// <summary>
    /// Per-race lookups by race ID, each returning one Result-wrapped record; the odds getters
    /// return the latest record of each type.
    /// </summary>
    Result<WH> GetHorseWeightsByRaceId(string raceId);
    Result<HR> GetPayoutByRaceId(string raceId);
    Result<O1> GetLatestO1Odds(string raceId);
    Result<O2> GetLatestO2Odds(string raceId);
    Result<O3> GetLatestO3Odds(string raceId);
    Result<O4> GetLatestO4Odds(string raceId);
    Result<O5> GetLatestO5Odds(string raceId);
    Result<O6> GetLatestO6Odds(string raceId);

    /// <summary>指定した dataSpec のクレンジングが完了しているか判定する。</summary>
    Result<bool> IsSetupCompleted(string dataSpec);

    /// <summary>指定した dataSpec の XXX_TIME 値（LAST_FILE_TIMESTAMP）を取得する。</summary>
    Result<string?> GetLastFileTimestamp(string dataSpec);

    /// <summary>指定した dataSpec の SETUP_FROM_TIME 値（ユーザー選択の開始時刻）を取得する。</summary>
    Result<string?> GetSetupFromTime(string dataSpec);

    /// <summary>指定した dataSpec の SETUP_FROM_TIME を保存する（メンテナンス側のインクリメンタル差分取得に使う）。</summary>
    Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default);

    /// <summary>指定 dataSpec を、JVOpen の開始時刻で再取得できる状態に戻す。</summary>
    Task ResetSetupCompletedAsync(
        IReadOnlyCollection<string> dataSpecs,
        string setupFromTime,
        CancellationToken ct = default
    );

    /// <summary>指定 dataSpec のレコードを削除してから、再取得できる状態に戻す。</summary>
    Task RebuildAsync(
        IReadOnlyCollection<string> dataSpecs,
        string setupFromTime,
        CancellationToken ct = default
    );

    /// <summary>全 DataSpec メタデータを取得する（最終取得日時・件数付き）。</summary>
    Result<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadata();

    /// <summary>
    /// Lookups by kettoNum or by a set of race IDs; GetRacesByIds returns a read-only dictionary
    /// with string keys.
    /// </summary>
    Result<UM> GetHorseByKettoNum(string kettoNum);
    Result<IReadOnlyList<SE>> GetRaceResultsByKettoNum(string kettoNum);
    Result<IReadOnlyDictionary<string, RA>> GetRacesByIds(IEnumerable<string> raceIds);
    /// <summary>
    /// The sync and cleanup operations are async and return Result-wrapped responses.
    /// </summary>
    Task<Result<RealtimeWin5Response>> SyncRealtimeWin5Async(string key);
    /// <summary>
    /// A successful cancel request still carries a bool inside its Result.
    /// </summary>
    Task<Result<bool>> CancelDataSyncAsync();
    Task<Result<CleanupTemporaryRecordsResponse>> CleanupTemporaryRecordsAsync();

    /// <summary>指定されたフィルタで期間内レース数を返す（UI表示用）。</summary>
    Task<Result<int>> GetFilteredRaceCountAsync(FilterConfig filter);

    /// <summary>
    /// Both bounds are nullable, so a call can leave either end of the range open.
    /// </summary>
    Task<Result<IReadOnlyList<RA>>> GetRacesByDateRangeAsync(DateTime? startDate, DateTime? endDate);
    /// <summary>
    /// The override dates are optional and default to null; the filter supplies the rest of the
    /// race selection.
    /// </summary>
    Task<Result<IReadOnlyList<RA>>> GetRacesByFilterAsync(
        FilterConfig filter,
        DateTime? startDateOverride = null,
        DateTime? endDateOverride = null
    );
}
