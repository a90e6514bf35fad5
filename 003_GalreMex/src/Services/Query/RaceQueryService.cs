/*
 * Serves race lookups to callers as Result values. Year, month-day and date-range reads are
 * delegated to an IRaceDbQuery, while filtered lists and counts are built here as EF Core queries.
 * For each filtered call, the code opens its own DI scope, resolves a read-only data context from
 * it and disposes it when the call ends, so no context is shared between calls. Both list paths go
 * through QueryRacesAsync and BuildQuery, which start from the backtest target race set at the
 * injected current time and then apply the filter and date overrides. Every exception is logged
 * and returned as a failed Result instead of being thrown.
 */
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;
using GalreMex.Infrastructure;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Query.Models;
using Serilog;

namespace GalreMex.Services.Query;

/// <summary>
/// IRaceQueryServiceの実装。
/// IRaceDbQueryへの委譲 + 期間指定レース一覧取得を担当する。
/// </summary>
public class RaceQueryService : IRaceQueryService
{
    /// <summary>
    /// Used only by the delegated lookups; the filtered queries read through scoped data instead.
    /// </summary>
    private readonly IRaceDbQuery _dbQuery;
    /// <summary>
    /// Root provider from which a fresh scope is created per filtered query; that scope owns the
    /// data context it resolves.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Read on every BuildQuery call rather than once at construction, so each query sees the time
    /// at which it was built.
    /// </summary>
    private readonly Func<DateTime> _nowProvider;

    public RaceQueryService(
        IRaceDbQuery dbQuery,
        IServiceProvider serviceProvider)
        : this(dbQuery, serviceProvider, () => DateTime.Now)
    {
    }

    /// <summary>
    /// Lets the clock be injected so the time seen by BuildQuery can be fixed; the public
    /// constructor passes DateTime.Now.
    /// </summary>
    internal RaceQueryService(
        IRaceDbQuery dbQuery,
        IServiceProvider serviceProvider,
        Func<DateTime> nowProvider)
    {
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _nowProvider = nowProvider ?? throw new ArgumentNullException(nameof(nowProvider));
    }

    #region レース日付

    /// <summary>
    /// DBに存在する全レース日付の最小値・最大値を取得する。
    /// </summary>
    public async Task<Result<(DateTime? MinDate, DateTime? MaxDate)>> GetRaceDateRangeAsync()
    {
        try
        {
            var result = await _dbQuery.GetRaceDateRangeAsync().ConfigureAwait(false);
            return Result<(DateTime?, DateTime?)>.Success(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RaceQueryService] レース日付範囲の取得に失敗");
            return Result<(DateTime?, DateTime?)>.Failure("レース日付範囲の取得に失敗しました", ex);
        }
    }

    #endregion

    #region RAフラグ取得

