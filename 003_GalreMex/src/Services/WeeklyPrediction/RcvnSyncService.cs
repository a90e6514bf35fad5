/*
 * Serves race lists, per-race details and availability flags from the local race database, and
 * pulls realtime updates through JV-Link into that database. The read methods query IRaceDbQuery
 * and turn any exception into a Failure result, null or false. SyncRealtimeDataAsync runs
 * date-based phases, a per-race odds phase and a closing result phase, taking a
 * SyncSerializationGate ticket for each JV-Link request. RecordSyncResponse folds each response
 * into one RealtimeSyncResult, whose maintenance or blocking flag stops the remaining requests.
 * Three concurrent dictionaries keyed by race ID hold horse-weight availability, odds availability
 * and races with confirmed odds; the sync and GetRaceAvailabilities fill them, and the synchronous
 * IsHorseWeightAvailable and IsOddsAvailable read them and fall back to blocking DB queries on a
 * miss.
 */
using System.Collections.Concurrent;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Infrastructure;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Services.Win5;
using Serilog;

namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// レース同期サービスの実装
/// </summary>
public class RcvnSyncService : IRcvnSyncService
{
    /// <summary>
    /// Every request on this client in this class is made while holding a ticket from _syncGate,
    /// and it receives ticket.Token rather than the caller's token.
    /// </summary>
    private readonly JvLinkCoreClient _coreClient;
    /// <summary>
    /// Source for every read here, including the availability checks that run after the JV-Link
    /// requests to see what actually landed in storage.
    /// </summary>
    private readonly IRaceDbQuery _dbQuery;
    /// <summary>
    /// Serializes use of the JV-Link pipe. A ticket is acquired per request and released when its
    /// using scope ends, so other gate users can run between two requests of one sync.
    /// </summary>
    private readonly SyncSerializationGate _syncGate;
    /// <summary>
    /// Optional; when it is null, IsJvLinkAvailable treats JV-Link as available.
    /// </summary>
    private readonly IJvLinkAvailability? _jvLinkAvailability;
    /// <summary>JV-Link の戻り値をメンテナンス状態へ渡す（-504 でメンテナンス中、正常な応答で解除）。</summary>
    private readonly Nordatra.WpfFoundation.Services.MaintenanceStateBridge? _maintenanceBridge;
    /// <summary>
    /// Race ID to whether horse weights are stored. Written by Step 6 of the sync,
    /// DetermineHorseWeightAvailable and GetRaceAvailabilities, and emptied only by
    /// ClearAvailabilityCache. Cached false values are returned without re-querying until they are
    /// overwritten.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _horseWeightAvailable = new();
    /// <summary>
    /// Race ID to whether odds are stored. SyncSingleRaceOddsAsync removes a race's entry after a
    /// successful fetch, so the next IsOddsAvailable call reads the database again.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _oddsAvailable = new();
    /// <summary>
    /// Used as a set; values are only ever true. A race enters when its latest O1 row has DataKubun
    /// "4", and the odds phase then skips it. ClearAvailabilityCache does not touch this set, so
    /// entries last for the life of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _confirmedOddsRaces = new();

    /// <summary>
    /// RcvnSyncServiceを構築する
    /// </summary>
    /// <param name="coreClient">速報データ同期クライアント</param>
    /// <param name="dbQuery">DB参照リポジトリ</param>
    /// <param name="syncGate">pipe 共有ゲート</param>
    /// <param name="jvLinkAvailability">JV-Link 使用可否の状態</param>
    /// <param name="maintenanceBridge">JV-Link の戻り値を受けるメンテナンス状態の橋渡し</param>
    public RcvnSyncService(
        JvLinkCoreClient coreClient,
        IRaceDbQuery dbQuery,
        SyncSerializationGate syncGate,
        IJvLinkAvailability? jvLinkAvailability = null,
        Nordatra.WpfFoundation.Services.MaintenanceStateBridge? maintenanceBridge = null)
    {
        // The three required dependencies throw on null here; the availability state and the
        // maintenance bridge may stay null and are null-checked at each use.
        _coreClient = coreClient ?? throw new ArgumentNullException(nameof(coreClient));
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _syncGate = syncGate ?? throw new ArgumentNullException(nameof(syncGate));
        _jvLinkAvailability = jvLinkAvailability;
        _maintenanceBridge = maintenanceBridge;
    }

    /// <summary>
    /// JV-Link が起動中で同期を行える状態か。
    /// 状態が未指定の場合は true。
    /// </summary>
    private bool IsJvLinkAvailable => _jvLinkAvailability?.IsAvailable ?? true;

    #region 利用可能な開催日一覧

