// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Read-only queries over the race DB named by JvLinkCoreOptions.DatabaseFilePath (EF Core, no tracking).
using System.Globalization;
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;

namespace JvLinkWrapper.Core.Data;

public sealed class RaceDbQuery : IRaceDbQuery
{
    private readonly JvLinkCoreOptions _options;
    private RaceDbStore? _store;
    private string? _storePath;
    private readonly object _lock = new();

    public RaceDbQuery(JvLinkCoreOptions options) => _options = options ?? throw new ArgumentNullException(nameof(options));

    private RaceDbContext Open()
    {
        if (string.IsNullOrWhiteSpace(_options.DatabaseFilePath))
            throw new InvalidOperationException("JvLinkCoreOptions.DatabaseFilePath が設定されていません。");
        lock (_lock)
        {
            if (_store == null || _storePath != _options.DatabaseFilePath)
            {
                _store = new RaceDbStore(_options.DatabaseFilePath);
                _storePath = _options.DatabaseFilePath;
            }
        }
        _store.EnsureSchema();
        var db = _store.CreateContext();
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        return db;
    }

    private async Task<T> WithDb<T>(Func<RaceDbContext, Task<T>> query)
    {
        await using var db = Open();
        return await query(db).ConfigureAwait(false);
    }

    private static string RaceIdOf(string raceId) => raceId?.Trim() ?? "";

    private static int ParseDateInt(string date)
    {
        var digits = new string((date ?? "").Where(char.IsDigit).ToArray());
        return digits.Length >= 8 && int.TryParse(digits[..8], out var v) ? v : 0;
    }

    // ===== セットアップ状態 =====

    public Task<bool> IsSetupCompletedAsync(string dataSpec, CancellationToken ct = default)
        => WithDb(async db => (await db.DataSpecMetadata.FirstOrDefaultAsync(m => m.DataSpec == dataSpec, ct).ConfigureAwait(false))?.IsSetupCompleted ?? false);

    public Task<string?> GetLastFileTimestampAsync(string dataSpec, CancellationToken ct = default)
        => WithDb(async db => (await db.DataSpecMetadata.FirstOrDefaultAsync(m => m.DataSpec == dataSpec, ct).ConfigureAwait(false))?.LastFileTimestamp);

    public Task<string?> GetSetupFromTimeAsync(string dataSpec, CancellationToken ct = default)
        => WithDb(async db => (await db.DataSpecMetadata.FirstOrDefaultAsync(m => m.DataSpec == dataSpec, ct).ConfigureAwait(false))?.SetupFromTime);

    public Task<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadataAsync(CancellationToken ct = default)
        => WithDb<IReadOnlyList<DataSpecMetadataDto>>(async db => await db.DataSpecMetadata.OrderBy(m => m.DataSpec).ToListAsync(ct).ConfigureAwait(false));

    // ===== レース =====