    /// <summary>
    /// RAテーブルに存在する年のみを取得する。
    /// </summary>
    public Result<IReadOnlyList<string>> GetAvailableYears()
    {
        try
        {
            // Blocks the calling thread until the delegated async query finishes;
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the catch below logs that exception directly.
            var result = _dbQuery.GetAvailableYearsFromRAAsync().GetAwaiter().GetResult();
            return Result<IReadOnlyList<string>>.Success(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RaceQueryService] 利用可能な年の取得に失敗");
            return Result<IReadOnlyList<string>>.Failure("利用可能な年の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// RAテーブルに存在する月日（月*100+日）を取得する。ソート済み。
    /// </summary>
    public Result<IReadOnlyList<int>> GetAvailableMonthDays(string year)
    {
        try
        {
            // Same blocking pattern as GetAvailableYears; year is handed on as given.
            var result = _dbQuery.GetAvailableMonthDaysAsync(year).GetAwaiter().GetResult();
            return Result<IReadOnlyList<int>>.Success(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RaceQueryService] 開催日一覧の取得に失敗: year={Year}", year);
            return Result<IReadOnlyList<int>>.Failure($"開催日一覧の取得に失敗しました: year={year}", ex);
        }
    }

    /// <summary>
    /// 指定年月日のRAを取得する。
    /// </summary>
    public Result<IReadOnlyList<RA>> GetRacesByDate(string year, int monthDay)
    {
        try
        {
            var result = _dbQuery.GetRacesByDateAsync(year, monthDay).GetAwaiter().GetResult();
            return Result<IReadOnlyList<RA>>.Success(result);
        }
        catch (Exception ex)
        {
            // Year and monthDay go into the log event as structured properties and into the
            // failure text as well.
            Log.Error(ex, "[RaceQueryService] レース一覧の取得に失敗: year={Year}, monthDay={MonthDay}",
                year, monthDay);
            return Result<IReadOnlyList<RA>>.Failure(
                $"レース一覧の取得に失敗しました: year={year}, monthDay={monthDay}", ex);
        }
    }
    /// <summary>
    /// 日付範囲でRA（レース情報）を取得する
    /// </summary>
    /// <param name="startDate">開始日（null で制限なし）</param>
    /// <param name="endDate">終了日（null で現在日時まで）</param>
    public async Task<Result<IReadOnlyList<RA>>> GetRacesByDateRangeAsync(
        DateTime? startDate, DateTime? endDate)
    {
        // With no filter, only the backtest target set and the two date bounds constrain the
        // result; both dates are converted to nullable ints before reaching the criteria.
        return await QueryRacesAsync(
            filter: null,
            startDateOverride: startDate.ToDateIntOrNull(),
            endDateOverride: endDate.ToDateIntOrNull(),
            "期間指定レース一覧の取得に失敗しました").ConfigureAwait(false);
    }

    #endregion

    #region フィルタ付き取得

    /// <summary>
    /// フィルタ条件に一致するレース件数を取得する
    /// </summary>
    public async Task<Result<int>> GetFilteredRaceCountAsync(FilterConfig filter)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();
            // No date overrides are passed, so the count covers the same set as
            // GetRacesByFilterAsync called without overrides.
            var query = BuildQuery(data, filter);

            // CountAsync runs the count in the database instead of loading rows.
            var count = await query.CountAsync().ConfigureAwait(false);
            return Result<int>.Success(count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RaceQueryService] フィルタ条件付きレース件数の取得に失敗");
            return Result<int>.Failure("フィルタ条件付きレース件数の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// フィルタ条件に一致するレース一覧を取得する
    /// </summary>
    public async Task<Result<IReadOnlyList<RA>>> GetRacesByFilterAsync(
        FilterConfig filter,
        DateTime? startDateOverride = null,
        DateTime? endDateOverride = null)
    {
        return await QueryRacesAsync(
            filter,
            startDateOverride.ToDateIntOrNull(),
            endDateOverride.ToDateIntOrNull(),
            "フィルタ条件付きレース一覧の取得に失敗しました").ConfigureAwait(false);
    }

    /// <summary>
    /// レース一覧を取得する共通処理
    /// </summary>
    private async Task<Result<IReadOnlyList<RA>>> QueryRacesAsync(
        FilterConfig? filter,
        int? startDateOverride,
        int? endDateOverride,
        string errorMessage)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();
            // ToListAsync materializes the rows before the scope and its context are disposed at
            // method exit, so the returned list no longer depends on the context.
            var result = await BuildQuery(data, filter, startDateOverride, endDateOverride)
                .OrderBy(r => r.RaceDate)
                .ThenBy(r => r.JyoCd)
                .ThenBy(r => r.RaceNum)
                .ToListAsync().ConfigureAwait(false);

            return Result<IReadOnlyList<RA>>.Success(result);
        }
        catch (Exception ex)
        {
            // The caller's message is logged as a structured property and reused as the failure
            // text, so each public entry point reports its own wording.
            Log.Error(ex, "[RaceQueryService] {Message}", errorMessage);
            return Result<IReadOnlyList<RA>>.Failure(errorMessage, ex);
        }
    }

    private IQueryable<RA> BuildQuery(
        IAIKeibaReadOnlyData data,
        FilterConfig? filter,
        int? startDateOverride = null,
        int? endDateOverride = null)
    {
        // The base race set for the current time is built first, and the filter and date overrides
        // are layered onto it, all composed into one IQueryable that runs only when counted or
        // listed.
        return RaceFilterCriteria.Apply(
            BacktestTargetRaceCriteria.Races(data, _nowProvider()),
            filter,
            startDateOverride,
            endDateOverride);
    }

    #endregion
}