    /// <summary>
    /// 利用可能なレース開催日の一覧を取得
    /// </summary>
    public async Task<Result<IReadOnlyList<DateTime>>> GetAvailableRaceDatesAsync()
    {
        // A DB exception is logged and returned as a Failure result, so callers branch on the
        // Result instead of catching.
        try
        {
            // The query yields integer dates in YYYYMMDD form, which ParseRaceDate converts.
            var dates = await _dbQuery.GetAvailableRaceDatesAsync().ConfigureAwait(false);

            var result = new List<DateTime>(dates.Count);
            foreach (var d in dates)
            {
                // Values that do not form a real date are dropped silently, so the logged and
                // returned count can be smaller than what the database returned.
                var parsed = ParseRaceDate(d);
                if (parsed != null) result.Add(parsed.Value);
            }

            Log.Information("利用可能なレース開催日を取得しました: {Count}件", result.Count);
            return Result<IReadOnlyList<DateTime>>.Success(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "レース開催日一覧の取得に失敗しました");
            return Result<IReadOnlyList<DateTime>>.Failure("レース開催日一覧の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// 指定日のレース一覧を取得
    /// </summary>
    public async Task<Result<IReadOnlyList<RA>>> GetRacesByDateAsync(DateTime date)
    {
        try
        {
            // Invariant culture keeps the "yyyy-MM-dd" text independent of the user's locale. The
            // same string is passed as both bounds, so the query covers exactly one day.
            var dateStr = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var races = await _dbQuery.GetRacesByDateRangeAsync(dateStr, dateStr).ConfigureAwait(false);

            // Only races whose venue code passes RaceFilter.IsCentralRace are kept, ordered by
            // venue code and then by race number.
            var filtered = races
                .Where(r => RaceFilter.IsCentralRace(r.JyoCd))
                .OrderBy(r => r.JyoCd)
                .ThenBy(r => r.RaceNum)
                .ToList();

            Log.Information("{Date} のレース一覧を取得しました: {Count}件", dateStr, filtered.Count);
            return Result<IReadOnlyList<RA>>.Success(filtered);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{Date} のレース一覧の取得に失敗しました", date);
            return Result<IReadOnlyList<RA>>.Failure("指定日のレース一覧の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// RaceDate (YYYYMMDD の整数) を DateTime? にパースする
    /// </summary>
    private static DateTime? ParseRaceDate(int raceDate)
    {
        // Any value below 10000101 cannot split into a year of at least 1000 with a valid month
        // and day, so it is rejected before any arithmetic.
        if (raceDate < 10000101) return null;

        // Splits the digits; for example, 20010915 gives year 2001, month 9 and day 15.
        var year = raceDate / 10000;
        var month = (raceDate % 10000) / 100;
        var day = raceDate % 100;

        // Coarse check only. For example, 20011331 gives month 13 and is rejected here, while a
        // day 31 in a 30-day month passes this check.
        if (month < 1 || month > 12 || day < 1 || day > 31) return null;

        try
        {
            // The constructor rejects what the coarse check lets through, such as 20010230
            // (February 30) or a year above 9999 from a large int, and the catch below turns that
            // into null.
            return new DateTime(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    #endregion

    #region レース詳細取得

    /// <summary>
    /// 指定レースの詳細情報を取得
    /// </summary>
    public async Task<Result<RA>> GetRaceDetailAsync(string raceId)
    {
        try
        {
            // The ID is passed through unchecked; an unknown ID comes back as null, not as an
            // exception.
            var race = await _dbQuery.GetRaceByIdAsync(raceId).ConfigureAwait(false);

            if (race == null)
            {
                // A missing race is a Failure without an exception, while a query error is a
                // Failure that carries the exception.
                return Result<RA>.Failure($"レースが見つかりません: {raceId}");
            }

            return Result<RA>.Success(race);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "レース詳細の取得に失敗しました: {RaceId}", raceId);
            return Result<RA>.Failure("レース詳細の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// 指定レースの出走馬一覧を取得（馬番順）
    /// </summary>
    public async Task<Result<IReadOnlyList<SE>>> GetRaceHorsesAsync(string raceId)
    {
        try
        {
            var horses = await _dbQuery.GetHorsesByRaceIdAsync(raceId).ConfigureAwait(false);

            // Sorted by horse number so callers get display order regardless of the order the
            // query returned.
            var sorted = horses
                .OrderBy(s => s.Umaban)
                .ToList();

            return Result<IReadOnlyList<SE>>.Success(sorted);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "出走馬一覧の取得に失敗しました: {RaceId}", raceId);
            return Result<IReadOnlyList<SE>>.Failure("出走馬一覧の取得に失敗しました", ex);
        }
    }

    #endregion

    #region 速報データ同期

    /// <summary>
    /// ResponseからSyncRealtimeDataAsyncの失敗カウント・通知を行う共通ヘルパー
    /// </summary>
    private void RecordSyncResponse(RealtimeSyncResult result, IRealtimeResponse response, string context, string key)
    {
        // Every response code goes to the maintenance bridge before classification, including
        // maintenance and blocking codes that make this method return early.
        _maintenanceBridge?.ReportResponseCode(response.ErrorCode);
        // AnyDataUpdated is set before the error checks and only for successful responses with at
        // least one record; it is never reset to false.
        if (response.Success && response.RecordCount > 0)
            result.AnyDataUpdated = true;

        var errorCode = response.ErrorCode;

        // Maintenance ends classification: it raises IsMaintenance but adds no failure count or
        // message.
        if (errorCode == ErrorCodes.MaintenanceDetected)  // -504: メンテナンス中
        {
            result.IsMaintenance = true;
            return;
        }

        if (ErrorCodes.IsSyncBlockingError(errorCode))
        {
            // 同期を成立させないエラーは最初の blocking コードを保存するだけで、
            // 再試行は行わない。
            result.BlockingErrorCode ??= errorCode;
            Log.Warning("同期を成立させない JV-Link エラーを検知しました: ErrorCode={ErrorCode}, Context={Context}",
                errorCode, context);
            return;
        }

        // A failure is counted only when the response is unsuccessful, the code is not a normal
        // no-data code and it is not -1008. The message pairs the context with the date or race
        // key and feeds LogFailureSummary.
        if (!response.Success && !ErrorCodes.IsNormalNoData(errorCode) && errorCode != -1008)
        {
            result.FailureCount++;
            result.FailureMessages.Add($"{context}取得に失敗（{key}）: ErrorCode={errorCode}");
        }
    }

    /// <summary>
    /// 同期を打ち切るべきか判定する。
    /// 継続しても確実に失敗するため打ち切る:
    /// - メンテナンス中 / blocking エラー検知済み
    /// </summary>
    private static bool ShouldAbortSync(RealtimeSyncResult result)
    {
        // Checked at the top of each loop iteration and once before the odds phase. Once it is
        // true, the rest of the current phase and the later request phases send no further
        // requests.
        return result.IsMaintenance
            || result.BlockingErrorCode != null;
    }

    /// <summary>
    /// JV-Link エラーによる取得失敗をサマリー 1 件にまとめてログ出力する。
    /// 旧実装は dataspec ごとに WARN を出すため同一エラーが最大 5 件/回に重複していた
    /// (WARN が機械的に増える問題への構造的な対策)。個別の詳細は呼出し元の DEBUG ログに残る。
    /// </summary>
    private static void LogFailureSummary(RealtimeSyncResult result)
    {
        // Only responses classified by RecordSyncResponse add messages. Exceptions caught in the
        // sync loops raise FailureCount without a message, so they never appear in this summary.
        if (result.FailureMessages.Count == 0) return;

        // Caps the listing. For example, with 13 messages the first 10 are joined with " / " and
        // "ほか3件" is appended, while the logged count stays 13.
        const int MaxItems = 10;
        var items = string.Join(" / ", result.FailureMessages.Take(MaxItems));
        if (result.FailureMessages.Count > MaxItems)
            items += $" / ほか{result.FailureMessages.Count - MaxItems}件";

        Log.Warning("速報データ同期で JV-Link エラーによる取得失敗が{ErrorResponseCount}件ありました: {FailureMessages}",
            result.FailureMessages.Count, items);
    }

    /// <summary>
    /// 指定レースの速報データを取得してDBに更新する。
    /// 日付キー（YYYYMMDD）ベースで馬体重 → 出走表 → 開催情報 → オッズ → 成績 の順に同期する。
    /// 全 dataspec を JV-Link pipe 共有ゲート (<see cref="SyncSerializationGate"/>) 配下で直列化。
    /// </summary>
    public async Task<Result<RealtimeSyncResult>> SyncRealtimeDataAsync(
        IReadOnlyList<RA> races,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // TotalRaceCount covers every race passed in, including ones the odds phase later skips
        // for an invalid ID; the summary log uses it as the denominator.
        var result = new RealtimeSyncResult { TotalRaceCount = races.Count };

        // JV-Link が使用できない場合は同期を行わない
        if (!IsJvLinkAvailable)
        {
            Log.Warning("JV-Link が初期化されていないため速報データ同期を行いません (#2230)");
            // An unavailable JV-Link is reported as Success with BlockingErrorCode -1011 rather
            // than as a Failure, so callers inspect the result's fields. No request is made and
            // every count stays zero.
            result.BlockingErrorCode = -1011;
            return Result<RealtimeSyncResult>.Success(result);
        }

        try
        {
            // 日付キーでグループ化（1回のJV-Linkリクエストで全レースのデータが返る）
            var racesByDate = races.GroupBy(r => r.RaceDate.ToString()).ToList();

            Log.Information("速報データ同期を開始します: {RaceCount}レース, {DateCount}開催日",
                races.Count, racesByDate.Count);

            // Step 1: 馬体重データを全開催日について取得
            progress?.Report($"馬体重データを取得中... (0/{racesByDate.Count}開催日)");
            // A single counter is reused and reset to zero for each date-based phase; it only
            // drives the progress text.
            int dateIndex = 0;
            foreach (var dateGroup in racesByDate)
            {
                // Cancellation is checked before the gate is awaited, so a cancelled sync does not
                // queue for the pipe.
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldAbortSync(result)) break;

                var dateKey = dateGroup.Key;
                dateIndex++;
                progress?.Report($"馬体重データを取得中... ({dateIndex}/{racesByDate.Count}開催日)");

                try
                {
                    // The ticket is scoped to this try block and released after the response is
                    // recorded, before the next date is processed.
                    using var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
                    var weightResponse = await _coreClient.SyncRealtimeHorseWeightAsync(dateKey, ticket.Token);

                    Log.Debug("馬体重取得（{DateKey}）: Success={Success}, RecordCount={RecordCount}",
                        dateKey, weightResponse.Success, weightResponse.RecordCount);
                    RecordSyncResponse(result, weightResponse, "馬体重", dateKey);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Adds to FailureCount but not to FailureMessages, so it is missing from the
                    // closing summary and appears only in this warning.
                    Log.Warning(ex, "馬体重取得に失敗（{DateKey}）", dateKey);
                    result.FailureCount++;
                }
            }

            // Step 2: 出馬表データを全開催日について取得
            progress?.Report($"出走表データを取得中... (0/{racesByDate.Count}開催日)");
            dateIndex = 0;
            foreach (var dateGroup in racesByDate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldAbortSync(result)) break;

                var dateKey = dateGroup.Key;
                dateIndex++;
                progress?.Report($"出走表データを取得中... ({dateIndex}/{racesByDate.Count}開催日)");

                try
                {
                    using var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
                    var raceCardResponse = await _coreClient.SyncRealtimeRaceCardAsync(dateKey, ticket.Token);

                    Log.Debug("出走表取得（{DateKey}）: Success={Success}, RecordCount={RecordCount}",
                        dateKey, raceCardResponse.Success, raceCardResponse.RecordCount);
                    RecordSyncResponse(result, raceCardResponse, "出走表", dateKey);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "出走表取得に失敗（{DateKey}）", dateKey);
                    result.FailureCount++;
                }
            }

            // Step 3: 開催情報を全開催日について取得
            progress?.Report($"開催情報を取得中... (0/{racesByDate.Count}開催日)");
            dateIndex = 0;
            foreach (var dateGroup in racesByDate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldAbortSync(result)) break;

                var dateKey = dateGroup.Key;
                dateIndex++;
                progress?.Report($"開催情報を取得中... ({dateIndex}/{racesByDate.Count}開催日)");

                try
                {
                    using var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
                    var meetingResponse = await _coreClient.SyncRealtimeRaceMeetingAsync(dateKey, ticket.Token);

                    Log.Debug("開催情報取得（{DateKey}）: Success={Success}, RecordCount={RecordCount}",
                        dateKey, meetingResponse.Success, meetingResponse.RecordCount);
                    RecordSyncResponse(result, meetingResponse, "開催情報", dateKey);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "開催情報取得に失敗（{DateKey}）", dateKey);
                    result.FailureCount++;
                }
            }

            // メンテナンス中・blocking エラーでは以降の取得も確実に失敗するため
            // オッズ同期に進まず打ち切る。
            if (ShouldAbortSync(result))
            {
                Log.Information("速報データ同期を打ち切ります: IsMaintenance={IsMaintenance}, BlockingErrorCode={BlockingErrorCode}, 失敗={FailureCount}",
                    result.IsMaintenance, result.BlockingErrorCode, result.FailureCount);
                LogFailureSummary(result);
                return Result<RealtimeSyncResult>.Success(result);
            }

            // Step 4: オッズデータはレースごとに取得（確定オッズはスキップ）
            // 前回同期時に確定オッズが取得済みのレースはデータ不変のためスキップして高速化する
            var racesNotConfirmed = races.Where(r => !_confirmedOddsRaces.ContainsKey(r.Id)).ToList();
            if (racesNotConfirmed.Count > 0)
            {
                // A single try wraps the whole loop, so one failing query stops the check for the
                // remaining races; those races are simply fetched in the odds phase.
                try
                {
                    foreach (var race in racesNotConfirmed)
                    {
                        var latestOdds = await _dbQuery.GetLatestO1OddsAsync(race.Id, cancellationToken).ConfigureAwait(false);
                        if (latestOdds != null && latestOdds.DataKubun == "4")
                        {
                            _confirmedOddsRaces[race.Id] = true;
                            Log.Debug("確定オッズを検出（事前チェック）: RaceId={RaceId}", race.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "確定オッズの事前チェックに失敗しました");
                }
            }

            int oddsSkippedCount = 0;
            progress?.Report($"オッズデータを取得中... (0/{races.Count}レース)");
            int raceIndex = 0;
            // This phase iterates races, not date groups, because odds are requested per race key.
            foreach (var race in races)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldAbortSync(result)) break;

                // RaceIdHelper.ExtractRaceKey gives the key the odds request needs. An empty key
                // skips the race without raising raceIndex or FailureCount.
                var raceKey = RaceIdHelper.ExtractRaceKey(race.Id);
                if (string.IsNullOrEmpty(raceKey))
                {
                    Log.Warning("無効なレースID: {RaceId}", race.Id);
                    continue;
                }

                // Counts only races with a valid key, while the denominator is races.Count, so the
                // progress text can end below the total when some IDs are invalid.
                raceIndex++;

                if (_confirmedOddsRaces.ContainsKey(race.Id))
                {
                    // The count is raised before the message is built, so on this path the
                    // skip-count form of the message is always the one chosen.
                    oddsSkippedCount++;
                    Log.Debug("確定オッズのためスキップ: RaceId={RaceId}", race.Id);
                    var skippedProgress = oddsSkippedCount > 0
                        ? $"オッズデータを取得中... ({raceIndex}/{races.Count}レース, {oddsSkippedCount}件確定済みスキップ)"
                        : $"オッズデータを取得中... ({raceIndex}/{races.Count}レース)";
                    progress?.Report(skippedProgress);
                    continue;
                }

                // プログレスは全レースに対して進む（スキップ分を含む）
                var oddsProgress = oddsSkippedCount > 0
                    ? $"オッズデータを取得中... ({raceIndex}/{races.Count}レース, {oddsSkippedCount}件確定済みスキップ)"
                    : $"オッズデータを取得中... ({raceIndex}/{races.Count}レース)";
                progress?.Report(oddsProgress);

                try
                {
                    using var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
                    var oddsResponse = await _coreClient.SyncRealtimeOddsAsync(raceKey, ticket.Token);

                    Log.Debug("オッズ取得（{RaceKey}）: Success={Success}, RecordCount={RecordCount}",
                        raceKey, oddsResponse.Success, oddsResponse.RecordCount);
                    RecordSyncResponse(result, oddsResponse, "オッズ", raceKey);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "オッズ取得に失敗（{RaceKey}）", raceKey);
                    result.FailureCount++;
                }
            }
            // Stored even when the loop broke early, so it covers only the races reached.
            result.OddsSkippedCount = oddsSkippedCount;

            // Step 5: 成績データを全開催日について取得
            progress?.Report($"成績データを取得中... (0/{racesByDate.Count}開催日)");
            dateIndex = 0;
            foreach (var dateGroup in racesByDate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldAbortSync(result)) break;

                var dateKey = dateGroup.Key;
                dateIndex++;
                progress?.Report($"成績データを取得中... ({dateIndex}/{racesByDate.Count}開催日)");

                try
                {
                    using var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
                    var raceResultResponse = await _coreClient.SyncRealtimeRaceResultAsync(dateKey, ticket.Token);
                    // Classifies the final result-phase responses; a maintenance or blocking code
                    // here also suppresses the result counting further down.
                    RecordSyncResponse(result, raceResultResponse, "成績", dateKey);

                    Log.Debug("成績取得（{DateKey}）: Success={Success}, RecordCount={RecordCount}",
                        dateKey, raceResultResponse.Success, raceResultResponse.RecordCount);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "成績取得に失敗（{DateKey}）", dateKey);
                    result.FailureCount++;
                }
            }

            // Step 6: 利用可能性キャッシュを更新
            // 馬体重・オッズが取得済みかは DB の格納状況（WH/O1、なければ SE）から判定し、
            // レースごとにキャッシュする。確定オッズを検出したレースは次回以降スキップする。
            foreach (var race in races)
            {
                // The SE list is fetched at most once per race and shared by the weight fallback
                // and the odds fallback below.
                IReadOnlyList<SE>? seHorsesForFallback = null;
                try
                {
                    // A non-null WH row means weights are stored; otherwise the SE list is checked
                    // for any horse with a positive BaTaijyu.
                    var hasWeight = await _dbQuery.GetHorseWeightsByRaceIdAsync(race.Id, cancellationToken).ConfigureAwait(false) != null;
                    // WH 行が見つからない場合でも、出走馬に正値の馬体重が入っている
                    // ならデータは取得済み
                    if (!hasWeight)
                    {
                        seHorsesForFallback = await _dbQuery.GetHorsesByRaceIdAsync(race.Id, cancellationToken).ConfigureAwait(false);
                        hasWeight = HasAnnouncedHorseWeights(seHorsesForFallback);
                    }
                    // Overwrites any older cache entry for this race. HorseWeightSuccessCount
                    // therefore counts races with stored weights, not successful requests.
                    _horseWeightAvailable[race.Id] = hasWeight;
                    if (hasWeight) result.HorseWeightSuccessCount++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "馬体重可用性確認に失敗: {RaceId}", race.Id);
                    // A failed check caches false, so IsHorseWeightAvailable returns false for
                    // this race without querying until the entry is overwritten or cleared.
                    _horseWeightAvailable[race.Id] = false;
                }

                try
                {
                    // The latest O1 row is kept because its DataKubun decides confirmation below;
                    // a non-null row alone marks odds as present.
                    var latestOdds = await _dbQuery.GetLatestO1OddsAsync(race.Id, cancellationToken).ConfigureAwait(false);
                    var hasOdds = latestOdds != null;
                    // 出走馬の単勝オッズが入っているならデータは取得済み
                    if (!hasOdds)
                    {
                        // Reuses the SE list if the weight fallback already fetched it; it is
                        // still null when a WH row was found, so it is fetched here.
                        seHorsesForFallback ??= await _dbQuery.GetHorsesByRaceIdAsync(race.Id, cancellationToken).ConfigureAwait(false);
                        hasOdds = HasAnnouncedOdds(seHorsesForFallback);
                    }
                    _oddsAvailable[race.Id] = hasOdds;
                    if (hasOdds)
                    {
                        result.OddsSuccessCount++;
                        // 確定オッズを検出したレースはキャッシュ
                        if (latestOdds != null && latestOdds.DataKubun == "4")
                        {
                            _confirmedOddsRaces[race.Id] = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "オッズ可用性確認に失敗: {RaceId}", race.Id);
                    _oddsAvailable[race.Id] = false;
                }
            }

            // 成績は速報成績取得済み（StuckRaceResultDetector.IsResolved）のレースを計数する。
            if (!ShouldAbortSync(result))
            {
                try
                {
                    // RA rows are read again after the result phase so their DataKubun reflects
                    // what was just stored. The returned values can be null, which the count below
                    // filters out.
                    var refreshedRaces = await _dbQuery.GetRacesByIdsAsync(
                        races.Select(r => r.Id), cancellationToken).ConfigureAwait(false);
                    // Counts races whose refreshed DataKubun StuckRaceResultDetector.IsResolved
                    // accepts.
                    result.RaceResultSuccessCount = refreshedRaces.Values.Count(ra =>
                        ra != null && StuckRaceResultDetector.IsResolved(ra.DataKubun));

                    // stuck レース結果の事後計測。発走から 15 分経過しても速報成績に
                    // 達していないレースを検出し、ログ + result.StuckRaceIds に記録する。
                    var stuckResults = StuckRaceResultDetector.Detect(refreshedRaces.Values, DateTime.Now, 15);
                    result.StuckRaceCount = stuckResults.Count;
                    foreach (var stuck in stuckResults)
                    {
                        result.StuckRaceIds.Add(stuck.RaceId);
                        // An empty DataKubun is shown as "(なし)", and the kind text depends on
                        // IsPartialResult.
                        Log.Warning("速報成績が発走後{Minutes}分経過も未確定(stuck候補・#1453): RaceId={RaceId}, DataKubun={DataKubun}, 種別={Kind}, 発走={PostTime:HH:mm}",
                            stuck.MinutesSincePost, stuck.RaceId,
                            string.IsNullOrEmpty(stuck.DataKubun) ? "(なし)" : stuck.DataKubun,
                            stuck.IsPartialResult ? "速報途中(審議遅延orキャッシュ陳腐化)" : "結果未着",
                            stuck.PostTime);
                    }
                    if (stuckResults.Count > 0)
                    {
                        Log.Information("速報成績 stuck候補を{Count}件検出しました (全馬着順未確定・発走後15分超・#1453。審議遅延を含みうる)", stuckResults.Count);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "stuck候補(#1453)の検出に失敗しました");
                }
            }

            Log.Information("速報データ同期完了: 馬体重={HorseWeightCount}/{Total}, オッズ={OddsCount}/{Total}, 確定スキップ={SkippedCount}, 成績={RaceResultCount}/{Total}, 失敗={FailureCount}",
                result.HorseWeightSuccessCount, result.TotalRaceCount,
                result.OddsSuccessCount, result.TotalRaceCount,
                result.OddsSkippedCount,
                result.RaceResultSuccessCount, result.TotalRaceCount,
                result.FailureCount);

            // Step 7: JV-Link エラーによる取得失敗をサマリー 1 件に集約（あれば）
            LogFailureSummary(result);

            // Success is returned even with failures recorded; callers read FailureCount,
            // IsMaintenance and BlockingErrorCode from the result.
            return Result<RealtimeSyncResult>.Success(result);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation from any phase, including the rethrows inside the loops, ends here as a
            // Failure that carries the exception.
            Log.Information("速報データ同期がキャンセルされました");
            return Result<RealtimeSyncResult>.Failure("同期がキャンセルされました", ex);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "速報データ同期中にエラーが発生しました");
            return Result<RealtimeSyncResult>.Failure("速報データ同期中にエラーが発生しました", ex);
        }
    }

    /// <summary>
    /// 単一レースのオッズ情報を取得してDBに保存する（発売開始時のリアルタイム取得用）
    /// </summary>
    /// <returns>(成功/失敗, ErrorCode) — 失敗時はErrorCodeで種別を判別可能</returns>
    public async Task<(bool OddsUpdated, int? BlockingErrorCode)> SyncSingleRaceOddsAsync(string raceId, CancellationToken ct = default)
    {
        // The key is extracted before the availability check, so an invalid ID returns (false,
        // null) even when JV-Link is unavailable.
        var raceKey = RaceIdHelper.ExtractRaceKey(raceId);
        if (string.IsNullOrEmpty(raceKey))
        {
            Log.Warning("[単一レースオッズ取得] 無効なレースID: {RaceId}", raceId);
            return (false, null);
        }

        // JV-Link が使用できない場合は取得しない
        if (!IsJvLinkAvailable)
        {
            Log.Warning("[単一レースオッズ取得] JV-Link が初期化されていないため取得しません (#2230): {RaceId}", raceId);
            // Uses the same -1011 code the batch sync stores when JV-Link is unavailable.
            return (false, -1011);
        }

        try
        {
            // Unlike the batch sync, cancellation while waiting for the gate is caught below and
            // returned as (false, null) instead of being thrown.
            using var ticket = await _syncGate.AcquireAsync(ct).ConfigureAwait(false);
            var response = await _coreClient.SyncRealtimeOddsAsync(raceKey, ticket.Token);
            // There is no RealtimeSyncResult here, so the code goes straight to the maintenance
            // bridge without RecordSyncResponse's classification.
            _maintenanceBridge?.ReportResponseCode(response.ErrorCode);

            Log.Debug("[単一レースオッズ取得]（{RaceKey}）: Success={Success}, RecordCount={RecordCount}", raceKey, response.Success, response.RecordCount);

            // データ更新成功: キャッシュをクリアして再確認を促す
            if (response.Success)
            {
                // Only the odds cache entry is dropped; a race already in the confirmed set stays
                // there and is still skipped by the batch odds phase.
                _oddsAvailable.TryRemove(raceId, out _);
            }

            // On failure this returns any non-success code, not only codes that
            // IsSyncBlockingError would flag.
            return (response.Success, response.Success ? null : response.ErrorCode);
        }
        catch (OperationCanceledException)
        {
            Log.Information("[単一レースオッズ取得] タイムアウト/キャンセル（{RaceKey}）", raceKey);
            // Cancellation and the generic failure below both return (false, null), the same value
            // as an invalid ID.
            return (false, null);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[単一レースオッズ取得] 失敗（{RaceKey}）", raceKey);
            return (false, null);
        }
    }

    #endregion

    #region 利用可能性確認

    /// <summary>
    /// 指定レースの馬体重データが利用可能かどうか（RCVNから取得済みならtrue）
    /// UI バインディング経由で頻繁に呼ばれるため、キャッシュは
    /// <see cref="GetRaceAvailabilities(IEnumerable{string}, bool, bool)"/> や速報同期で更新される。
    /// キャッシュミス時のみ内部で <c>GetAwaiter().GetResult()</c> を使うフォールバックが残っている。
    /// </summary>
    public bool IsHorseWeightAvailable(string raceId)
    {
        // Passing null makes the fallback fetch the SE list itself when no WH row exists.
        return DetermineHorseWeightAvailable(raceId, horsesIfAlreadyFetched: null);
    }

    /// <summary>
    /// 馬体重が利用可能かをキャッシュ込みで判定する。
    /// キャッシュミス時は WH + SE（出走馬に 1 頭以上の正値馬体重）で判定する。
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="horsesIfAlreadyFetched">呼出し元が取得済みの出走馬一覧（null なら DB から取得）</param>
    private bool DetermineHorseWeightAvailable(string raceId, IReadOnlyList<SE>? horsesIfAlreadyFetched)
    {
        // A hit returns the cached value, true or false, without any DB access.
        if (_horseWeightAvailable.TryGetValue(raceId, out var cached))
        {
            return cached;
        }

        try
        {
            // Blocks the calling thread until each query completes.
            var hasValue = _dbQuery.GetHorseWeightsByRaceIdAsync(raceId).GetAwaiter().GetResult() != null;
            if (!hasValue)
            {
                // Reuses the caller's list when one is given. GetRaceScheduleStatus passes its own
                // list, which is null when its SE lookup failed, and then the list is queried
                // again here.
                var horses = horsesIfAlreadyFetched
                    ?? _dbQuery.GetHorsesByRaceIdAsync(raceId).GetAwaiter().GetResult();
                hasValue = HasAnnouncedHorseWeights(horses);
            }
            // Only a completed determination is cached. On an exception nothing is stored, so the
            // next call queries again.
            _horseWeightAvailable[raceId] = hasValue;
            return hasValue;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "馬体重確認に失敗: {RaceId}", raceId);
            return false;
        }
    }

