/*
 * Gives race, horse, odds and payout queries and data sync a single entry point by handing each
 * call to one of four injected services. Every member forwards its arguments unchanged and returns
 * that service's result or task as is, with no caching or extra checks. Dispose disposes only the
 * sync service; the query services are not disposed here.
 */
using GalreMex.Infrastructure;
using JvLinkWrapper.Core;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Query;
using GalreMex.Services.Sync;

namespace GalreMex.Services;

public class RaceDataService : IRaceDataService, IDisposable
{
    /// <summary>
    /// Query services for races, horses and odds; each forwarding member below maps to exactly one
    /// of them.
    /// </summary>
    private readonly IRaceQueryService _raceQueryService;
    private readonly IHorseQueryService _horseQueryService;
    private readonly IOddsQueryService _oddsQueryService;
    /// <summary>
    /// Sync service, the only dependency this class disposes; it also supplies DatabaseFilePath.
    /// </summary>
    private readonly ISyncService _syncService;
    /// <summary>
    /// Set after the first Dispose, so later calls do not dispose the sync service again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Read from the sync service on every access rather than captured here; a null path passes
    /// through.
    /// </summary>
    public string? DatabaseFilePath => _syncService.DatabaseFilePath;

    public RaceDataService(
        IRaceQueryService raceQueryService,
        IHorseQueryService horseQueryService,
        IOddsQueryService oddsQueryService,
        ISyncService syncService)
    {
        // A null dependency fails at construction with ArgumentNullException naming that
        // parameter, instead of failing on first use.
        _raceQueryService = raceQueryService ?? throw new ArgumentNullException(nameof(raceQueryService));
        _horseQueryService = horseQueryService ?? throw new ArgumentNullException(nameof(horseQueryService));
        _oddsQueryService = oddsQueryService ?? throw new ArgumentNullException(nameof(oddsQueryService));
        _syncService = syncService ?? throw new ArgumentNullException(nameof(syncService));
    }

    // --- Sync ---

    public SyncSession BeginSyncSession(IProgress<ProgressUpdate>? progress = null)
        => _syncService.BeginSyncSession(progress);

    /// <summary>
    /// Returns the sync service's Task directly without awaiting, so its result and any fault
    /// surface exactly as that service produces them.
    /// </summary>
    public Task<Result<RealtimeWin5Response>> SyncRealtimeWin5Async(string key)
        => _syncService.SyncRealtimeWin5Async(key);

    public Task<Result<bool>> CancelDataSyncAsync()
        => _syncService.CancelDataSyncAsync();

    public Task<Result<CleanupTemporaryRecordsResponse>> CleanupTemporaryRecordsAsync()
        => _syncService.CleanupTemporaryRecordsAsync();

    /// <summary>
    /// Synchronous checks return the sync service's Result values unchanged.
    /// </summary>
    public Result<bool> IsSetupCompleted(string dataSpec)
        => _syncService.IsSetupCompleted(dataSpec);

    public Result<string?> GetLastFileTimestamp(string dataSpec)
        => _syncService.GetLastFileTimestamp(dataSpec);

    public Result<string?> GetSetupFromTime(string dataSpec)
        => _syncService.GetSetupFromTime(dataSpec);

    public Task SaveSetupFromTimeAsync(string dataSpec, string? fromTime, CancellationToken ct = default)
        => _syncService.SaveSetupFromTimeAsync(dataSpec, fromTime, ct);

