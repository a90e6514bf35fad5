/*
 * Turns the asynchronous race-database queries for horses (a race's runners, body weights, the
 * master record by pedigree number, past results, and a batch race lookup) into synchronous calls
 * that return Result values. Each method blocks on one IRaceDbQuery task and wraps the value in
 * Success. On any exception it logs the error with its key and returns Failure carrying a message
 * and the exception, so callers branch on the Result instead of catching. The only state is the
 * query object injected at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JvLinkWrapper.Core.Data;
using GalreMex.Infrastructure;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Query
{
    /// <summary>
    /// 馬（出走馬・馬体重・競走馬マスタ・過去走成績）に関する DB クエリ。
    /// </summary>
    public class HorseQueryService : IHorseQueryService
    {
        /// <summary>
        /// Set once in the constructor and used by every method, so all lookups go to the same
        /// query source.
        /// </summary>
        private readonly IRaceDbQuery _dbQuery;

        public HorseQueryService(IRaceDbQuery dbQuery)
        {
            // Rejecting null here means a missing dependency fails at construction rather than at
            // the first query, and no method needs its own null check.
            _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        }

        /// <summary>
        /// 指定されたレースIDの出走馬情報を取得する。
        /// </summary>
        /// <param name="raceId">レースID</param>
        /// <returns>出走馬リスト（Success）または失敗（Failure）</returns>
        public Result<IReadOnlyList<SE>> GetHorsesByRaceId(string raceId)
        {
            try
            {
                // GetAwaiter().GetResult() blocks the caller until the task finishes and rethrows
                // the task's own exception rather than an AggregateException, so the catch below
                // sees the real error type.
                var horses = _dbQuery.GetHorsesWithUmabanByRaceIdAsync(raceId).GetAwaiter().GetResult();
                // The list is passed through without a null or emptiness check, so a race with no
                // stored runners still counts as Success.
                return Result<IReadOnlyList<SE>>.Success(horses);
            }
            catch (Exception ex)
            {
                // The RaceId property ties the logged error to its race; the exception is then
                // returned inside the Failure, not rethrown.
                Serilog.Log.Error(ex, "[HorseQueryService] 出走馬一覧の取得に失敗: raceId={RaceId}", raceId);
                return Result<IReadOnlyList<SE>>.Failure(
                    $"出走馬一覧の取得に失敗しました: raceId={raceId}", ex);
            }
        }

        /// <summary>
        /// 指定されたレースIDの馬体重情報を取得する。
        /// </summary>
        /// <param name="raceId">レースID</param>
        /// <returns>馬体重情報（Success）または失敗（Failure）</returns>
        public Result<WH> GetHorseWeightsByRaceId(string raceId)
        {
            try
            {
                var wh = _dbQuery.GetHorseWeightsByRaceIdAsync(raceId).GetAwaiter().GetResult();
                // The weight record is passed through unchecked, as with the runner list.
                return Result<WH>.Success(wh);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[HorseQueryService] 馬体重情報の取得に失敗: raceId={RaceId}", raceId);
                return Result<WH>.Failure(
                    $"馬体重情報の取得に失敗しました: raceId={raceId}", ex);
            }
        }

        /// <summary>
        /// 指定された血統登録番号から競走馬（UM）マスタを取得する。
        /// </summary>
        /// <param name="kettoNum">血統登録番号(10桁)</param>
        /// <returns>競走馬マスタ（Success）または失敗（Failure）</returns>
        public Result<UM> GetHorseByKettoNum(string kettoNum)
        {
            try
            {
                // The key's format is not checked here, so what happens with a value that is not
                // 10 digits depends entirely on the query object.
                var horse = _dbQuery.GetHorseByKettoNumAsync(kettoNum).GetAwaiter().GetResult();
                return Result<UM>.Success(horse);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[HorseQueryService] 競走馬マスタの取得に失敗: kettoNum={KettoNum}", kettoNum);
                return Result<UM>.Failure(
                    $"競走馬マスタの取得に失敗しました: kettoNum={kettoNum}", ex);
            }
        }

        /// <summary>
        /// 指定された血統登録番号の過去走成績(SE 由来)を取得する。
        /// </summary>
        /// <param name="kettoNum">血統登録番号(10桁)</param>
        /// <returns>過去走一覧（Success）または失敗（Failure）</returns>
        public Result<IReadOnlyList<SE>> GetRaceResultsByKettoNum(string kettoNum)
        {
            try
            {
                var results = _dbQuery.GetRaceResultsByKettoNumAsync(kettoNum).GetAwaiter().GetResult();
                return Result<IReadOnlyList<SE>>.Success(results);
            }
            catch (Exception ex)
            {
                // Same pattern as the master lookup: the key is logged as KettoNum and the
                // exception travels back inside the Failure.
                Serilog.Log.Error(ex, "[HorseQueryService] 過去走一覧の取得に失敗: kettoNum={KettoNum}", kettoNum);
                return Result<IReadOnlyList<SE>>.Failure(
                    $"過去走一覧の取得に失敗しました: kettoNum={kettoNum}", ex);
            }
        }

        /// <summary>
        /// 指定された複数のレースIDについて RA を一括取得する。
        /// </summary>
        /// <param name="raceIds">レースIDのリスト</param>
        /// <returns>取得できた RA の辞書、失敗時は Failure</returns>
        public Result<IReadOnlyDictionary<string, RA>> GetRacesByIds(IEnumerable<string> raceIds)
        {
            try
            {
                // The ID sequence is forwarded as given, so duplicates or an empty sequence are
                // handled by the query object.
                var dict = _dbQuery.GetRacesByIdsAsync(raceIds).GetAwaiter().GetResult();
                // ReadOnlyDictionary is a read-only wrapper, not a copy, and its constructor
                // throws ArgumentNullException on null, which the catch below turns into a
                // Failure.
                return Result<IReadOnlyDictionary<string, RA>>.Success(new ReadOnlyDictionary<string, RA>(dict));
            }
            catch (Exception ex)
            {
                // No race IDs appear in this message, so the logged exception is the only clue to
                // which batch failed.
                Serilog.Log.Error(ex, "[HorseQueryService] RAバッチ取得に失敗");
                return Result<IReadOnlyDictionary<string, RA>>.Failure("RAバッチ取得に失敗しました", ex);
            }
        }
    }
}
