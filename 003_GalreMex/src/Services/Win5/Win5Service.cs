/*
 * Reads the WIN5 data for one date from the race database and starts realtime syncs through the
 * JV-Link core client. GetWin5Info loads the WF record and then, for each WIN5 race, loads the
 * race, its horses, the latest O1 odds and the WH horse weights, and passes them to
 * Win5RaceInfoBuilder. Odds and weight failures are logged and left null, while race and horse
 * query failures propagate to the caller. Both sync methods follow the same steps: reject an empty
 * date, check JV-Link availability, hold the shared SyncSerializationGate ticket only for the core
 * client call, report the response code to the maintenance bridge, and map the outcome to a
 * (Success, error code) tuple.
 */
using Serilog;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>
/// WIN5 サービス実装
/// </summary>
public class Win5Service : IWin5Service
{
    /// <summary>JV-Link が利用できないときに返すエラーコード。</summary>
    private const int JvLinkUnavailableErrorCode = -1011;

    private readonly JvLinkCoreClient _coreClient;
    private readonly IRaceDbQuery _dbQuery;
    // JVOpen 境界を他の sync と同じ gate で直列化する。
    private readonly SyncSerializationGate _syncGate;
    private readonly IJvLinkAvailability? _jvLinkAvailability;
    /// <summary>JV-Link の戻り値をメンテナンス状態へ渡す（-504 でメンテナンス中、正常な応答で解除）。</summary>
    private readonly Nordatra.WpfFoundation.Services.MaintenanceStateBridge? _maintenanceBridge;

    /// <summary>
    /// When no availability object was injected, JV-Link is treated as available, so the sync
    /// methods go on to call the core client.
    /// </summary>
    private bool IsJvLinkAvailable => _jvLinkAvailability?.IsAvailable ?? true;