    /// <summary>
    /// The cancellation token is passed through unchanged, as for the other setup writes.
    /// </summary>
    public Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string? setupFromTime, CancellationToken ct = default)
        => _syncService.ResetSetupCompletedAsync(dataSpecs, setupFromTime, ct);

    public Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string? setupFromTime, CancellationToken ct = default)
        => _syncService.RebuildAsync(dataSpecs, setupFromTime, ct);

    public Result<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadata()
        => _syncService.GetAllDataSpecMetadata();

    // --- Race ---

    public Task<Result<(DateTime? OldestDate, DateTime? NewestDate)>> GetRaceDateRangeAsync()
        => _raceQueryService.GetRaceDateRangeAsync();

    /// <summary>
    /// Race lookups go to the race query service, with the year as a string and monthDay as an int.
    /// </summary>
    public Result<IReadOnlyList<string>> GetAvailableYears()
        => _raceQueryService.GetAvailableYears();

    public Result<IReadOnlyList<int>> GetAvailableMonthDays(string year)
        => _raceQueryService.GetAvailableMonthDays(year);

    public Result<IReadOnlyList<RA>> GetRacesByDate(string year, int monthDay)
        => _raceQueryService.GetRacesByDate(year, monthDay);

    public Task<Result<IReadOnlyList<RA>>> GetRacesByDateRangeAsync(DateTime? startDate, DateTime? endDate)
        => _raceQueryService.GetRacesByDateRangeAsync(startDate, endDate);

    public Task<Result<int>> GetFilteredRaceCountAsync(FilterConfig filter)
        => _raceQueryService.GetFilteredRaceCountAsync(filter);

    /// <summary>
    /// Null date overrides are forwarded as null; the race query service decides how they combine
    /// with the filter.
    /// </summary>
    public Task<Result<IReadOnlyList<RA>>> GetRacesByFilterAsync(FilterConfig filter, DateTime? startDateOverride = null, DateTime? endDateOverride = null)
        => _raceQueryService.GetRacesByFilterAsync(filter, startDateOverride, endDateOverride);

    // --- Horse ---

    public Result<IReadOnlyList<SE>> GetHorsesByRaceId(string raceId)
        => _horseQueryService.GetHorsesByRaceId(raceId);

    public Result<WH?> GetHorseWeightsByRaceId(string raceId)
        => _horseQueryService.GetHorseWeightsByRaceId(raceId);

    public Result<UM?> GetHorseByKettoNum(string kettoNum)
        => _horseQueryService.GetHorseByKettoNum(kettoNum);

    public Result<IReadOnlyList<SE>> GetRaceResultsByKettoNum(string kettoNum)
        => _horseQueryService.GetRaceResultsByKettoNum(kettoNum);

    /// <summary>
    /// Race lookup by IDs goes to the horse query service, not the race query service.
    /// </summary>
    public Result<IReadOnlyDictionary<string, RA>> GetRacesByIds(IEnumerable<string> raceIds)
        => _horseQueryService.GetRacesByIds(raceIds);

    // --- Odds / Payout ---

    public Result<O1?> GetLatestO1Odds(string raceId)
        => _oddsQueryService.GetLatestO1Odds(raceId);

    /// <summary>
    /// Each odds getter forwards the race ID to the matching odds query method, and the Result it
    /// returns may hold null.
    /// </summary>
    public Result<O2?> GetLatestO2Odds(string raceId)
        => _oddsQueryService.GetLatestO2Odds(raceId);

    public Result<O3?> GetLatestO3Odds(string raceId)
        => _oddsQueryService.GetLatestO3Odds(raceId);

    public Result<O4?> GetLatestO4Odds(string raceId)
        => _oddsQueryService.GetLatestO4Odds(raceId);

    public Result<O5?> GetLatestO5Odds(string raceId)
        => _oddsQueryService.GetLatestO5Odds(raceId);

    public Result<O6?> GetLatestO6Odds(string raceId)
        => _oddsQueryService.GetLatestO6Odds(raceId);

    /// <summary>
    /// Payout data also comes from the odds query service.
    /// </summary>
    public Result<HR?> GetPayoutByRaceId(string raceId)
        => _oddsQueryService.GetPayoutByRaceId(raceId);

    // --- Dispose ---

    public void Dispose()
    {
        // The flag is set only after the sync service's Dispose returns, so if that call throws, a
        // later Dispose tries again.
        if (!_disposed)
        {
            _syncService.Dispose();
            _disposed = true;
        }
    }
}