    /// <summary>
    /// 出走馬に 1 頭以上の正値馬体重があるか。
    /// WH 行が欠落した条件でもデータ取得済みなら true と判定するためのフォールバック用。
    /// </summary>
    internal static bool HasAnnouncedHorseWeights(IReadOnlyList<SE>? horses) =>
        horses != null && horses.Any(h =>
            h.BaTaijyu is > 0);

    /// <summary>
    /// レースのオッズが利用可能かどうか（RCVNから取得済みならtrue）
    /// UI バインディング経由で頻繁に呼ばれるため、キャッシュは
    /// <see cref="GetRaceAvailabilities(IEnumerable{string}, bool, bool)"/> や速報同期で更新される。
    /// </summary>
    public bool IsOddsAvailable(string raceId)
    {
        // キャッシュにあればそれを返す
        if (_oddsAvailable.TryGetValue(raceId, out var cached))
        {
            // As with horse weights, a cached false is returned as is until it is overwritten,
            // removed or cleared.
            return cached;
        }

        // キャッシュになければDBから同期取得
        try
        {
            // A non-null latest O1 row counts as available; otherwise any horse with Odds above
            // zero does.
            var hasValue = _dbQuery.GetLatestO1OddsAsync(raceId).GetAwaiter().GetResult() != null;
            if (!hasValue)
            {
                // 出走馬に単勝オッズがあれば取得済みと判定
                hasValue = HasAnnouncedOdds(_dbQuery.GetHorsesByRaceIdAsync(raceId).GetAwaiter().GetResult());
            }
            _oddsAvailable[raceId] = hasValue;
            return hasValue;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "オッズ確認に失敗: {RaceId}", raceId);
            // The failure is not cached, so the next call retries the queries.
            return false;
        }
    }

    /// <summary>
    /// 出走馬に発表済みの単勝オッズがあるかを判定する。
    /// </summary>
    internal static bool HasAnnouncedOdds(IReadOnlyList<SE>? horses) =>
        horses != null && horses.Any(h => h.Odds > 0);

    /// <summary>
    /// 複数レースの取得可否を一括で取得し、内部キャッシュを更新する。
    /// </summary>
    public IReadOnlyDictionary<string, RaceAvailabilityStatus> GetRaceAvailabilities(
        IEnumerable<string> raceIds,
        bool requiresHorseWeight,
        bool requiresOdds)
    {
        // The null check sits outside the try, so a null argument throws instead of yielding an
        // empty dictionary.
        ArgumentNullException.ThrowIfNull(raceIds);
        // Blank IDs are dropped and duplicates removed with ordinal comparison before the single
        // batch query.
        var ids = raceIds
            .Where(raceId => !string.IsNullOrWhiteSpace(raceId))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // DB 失敗時は例外を握って空結果を返す。
        // 握り潰しを区別できるよう Warning ログで可観測化する。
        try
        {
            var availabilities = _dbQuery
                .GetRaceAvailabilitiesByIdsAsync(ids, default)
                .GetAwaiter()
                .GetResult();

            var result = new Dictionary<string, RaceAvailabilityStatus>(StringComparer.Ordinal);
            // Only IDs the query returned appear in the result; the cache entries of missing IDs
            // are left untouched.
            foreach (var kv in availabilities)
            {
                var raceId = kv.Key;
                var availability = kv.Value;
                // The caches store raw availability regardless of the requires flags, so later
                // IsHorseWeightAvailable and IsOddsAvailable calls see the stored state.
                _horseWeightAvailable[raceId] = availability.HasHorseWeight;
                _oddsAvailable[raceId] = availability.HasOdds;
                // Each flag is true only when the caller requires it and the data exist. For
                // example, with requiresOdds false, IsOddsAvailable is false even when odds are
                // stored.
                result[raceId] = new RaceAvailabilityStatus
                {
                    IsCancelled = availability.IsCancelled,
                    IsHorseWeightAvailable = requiresHorseWeight && availability.HasHorseWeight,
                    IsOddsAvailable = requiresOdds && availability.HasOdds
                };
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "レース可用性の一括取得に失敗しました");
            // An empty dictionary is returned both when the query fails and when no requested ID
            // exists; only the warning log tells the two apart, and the caches are left unchanged.
            return new Dictionary<string, RaceAvailabilityStatus>(StringComparer.Ordinal);
        }
    }

    /// <summary>レースが中止されているか（RA の DataKubun から判定。レースが見つからない・取得失敗時は null）</summary>
    public bool? IsRaceCancelled(string raceId)
    {
        try
        {
            // Not cached, so every call reads the RA row again.
            var race = _dbQuery.GetRaceByIdAsync(raceId).GetAwaiter().GetResult();
            if (race == null) return null;
            return JvCodeConverter.IsRaceInvalid(race.DataKubun ?? "");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "中止判定の取得に失敗: {RaceId}", raceId);
            return null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<int, int>? GetTanshoPayouts(string raceId)
    {
        try
        {
            // Payouts are taken only from an HR row whose DataKubun is "1" or "2"; any other
            // value, or no row, returns null.
            var hr = _dbQuery.GetPayoutByRaceIdAsync(raceId).GetAwaiter().GetResult();
            if (hr == null
                || (!string.Equals(hr.DataKubun, "1", StringComparison.Ordinal)
                    && !string.Equals(hr.DataKubun, "2", StringComparison.Ordinal)))
            {
                return null;
            }

            // Keeps valid items whose Kumiban parses as an integer, mapping horse number to
            // amount. A repeated horse number makes ToDictionary throw, which the catch below
            // turns into null.
            var payouts = PayoutParser.ParseTansyo(hr.PayoutTansyo ?? string.Empty)
                .Where(item => item.IsValid && int.TryParse(item.Kumiban, out _))
                .ToDictionary(
                    item => int.Parse(item.Kumiban),
                    item => item.Amount);
            // An empty map also becomes null, so null covers not final, no usable entries and
            // query failure alike.
            return payouts.Count > 0 ? payouts : null;
        }
        catch (Exception ex)
        {
            // null 返却（= 未確定）と DB 失敗を区別できるよう可観測化する。
            Log.Warning(ex, "単勝払戻金額の取得に失敗しました: {RaceId}", raceId);
            return null;
        }
    }

    /// <summary>
    /// 指定レースの最新スナップショットから返還判定に必要な項目を取得する。
    ///
    /// 発走時刻変更 (TC)・出走馬情報 (SE)・取消/除外 (AV) から
    /// 必要な情報を 1 回の呼び出しでまとめて取得する。
    /// </summary>
    public RaceScheduleStatus? GetRaceScheduleStatus(string raceId)
    {
        try
        {
            var race = _dbQuery.GetRaceByIdAsync(raceId).GetAwaiter().GetResult();
            // A missing RA row makes the whole snapshot null; the other lookups are not attempted.
            if (race == null) return null;

            int? hassoTime = null;
            // Guarded separately, so a TC failure leaves hassoTime null while the rest of the
            // snapshot is still built.
            try
            {
                var tc = _dbQuery.GetLatestStartTimeChangeByRaceIdAsync(raceId).GetAwaiter().GetResult();
                // 範囲外値は null 扱い。
                // HassoTime は "HHmm" 形式なので HH/mm の範囲で判定する。
                if (tc?.HassoTime is { } hassoTxt && int.TryParse(hassoTxt, out var parsedTime))
                {
                    // Splits the HHmm digits. "1545" gives hour 15 and minute 45 and is kept,
                    // while "2460" (hour 24) and "1275" (minute 75) are dropped; non-numeric text
                    // already fails TryParse.
                    if (parsedTime < 0 || parsedTime / 100 > 23 || parsedTime % 100 > 59)
                    {
                        Log.Debug("発走時刻変更 (TC) が範囲外のため無視します: RaceId={RaceId}, HassoTime={HassoTime}", raceId, parsedTime);
                    }
                    else
                    {
                        hassoTime = parsedTime;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here and again by the outer handler, so it leaves the
                // method instead of turning into null.
                throw;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "発走時刻変更 (TC) の取得に失敗しました: {RaceId}", raceId);
            }

            // Defaults for a failed lookup are empty umaban lists, and both success flags start
            // false.
            IReadOnlyList<SE>? horses = null;
            IReadOnlyList<int> winnerUmabans = Array.Empty<int>();
            IReadOnlyList<int> refundUmabans = Array.Empty<int>();
            var seLookupSucceeded = false;
            var avLookupSucceeded = false;
            try
            {
                horses = _dbQuery.GetHorsesByRaceIdAsync(raceId).GetAwaiter().GetResult();
                // A null SE list leaves seLookupSucceeded false, and the empty lists stay as they
                // are.
                if (horses != null)
                {
                    // 取消・競走除外馬の判定は Win5 の定義に統一する
                    refundUmabans = horses
                        .Where(Win5ScratchRules.IsScratched)
                        .Select(h => h.Umaban)
                        .ToList();

                    // Winners are read only for these RA DataKubun values; for any other value the
                    // list stays empty even if KakuteiJyuni is set. Every horse placed 1st is
                    // included, so a tie yields several.
                    if (race.DataKubun is "3" or "4" or "5" or "6" or "7")
                    {
                        winnerUmabans = horses
                            .Where(h => h.KakuteiJyuni == 1)
                            .Select(h => h.Umaban)
                            .ToList();
                    }
                    seLookupSucceeded = true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "出走馬情報の取得に失敗しました (確定1着馬番・返還判定不可): {RaceId}", raceId);
            }

            // AV (出走取消/競走除外) の馬番を返還対象に加える
            try
            {
                // A null result is turned into an exception so that avLookupSucceeded stays false.
                var avs = _dbQuery.GetScratchesByRaceIdAsync(raceId).GetAwaiter().GetResult()
                    ?? throw new InvalidOperationException("AV の照会結果が null でした。");
                if (avs.Count > 0)
                {
                    var avUmabans = avs.Where(av => av.Umaban > 0).Select(av => av.Umaban);
                    // Union removes duplicates and the list is re-sorted. For example, SE [5] and
                    // AV [2, 5] give [2, 5]. With no AV rows, the SE-derived list keeps its
                    // original order.
                    refundUmabans = refundUmabans.Union(avUmabans).OrderBy(u => u).ToList();
                }
                // An empty AV list still counts as a successful lookup.
                avLookupSucceeded = true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AV (取消・除外) 情報の取得に失敗しました: {RaceId}", raceId);
            }

            return new RaceScheduleStatus
            {
                DataKubun = race.DataKubun,
                LatestHassoTime = hassoTime,
                HasHorseWeight = DetermineHorseWeightAvailable(raceId, horses),
                WinnerUmabans = winnerUmabans,
                RefundUmabans = refundUmabans,
                IsScratchInfoAvailable = seLookupSucceeded && avLookupSucceeded
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "レース最新状態の取得に失敗しました: {RaceId}", raceId);
            return null;
        }
    }

    /// <summary>
    /// 可用性キャッシュをクリアする。
    /// 可用性を DB から再確認させたい際に呼ぶ。
    /// </summary>
    public void ClearAvailabilityCache()
    {
        // The confirmed-odds set is deliberately kept, so confirmed races are still skipped in the
        // odds phase after this call.
        _horseWeightAvailable.Clear();
        _oddsAvailable.Clear();
        Log.Debug("馬体重・オッズの可用性キャッシュをクリアしました");
    }

    #endregion

    #region 当日変更情報取得

    /// <summary>
    /// 指定レースの当日変更情報（JC/WE/CC/AV）を取得
    /// </summary>
    public RaceChanges GetRaceChanges(string raceId)
    {
        var result = new RaceChanges
        {
            RaceId = raceId,
            // 取消情報（AV）の取得に失敗し得るため既定値 false のままとし、
            // AV 走査成功時のみ true に更新する
            IsScratchInfoAvailable = false
        };

        // Jockey, weather and course changes share one try, so a failure in an earlier query skips
        // the later ones and keeps whatever was already filled in.
        try
        {
            var jockeyChanges = _dbQuery.GetJockeyChangesByRaceIdAsync(raceId).GetAwaiter().GetResult();
            foreach (var jc in jockeyChanges)
            {
                // Horse numbers of zero or below are ignored, and a later row for the same number
                // overwrites an earlier one.
                if (jc.Umaban > 0)
                {
                    result.JockeyChanges[jc.Umaban] = jc;
                }
            }

            var (tenko, sibaBaba, dirtBaba) = _dbQuery.GetEffectiveWeatherByRaceIdAsync(raceId).GetAwaiter().GetResult();
            // A weather change is recorded only when at least one of the three codes is non-empty.
            if (!string.IsNullOrEmpty(tenko) || !string.IsNullOrEmpty(sibaBaba) || !string.IsNullOrEmpty(dirtBaba))
            {
                result.Weather = new WeatherChange
                {
                    TenkoCd = tenko,
                    SibaBabaCd = sibaBaba,
                    DirtBabaCd = dirtBaba
                };
            }

            var courseChange = _dbQuery.GetLatestCourseChangeByRaceIdAsync(raceId).GetAwaiter().GetResult();
            if (courseChange != null)
            {
                result.CourseChange = courseChange;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GetRaceChanges: 当日変更情報の取得に失敗: RaceId={RaceId}", raceId);
        }

        // Guarded separately, so scratches are still read when the change queries above failed.
        try
        {
            var avs = _dbQuery.GetScratchesByRaceIdAsync(raceId).GetAwaiter().GetResult();
            foreach (var av in avs)
            {
                if (av.Umaban > 0)
                {
                    result.ScratchedHorses.Add(av.Umaban);
                }
            }
            // Set only after the whole loop finishes; a failure anywhere before this line leaves
            // the flag false.
            result.IsScratchInfoAvailable = true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetRaceChanges: 取消情報の取得に失敗: RaceId={RaceId}", raceId);
        }

        // Logs only when RaceChanges.HasChanges reports a change; the result is returned either
        // way.
        if (result.HasChanges)
        {
            Log.Information("GetRaceChanges: 変更情報を取得しました: RaceId={RaceId}, JC={JcCount}, WE={HasWeather}, CC={HasCc}, AV={AvCount}",
                raceId, result.JockeyChanges.Count, result.Weather != null, result.CourseChange != null, result.ScratchedHorses.Count);
        }

        return result;
    }

    #endregion
}