    /// <summary>
    /// The availability and maintenance dependencies are optional and stored as given. Every other
    /// argument is required and checked.
    /// </summary>
    public Win5Service(
        JvLinkCoreClient coreClient,
        JvLinkCoreOptions coreOptions,
        IRaceDbQuery dbQuery,
        SyncSerializationGate syncGate,
        IJvLinkAvailability? jvLinkAvailability = null,
        Nordatra.WpfFoundation.Services.MaintenanceStateBridge? maintenanceBridge = null)
    {
        _jvLinkAvailability = jvLinkAvailability;
        _maintenanceBridge = maintenanceBridge;
        _coreClient = coreClient ?? throw new ArgumentNullException(nameof(coreClient));
        // coreOptions is only validated and is not stored. Construction fails unless it carries a
        // non-blank DatabaseFilePath.
        _ = coreOptions ?? throw new ArgumentNullException(nameof(coreOptions));
        if (string.IsNullOrWhiteSpace(coreOptions.DatabaseFilePath))
        {
            throw new ArgumentException(
                "DatabaseFilePath must be set on JvLinkCoreOptions before constructing Win5Service.",
                nameof(coreOptions));
        }
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _syncGate = syncGate ?? throw new ArgumentNullException(nameof(syncGate));
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetAvailableWin5Dates()
    {
        // DB から WIN5 対象日を取得
        return _dbQuery.GetAvailableWin5DatesAsync()
            .GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    /// <remarks>
    /// 各 WIN5 対象レースについて、レース／出走馬／単オッズ／馬体重発表状況を組み立てる。
    /// 速報オッズ・馬体重の取得失敗は飲み込み、残りのレースの組み立てを継続する。
    /// </remarks>
    public Win5Info? GetWin5Info(string date)
    {
        // A null or empty date returns null without any database query, the same result as a date
        // with no WF record.
        if (string.IsNullOrEmpty(date))
        {
            Log.Warning("GetWin5Info: date is null or empty");
            return null;
        }

        // The WF row supplies the carryover amount and is attached as OriginalData. Without it the
        // method returns null even if race rows exist.
        var wf = _dbQuery.GetWin5ByDateAsync(date).GetAwaiter().GetResult();
        if (wf == null)
        {
            Log.Debug("GetWin5Info: WF not found for date {Date}", date);
            return null;
        }

        var win5Races = _dbQuery.GetWin5RacesAsync(date).GetAwaiter().GetResult();
        var races = new List<Win5RaceInfo>();

        // Races are added in the order GetWin5RacesAsync returns them. RaceIndex comes from each
        // row, not from the loop position.
        foreach (var win5Race in win5Races)
        {
            var raceId = win5Race.RaceId;

            // レース情報と出走馬の取得失敗は呼び出し側へ伝える。
            var raceInfo = _dbQuery.GetRaceByIdAsync(raceId).GetAwaiter().GetResult();
            var horses = _dbQuery.GetHorsesByRaceIdAsync(raceId).GetAwaiter().GetResult();

            // オッズ・馬体重は取得できなければ null のまま組み立てる。
            var (o1, horseWeight) = ReadRealtimeDisplayData(raceId);

            // A null horse result becomes an empty list, so the builder and its odds resolution
            // always get a non-null collection.
            var horseList = horses?.ToList() ?? new List<SE>();

            races.Add(Win5RaceInfoBuilder.Create(win5Race.RaceIndex, raceId, raceInfo, horseList, o1, horseWeight));
        }

        return new Win5Info
        {
            Date = date,
            CarryoverAmountInitial = wf.CarryoverAmountInitial,
            Races = races,
            OriginalData = wf
        };
    }

    /// <summary>
    /// WIN5 表示用に DB の最新単勝オッズ（O1）と馬体重（WH）を読む。
    /// 取得に失敗した値は警告を記録して null を返す。
    /// </summary>
    private (O1? O1, WH? HorseWeight) ReadRealtimeDisplayData(string raceId)
    {
        // 最新の単勝オッズ。
        O1? o1 = null;
        // Each read has its own try block, so a failed odds query does not stop the horse weight
        // query.
        try
        {
            o1 = _dbQuery.GetLatestO1OddsAsync(raceId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WIN5表示用の速報オッズ取得に失敗しました (単オッズ列は未取得表示): {RaceId}", raceId);
        }

        // 馬体重。取得できなければ SE 側の値で発表状況を判定する。
        WH? horseWeight = null;
        try
        {
            horseWeight = _dbQuery.GetHorseWeightsByRaceIdAsync(raceId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WIN5表示用の速報馬体重取得に失敗しました (SE.BaTaijyu で判定): {RaceId}", raceId);
        }
        // Either value may be null. The builder then treats weights as announced only if the SE
        // rows show announced weights.
        return (o1, horseWeight);
    }

    /// <inheritdoc />
    /// <returns>Success = 成功可否; SocketErrorCode = 失敗時のエラーコード（無ければ null）。</returns>
    public async Task<(bool Success, int? SocketErrorCode)> SyncRealtimeWin5Async(
        string date,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(date))
        {
            Log.Warning("SyncRealtimeWin5Async: date is null or empty");
            return (false, null);
        }

        // Unavailability returns the fixed -1011 code, so callers can tell it apart from
        // exceptions and cancellation, which return a null code.
        if (!IsJvLinkAvailable)
        {
            Log.Warning("SyncRealtimeWin5Async: JV-Link が初期化されていないため取得しません (#2230)");
            return (false, JvLinkUnavailableErrorCode);
        }

        try
        {
            // Cancellation requested before waiting on the gate ends in the
            // OperationCanceledException handler and returns (false, null).
            cancellationToken.ThrowIfCancellationRequested();

            RealtimeWin5Response response;
            // Disposing the ticket releases the gate right after the core call, before any
            // response handling. The core client gets the ticket's token, not the caller's token
            // directly.
            using (var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false))
            {
                response = await _coreClient.SyncRealtimeWin5Async(date, ticket.Token);
            }
            // The code is reported on success and on failure alike, so -504 can set maintenance
            // mode and a normal response can clear it.
            _maintenanceBridge?.ReportResponseCode(response.ErrorCode);

            if (!response.Success)
            {
                // 未配信は Debug、それ以外の失敗は Warning。
                if (ErrorCodes.IsNormalNoData(response.ErrorCode))
                {
                    Log.Debug("SyncRealtimeWin5Async: データ未配信 ErrorCode={ErrorCode}", response.ErrorCode);
                }
                else
                {
                    Log.Warning(
                        "SyncRealtimeWin5Async failed: ErrorCode={ErrorCode}, ErrorMessage={ErrorMessage}",
                        response.ErrorCode,
                        response.ErrorMessage);
                }
                // The error code is returned for both no-data and other failures. Callers must use
                // ErrorCodes to distinguish them.
                return (false, response.ErrorCode);
            }

            Log.Information(
                "SyncRealtimeWin5Async succeeded: WF={WFCount}, WFRace={WFRaceCount}",
                response.WFCount,
                response.WFRaceCount);
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            Log.Information("SyncRealtimeWin5Async cancelled for date {Date}", date);
            return (false, null);
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown by the core client, is logged and becomes
            // (false, null), so no exception escapes this method.
            Log.Error(ex, "SyncRealtimeWin5Async failed for date {Date}", date);
            return (false, null);
        }
    }

    /// <inheritdoc />
    /// <returns>Success = 成功可否; SocketErrorCode = 失敗時のエラーコード（無ければ null）。</returns>
    public async Task<(bool Success, int? SocketErrorCode)> SyncRealtimeRaceResultAsync(
        string date,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(date))
        {
            Log.Warning("SyncRealtimeRaceResultAsync: date is null or empty");
            return (false, null);
        }

        if (!IsJvLinkAvailable)
        {
            Log.Warning("SyncRealtimeRaceResultAsync: JV-Link が初期化されていないため取得しません (#2230)");
            return (false, JvLinkUnavailableErrorCode);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // この日の WIN5 対象レースを取得
            var win5Races = await _dbQuery.GetWin5RacesAsync(date, cancellationToken).ConfigureAwait(false);
            // Unlike the WIN5 sync, the result sync needs WIN5 race rows already in the database
            // for the date. With none, it fails before acquiring the gate.
            if (win5Races == null || win5Races.Count == 0)
            {
                Log.Warning("SyncRealtimeRaceResultAsync: No WIN5 races found for date {Date}", date);
                return (false, null);
            }

            RealtimeRaceResultResponse response;
            using (var ticket = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false))
            {
                // The race list only serves as a precondition. The core call receives just the
                // date.
                response = await _coreClient.SyncRealtimeRaceResultAsync(date, ticket.Token);
            }
            _maintenanceBridge?.ReportResponseCode(response.ErrorCode);

            if (!response.Success)
            {
                // 未配信は Debug、それ以外の失敗は Warning。
                if (ErrorCodes.IsNormalNoData(response.ErrorCode))
                {
                    Log.Debug("SyncRealtimeRaceResultAsync: データ未配信 ErrorCode={ErrorCode}", response.ErrorCode);
                }
                else
                {
                    Log.Warning(
                        "SyncRealtimeRaceResultAsync failed: ErrorCode={ErrorCode}, ErrorMessage={ErrorMessage}",
                        response.ErrorCode,
                        response.ErrorMessage);
                }
                return (false, response.ErrorCode);
            }

            // Success is logged at Debug level here, while the WIN5 sync logs its success at
            // Information level.
            Log.Debug("SyncRealtimeRaceResultAsync for date {Date}: RecordCount={RecordCount}", date, response.RecordCount);
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            Log.Information("SyncRealtimeRaceResultAsync cancelled for date {Date}", date);
            return (false, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SyncRealtimeRaceResultAsync failed for date {Date}", date);
            return (false, null);
        }
    }
}
