using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Query;

/// <summary>
/// レース（RA）の照会: 開催年・開催日・日付範囲・フィルタ条件での取得。
/// 失敗は例外でなく失敗の <see cref="Result{T}"/> で返す。
/// </summary>
public interface IRaceQueryService
{
    /// <summary>DB に存在するレース日付の最小値・最大値。</summary>
    Task<Result<(DateTime? MinDate, DateTime? MaxDate)>> GetRaceDateRangeAsync();

    /// <summary>RA に存在する年の一覧。</summary>
    Result<IReadOnlyList<string>> GetAvailableYears();

    /// <summary>指定年の開催月日（月*100+日）の一覧。</summary>
    Result<IReadOnlyList<int>> GetAvailableMonthDays(string year);

    /// <summary>指定年月日のレース一覧。</summary>
    Result<IReadOnlyList<RA>> GetRacesByDate(string year, int monthDay);

    /// <summary>日付範囲のレース一覧（null の端は制限なし）。</summary>
    Task<Result<IReadOnlyList<RA>>> GetRacesByDateRangeAsync(DateTime? startDate, DateTime? endDate);

    /// <summary>フィルタ条件に一致するレース件数。</summary>
    Task<Result<int>> GetFilteredRaceCountAsync(FilterConfig filter);

    /// <summary>フィルタ条件に一致するレース一覧（期間は上書き指定があればそれを使う）。</summary>
    Task<Result<IReadOnlyList<RA>>> GetRacesByFilterAsync(FilterConfig filter, DateTime? startDateOverride = null, DateTime? endDateOverride = null);
}
