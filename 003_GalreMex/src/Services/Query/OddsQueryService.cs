/*
 * Exposes the latest odds for a race for each of the six odds record types O1 to O6, plus the
 * race's payout record HR, as synchronous calls returning Result. Every method has the same shape:
 * block on one IRaceDbQuery task, wrap its value in Success, and on any exception log it with the
 * race ID and return Failure with a message and the exception. The methods are independent of one
 * another, and this class keeps no cache, so each call asks the query object again and the calls
 * can run in any order.
 */
using System;
using JvLinkWrapper.Core.Data;
using GalreMex.Infrastructure;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Query
{
    /// <summary>
    /// オッズ・払戻（O1-O6, HR）に関する DB クエリ。
    /// </summary>
    public class OddsQueryService : IOddsQueryService
    {
        /// <summary>
        /// The only shared state; it is assigned once and read by all seven methods.
        /// </summary>
        private readonly IRaceDbQuery _dbQuery;

        public OddsQueryService(IRaceDbQuery dbQuery)
        {
            // A null dependency is rejected up front, so later calls never dereference a null
            // query object.
            _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        }

        /// <summary>
        /// Which O1 record counts as latest is decided by the query object; this method only
        /// converts its outcome into a Result.
        /// </summary>
        public Result<O1> GetLatestO1Odds(string raceId)
        {
            try
            {
                // Blocking with GetResult rethrows the original exception, so the catch receives
                // the database error itself rather than a wrapper.
                var o1 = _dbQuery.GetLatestO1OddsAsync(raceId).GetAwaiter().GetResult();
                // There is no null check, so whatever the query returns becomes Success, including
                // null if it returns one.
                return Result<O1>.Success(o1);
            }
            catch (Exception ex)
            {
                // The exception goes both to the log and into the Failure, so the caller can still
                // inspect it.
                Serilog.Log.Error(ex, "[OddsQueryService] O1オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O1>.Failure(
                    $"O1オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        public Result<O2> GetLatestO2Odds(string raceId)
        {
            try
            {
                // As with O1, the selection of the latest record belongs to the query; this method
                // adds no filtering.
                var o2 = _dbQuery.GetLatestO2OddsAsync(raceId).GetAwaiter().GetResult();
                return Result<O2>.Success(o2);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[OddsQueryService] O2オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O2>.Failure(
                    $"O2オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        public Result<O3> GetLatestO3Odds(string raceId)
        {
            try
            {
                // This is a blocking call, so the caller's thread waits for the database round
                // trip.
                var o3 = _dbQuery.GetLatestO3OddsAsync(raceId).GetAwaiter().GetResult();
                return Result<O3>.Success(o3);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[OddsQueryService] O3オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O3>.Failure(
                    $"O3オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        public Result<O4> GetLatestO4Odds(string raceId)
        {
            try
            {
                // The race ID is forwarded unvalidated, so a malformed ID becomes whatever the
                // query does with it, including an exception that ends up in the Failure.
                var o4 = _dbQuery.GetLatestO4OddsAsync(raceId).GetAwaiter().GetResult();
                return Result<O4>.Success(o4);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[OddsQueryService] O4オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O4>.Failure(
                    $"O4オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        public Result<O5> GetLatestO5Odds(string raceId)
        {
            try
            {
                // Same flow as the other odds types: one awaited query, then Success or Failure.
                var o5 = _dbQuery.GetLatestO5OddsAsync(raceId).GetAwaiter().GetResult();
                return Result<O5>.Success(o5);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[OddsQueryService] O5オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O5>.Failure(
                    $"O5オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        public Result<O6> GetLatestO6Odds(string raceId)
        {
            try
            {
                // This is the last odds type; every odds method returns its own record type, so
                // callers need one call per type.
                var o6 = _dbQuery.GetLatestO6OddsAsync(raceId).GetAwaiter().GetResult();
                return Result<O6>.Success(o6);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[OddsQueryService] O6オッズの取得に失敗: raceId={RaceId}", raceId);
                return Result<O6>.Failure(
                    $"O6オッズの取得に失敗しました: raceId={raceId}", ex);
            }
        }

        /// <summary>
        /// 指定したレースの払戻情報（HR）を取得する。
        /// </summary>
        /// <param name="raceId">払戻取得対象のレースID。</param>
        /// <returns>払戻情報、または失敗時はエラー情報。</returns>
        public Result<HR> GetPayoutByRaceId(string raceId)
        {
            try
            {
                // Payout data comes from a separate query from the odds; a race can yield odds
                // while this call fails, or the reverse.
                var hr = _dbQuery.GetPayoutByRaceIdAsync(raceId).GetAwaiter().GetResult();
                return Result<HR>.Success(hr);
            }
            catch (Exception ex)
            {
                // This message names the payout record so it can be told apart from the odds
                // failures in the logs.
                Serilog.Log.Error(ex, "[OddsQueryService] 払戻情報の取得に失敗: raceId={RaceId}", raceId);
                return Result<HR>.Failure(
                    $"払戻情報の取得に失敗しました: raceId={raceId}", ex);
            }
        }
    }
}