    public Task<RA?> GetRaceByIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb(db => db.Races.FirstOrDefaultAsync(r => r.Id == id, ct));
    }

    public Task<IDictionary<string, RA>> GetRacesByIdsAsync(IEnumerable<string> raceIds, CancellationToken ct = default)
    {
        var ids = raceIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToList();
        return WithDb<IDictionary<string, RA>>(async db =>
        {
            var found = await db.Races.Where(r => ids.Contains(r.Id)).ToListAsync(ct).ConfigureAwait(false);
            return found.ToDictionary(r => r.Id, StringComparer.Ordinal);
        });
    }

    public Task<IReadOnlyList<RA>> GetRacesByDateRangeAsync(string fromDate, string toDate, CancellationToken ct = default)
    {
        var from = ParseDateInt(fromDate);
        var to = ParseDateInt(toDate);
        return WithDb<IReadOnlyList<RA>>(async db => await db.Races
            .Where(r => r.RaceDate >= from && r.RaceDate <= to)
            .OrderBy(r => r.RaceDate).ThenBy(r => r.JyoCd).ThenBy(r => r.RaceNum)
            .ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<IReadOnlyList<RA>> GetRacesByDateAsync(string year, int monthDay, CancellationToken ct = default)
    {
        var date = (int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : 0) * 10000 + monthDay;
        return WithDb<IReadOnlyList<RA>>(async db => await db.Races
            .Where(r => r.RaceDate == date)
            .OrderBy(r => r.JyoCd).ThenBy(r => r.RaceNum)
            .ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<IReadOnlyList<int>> GetAvailableRaceDatesAsync(CancellationToken ct = default)
        => WithDb<IReadOnlyList<int>>(async db => await db.Races.Select(r => r.RaceDate).Distinct().OrderBy(d => d).ToListAsync(ct).ConfigureAwait(false));

    public Task<IReadOnlyList<string>> GetAvailableYearsFromRAAsync(CancellationToken ct = default)
        => WithDb<IReadOnlyList<string>>(async db =>
        {
            var years = await db.Races.Select(r => r.RaceDate / 10000).Distinct().ToListAsync(ct).ConfigureAwait(false);
            return years.Where(y => y > 0).OrderByDescending(y => y).Select(y => y.ToString(CultureInfo.InvariantCulture)).ToList();
        });

    public Task<IReadOnlyList<int>> GetAvailableMonthDaysAsync(string year, CancellationToken ct = default)
    {
        var y = int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var from = y * 10000;
        var to = y * 10000 + 9999;
        return WithDb<IReadOnlyList<int>>(async db => await db.Races
            .Where(r => r.RaceDate >= from && r.RaceDate <= to)
            .Select(r => r.RaceDate % 10000).Distinct().OrderBy(d => d)
            .ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<(DateTime? MinDate, DateTime? MaxDate)> GetRaceDateRangeAsync(CancellationToken ct = default)
        => WithDb(async db =>
        {
            var dates = db.Races.Where(r => r.RaceDate > 0).Select(r => r.RaceDate);
            if (!await dates.AnyAsync(ct).ConfigureAwait(false)) return ((DateTime?)null, (DateTime?)null);
            var min = await dates.MinAsync(ct).ConfigureAwait(false);
            var max = await dates.MaxAsync(ct).ConfigureAwait(false);
            return (ToDate(min), ToDate(max));
        });

    private static DateTime? ToDate(int d)
        => DateTime.TryParseExact(d.ToString("D8", CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    public Task<IReadOnlyDictionary<string, RaceAvailability>> GetRaceAvailabilitiesByIdsAsync(IEnumerable<string> raceIds, CancellationToken ct = default)
    {
        var ids = raceIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.Ordinal).ToList();
        return WithDb<IReadOnlyDictionary<string, RaceAvailability>>(async db =>
        {
            var races = await db.Races.Where(r => ids.Contains(r.Id)).Select(r => new { r.Id, r.DataKubun }).ToListAsync(ct).ConfigureAwait(false);
            var withWeight = (await db.HorseWeights.Where(w => ids.Contains(w.RaceId)).Select(w => w.RaceId).ToListAsync(ct).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
            var seWeight = (await db.RaceHorses.Where(s => ids.Contains(s.RaceId) && s.BaTaijyu != null).Select(s => s.RaceId).Distinct().ToListAsync(ct).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
            var withOdds = (await db.WinPlaceOdds.Where(o => ids.Contains(o.RaceId)).Select(o => o.RaceId).ToListAsync(ct).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
            return races.ToDictionary(
                r => r.Id,
                r => new RaceAvailability
                {
                    IsCancelled = Contracts.Utils.JvCodeConverter.IsRaceInvalid(r.DataKubun),
                    HasHorseWeight = withWeight.Contains(r.Id) || seWeight.Contains(r.Id),
                    HasOdds = withOdds.Contains(r.Id),
                },
                StringComparer.Ordinal);
        });
    }

    // ===== 出走馬・馬 =====

    public Task<IReadOnlyList<SE>> GetHorsesByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb<IReadOnlyList<SE>>(async db => await db.RaceHorses.Where(s => s.RaceId == id).OrderBy(s => s.Umaban).ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<IReadOnlyList<SE>> GetHorsesWithUmabanByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb<IReadOnlyList<SE>>(async db => await db.RaceHorses.Where(s => s.RaceId == id && s.Umaban > 0).OrderBy(s => s.Umaban).ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<UM?> GetHorseByKettoNumAsync(string kettoNum, CancellationToken ct = default)
    {
        var k = kettoNum?.Trim() ?? "";
        return WithDb(db => db.HorseMasters.FirstOrDefaultAsync(u => u.KettoNum == k, ct));
    }

    public Task<IReadOnlyList<SE>> GetRaceResultsByKettoNumAsync(string kettoNum, CancellationToken ct = default)
    {
        var k = kettoNum?.Trim() ?? "";
        return WithDb<IReadOnlyList<SE>>(async db => await db.RaceHorses.Where(s => s.KettoNum == k)
            .OrderByDescending(s => s.RaceDate).ThenByDescending(s => s.RaceId).ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<WH?> GetHorseWeightsByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb(db => db.HorseWeights.Where(w => w.RaceId == id).OrderByDescending(w => w.HappyoTime).FirstOrDefaultAsync(ct));
    }

    // ===== オッズ・払戻 =====

    public Task<O1?> GetLatestO1OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.WinPlaceOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }
    public Task<O2?> GetLatestO2OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.QuinellaOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }
    public Task<O3?> GetLatestO3OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.WideOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }
    public Task<O4?> GetLatestO4OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.ExactaOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }
    public Task<O5?> GetLatestO5OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.TrioOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }
    public Task<O6?> GetLatestO6OddsAsync(string raceId, CancellationToken ct = default) { var id = RaceIdOf(raceId); return WithDb(db => db.TrifectaOdds.Where(o => o.RaceId == id).OrderByDescending(o => o.HappyoTime).FirstOrDefaultAsync(ct)); }

    public Task<HR?> GetPayoutByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb(db => db.Payouts.FirstOrDefaultAsync(h => h.RaceId == id, ct));
    }

    // ===== 当日変更 =====

    public Task<IReadOnlyList<AV>> GetScratchesByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb<IReadOnlyList<AV>>(async db => await db.Scratches.Where(a => a.RaceId == id).OrderBy(a => a.Umaban).ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<IReadOnlyList<JC>> GetJockeyChangesByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb<IReadOnlyList<JC>>(async db => await db.JockeyChanges.Where(j => j.RaceId == id)
            .OrderBy(j => j.Umaban).ThenBy(j => j.HappyoTime).ToListAsync(ct).ConfigureAwait(false));
    }

    public Task<CC?> GetLatestCourseChangeByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb(db => db.CourseChanges.Where(c => c.RaceId == id).OrderByDescending(c => c.HappyoTime).FirstOrDefaultAsync(ct));
    }

    public Task<TC?> GetLatestStartTimeChangeByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        return WithDb(db => db.StartTimeChanges.Where(c => c.RaceId == id).OrderByDescending(c => c.HappyoTime).FirstOrDefaultAsync(ct));
    }

    public Task<(string? TenkoCd, string? SibaBabaCd, string? DirtBabaCd)> GetEffectiveWeatherByRaceIdAsync(string raceId, CancellationToken ct = default)
    {
        var id = RaceIdOf(raceId);
        // 開催ID = レースIDの先頭14桁（年月日+場+回+日）
        var meetingId = id.Length >= 14 ? id[..14] : id;
        return WithDb(async db =>
        {
            var we = await db.WeatherChanges.Where(w => w.MeetingId == meetingId).OrderByDescending(w => w.HappyoTime).FirstOrDefaultAsync(ct).ConfigureAwait(false);
            var ra = await db.Races.FirstOrDefaultAsync(r => r.Id == id, ct).ConfigureAwait(false);
            return (
                Pick(we?.TenkoCd, ra?.TenkoCd),
                Pick(we?.SibaBabaCd, ra?.SibaBabaCd),
                Pick(we?.DirtBabaCd, ra?.DirtBabaCd));
        });
    }

    private static string? Pick(string? latest, string? fallback)
        => !string.IsNullOrWhiteSpace(latest) && latest.Trim() != "0" ? latest : (string.IsNullOrWhiteSpace(fallback) || fallback.Trim() == "0" ? null : fallback);

    // ===== WIN5 =====

    public Task<IReadOnlyList<string>> GetAvailableWin5DatesAsync(CancellationToken ct = default)
        => WithDb<IReadOnlyList<string>>(async db =>
        {
            var dates = await db.Win5.Select(w => w.RaceDate).Distinct().ToListAsync(ct).ConfigureAwait(false);
            return dates.Where(d => d > 0).OrderByDescending(d => d).Select(d => d.ToString("D8", CultureInfo.InvariantCulture)).ToList();
        });

    public Task<WF?> GetWin5ByDateAsync(string date, CancellationToken ct = default)
    {
        var d = ParseDateInt(date);
        return WithDb(db => db.Win5.FirstOrDefaultAsync(w => w.RaceDate == d, ct));
    }

    public async Task<IReadOnlyList<Win5Race>> GetWin5RacesAsync(string date, CancellationToken ct = default)
    {
        var wf = await GetWin5ByDateAsync(date, ct).ConfigureAwait(false);
        return wf == null ? Array.Empty<Win5Race>() : Win5Races.Parse(wf);
    }
}
