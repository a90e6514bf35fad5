// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using JvLinkWrapper.Models;

namespace JvLinkWrapper.Core.Data;

/// <summary>レース DB の読取専用クエリ。同期とは別の接続で読むため、同期中でも使える。</summary>
public interface IRaceDbQuery
{
    // セットアップ状態
    Task<bool> IsSetupCompletedAsync(string dataSpec, CancellationToken ct = default);
    Task<string?> GetLastFileTimestampAsync(string dataSpec, CancellationToken ct = default);
    Task<string?> GetSetupFromTimeAsync(string dataSpec, CancellationToken ct = default);
    Task<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadataAsync(CancellationToken ct = default);

    // レース
    Task<RA?> GetRaceByIdAsync(string raceId, CancellationToken ct = default);
    /// <summary>レースIDごとの RA（見つからない ID は含まない）。</summary>
    Task<IDictionary<string, RA>> GetRacesByIdsAsync(IEnumerable<string> raceIds, CancellationToken ct = default);
    /// <summary>開始日〜終了日 (yyyy-MM-dd または yyyyMMdd、両端を含む) のレース。</summary>
    Task<IReadOnlyList<RA>> GetRacesByDateRangeAsync(string fromDate, string toDate, CancellationToken ct = default);
    Task<IReadOnlyList<RA>> GetRacesByDateAsync(string year, int monthDay, CancellationToken ct = default);
    /// <summary>開催日 (yyyyMMdd の整数) の一覧（昇順）。</summary>
    Task<IReadOnlyList<int>> GetAvailableRaceDatesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAvailableYearsFromRAAsync(CancellationToken ct = default);
    /// <summary>指定年の開催月日 (月*100+日) の一覧（昇順）。</summary>
    Task<IReadOnlyList<int>> GetAvailableMonthDaysAsync(string year, CancellationToken ct = default);
    Task<(DateTime? MinDate, DateTime? MaxDate)> GetRaceDateRangeAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, RaceAvailability>> GetRaceAvailabilitiesByIdsAsync(IEnumerable<string> raceIds, CancellationToken ct = default);

    // 出走馬・馬
    Task<IReadOnlyList<SE>> GetHorsesByRaceIdAsync(string raceId, CancellationToken ct = default);
    Task<IReadOnlyList<SE>> GetHorsesWithUmabanByRaceIdAsync(string raceId, CancellationToken ct = default);
    Task<UM?> GetHorseByKettoNumAsync(string kettoNum, CancellationToken ct = default);
    Task<IReadOnlyList<SE>> GetRaceResultsByKettoNumAsync(string kettoNum, CancellationToken ct = default);
    Task<WH?> GetHorseWeightsByRaceIdAsync(string raceId, CancellationToken ct = default);

    // オッズ・払戻
    Task<O1?> GetLatestO1OddsAsync(string raceId, CancellationToken ct = default);
    Task<O2?> GetLatestO2OddsAsync(string raceId, CancellationToken ct = default);
    Task<O3?> GetLatestO3OddsAsync(string raceId, CancellationToken ct = default);
    Task<O4?> GetLatestO4OddsAsync(string raceId, CancellationToken ct = default);
    Task<O5?> GetLatestO5OddsAsync(string raceId, CancellationToken ct = default);
    Task<O6?> GetLatestO6OddsAsync(string raceId, CancellationToken ct = default);
    Task<HR?> GetPayoutByRaceIdAsync(string raceId, CancellationToken ct = default);

    // 当日変更
    Task<IReadOnlyList<AV>> GetScratchesByRaceIdAsync(string raceId, CancellationToken ct = default);
    Task<IReadOnlyList<JC>> GetJockeyChangesByRaceIdAsync(string raceId, CancellationToken ct = default);
    Task<CC?> GetLatestCourseChangeByRaceIdAsync(string raceId, CancellationToken ct = default);
    Task<TC?> GetLatestStartTimeChangeByRaceIdAsync(string raceId, CancellationToken ct = default);
    /// <summary>天候・芝馬場・ダート馬場の最新値（WE の最新発表、無ければ RA の値）。</summary>
    Task<(string? TenkoCd, string? SibaBabaCd, string? DirtBabaCd)> GetEffectiveWeatherByRaceIdAsync(string raceId, CancellationToken ct = default);

    // WIN5
    /// <summary>WIN5 の開催日 (yyyyMMdd) 一覧（新しい順）。</summary>
    Task<IReadOnlyList<string>> GetAvailableWin5DatesAsync(CancellationToken ct = default);
    Task<WF?> GetWin5ByDateAsync(string date, CancellationToken ct = default);
    Task<IReadOnlyList<Win5Race>> GetWin5RacesAsync(string date, CancellationToken ct = default);
}
