/*
 * Checks consistency between race entries (SE) and horse-achievement records (CK). The CK id is
 * the race id followed by the horse's ketto number. A missing CK record is fatal. Past-race checks
 * take the registered race count either from the CK record's TorokuRaceCount or from a count
 * fetched earlier, where null means no CK record. Both paths then go through one shared rule set
 * that returns success, success with a warning, or a fatal error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GalreMex.Data;
using JvLinkWrapper.Models;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

/// <summary> データ整合性チェッカーの実装</summary>
public class DataIntegrityChecker : IDataIntegrityChecker
{
    private readonly IAIKeibaReadOnlyData _data;

    public DataIntegrityChecker(IAIKeibaReadOnlyData data)
    {
        // Fails at construction so later queries never run against a null source.
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>
    /// SE-CKマッピング整合性チェック（必須）
    /// </summary>
    public async Task<IntegrityCheckResult> CheckSeCkMappingAsync(
        string kettoNum,
        string raceId,
        CancellationToken cancellationToken = default)
    {
        // SE.idを作成: RaceId + KettoNum
        var ckId = raceId + kettoNum;

        // CKテーブルから直接検索
        var ck = await _data.HorseAchievements
            .FirstOrDefaultAsync(c => c.Id == ckId, cancellationToken);

        // CKレコードが存在しない場合（致命的エラー）
        if (ck == null)
        {
            // A missing CK record makes the result fatal rather than a warning, and the message
            // includes both ids.
            return IntegrityCheckResult.FatalError(
                $"血統登録番号 {kettoNum} に対応するCKレコードが見つかりません。" +
                $"（レースID: {raceId}）");
        }

        // SE-CK整合性OK
        return IntegrityCheckResult.Success();
    }

    /// <summary>
    /// 過去走データ取得の整合性チェック（警告、CKから取得）
    /// </summary>
    public Task<IntegrityCheckResult> CheckPastRaceIntegrityAsync(
        string kettoNum,
        string currentRaceId,
        int requestedCount,
        int foundCount,
        CancellationToken cancellationToken = default)
        => CheckPastRaceIntegrityInternalAsync(kettoNum, currentRaceId, requestedCount, foundCount, null, cancellationToken);

    /// <summary>
    /// 事前取得済みのCK登録レース数を用いて過去走データ取得の整合性チェック（警告）
    /// </summary>
    public Task<IntegrityCheckResult> ValidatePastRaceIntegrity(
        string kettoNum,
        int requestedCount,
        int foundCount,
        int? registeredCount)
    {
        // Null is read as "no CK record", so it gives the same fatal result as a failed lookup.
        // The message has no race id because this overload is not given one.
        if (registeredCount is null)
        {
            return Task.FromResult(IntegrityCheckResult.FatalError(
                $"血統登録番号 {kettoNum} に対応するCKレコードが見つかりません。"));
        }

        // Runs synchronously with no database query. The Task wrapper only matches the async
        // signature of the other check.
        return Task.FromResult(ValidatePastRaceIntegrityCore(kettoNum, requestedCount, foundCount, registeredCount.Value));
    }

    private async Task<IntegrityCheckResult> CheckPastRaceIntegrityInternalAsync(
        string kettoNum,
        string currentRaceId,
        int requestedCount,
        int foundCount,
        int? providedRegisteredCount,
        CancellationToken cancellationToken)
    {
        int registeredCount;
        // The public async wrapper always passes null, so that path always queries CK.
        if (providedRegisteredCount is { } provided)
        {
            registeredCount = provided;
        }
        else
        {
            // CKから登録レース数を取得
            var ckId = currentRaceId + kettoNum;
            // Uses the same race-id-plus-ketto-number key as the SE-CK mapping check.
            var ck = await _data.HorseAchievements
                .FirstOrDefaultAsync(c => c.Id == ckId, cancellationToken);

            // CKレコードが存在しない場合（致命的エラー）
            if (ck == null)
            {
                return IntegrityCheckResult.FatalError(
                    $"血統登録番号 {kettoNum} に対応するCKレコードが見つかりません。" +
                    $"（レースID: {currentRaceId}）");
            }

            registeredCount = ck.TorokuRaceCount;
        }

        return ValidatePastRaceIntegrityCore(kettoNum, requestedCount, foundCount, registeredCount);
    }

    /// <summary>
    /// The order of the checks matters. An excess is tested first, so found &gt; registered warns
    /// even when the request is met. With requested 5, found 6 and registered 4, the result is
    /// CountMismatch. With requested 3, found 3 and registered 10, it is success. With requested 5,
    /// found 3 and registered 3, it is success, as for a horse with few past starts. With requested
    /// 5, found 3 and registered 8, it is MissingPastRaces.
    /// </summary>
    private static IntegrityCheckResult ValidatePastRaceIntegrityCore(
        string kettoNum,
        int requestedCount,
        int foundCount,
        int registeredCount)
    {
        // 見つかった数が登録数を超えている場合は不整合として警告
        if (foundCount > registeredCount)
        {
            return IntegrityCheckResult.SuccessWithWarning(
                $"血統登録番号 {kettoNum} の過去走データに不整合があります。" +
                $"CK登録レース数: {registeredCount}, 見つかったSE数: {foundCount}",
                IntegrityWarningReason.CountMismatch
            );
        }

        // 見つかった数 >= 要求数の場合は、登録数が多くても不足ではない
        if (foundCount >= requestedCount)
        {
            return IntegrityCheckResult.Success();
        }

        // 見つかった数 == 登録数の場合は、初走時など（登録数=0で見つかった数=0を含む）
        if (foundCount == registeredCount)
        {
            // 見つかった数が0の場合も含めて、これは初走や登録前の通常状態なので警告なし
            return IntegrityCheckResult.Success();
        }

        // 見つかった数 < 要求数 かつ 見つかった数 < 登録数 の場合のみ不足警告
        return IntegrityCheckResult.SuccessWithWarning(
            $"血統登録番号 {kettoNum} の過去走データが不足しています。" +
            $"要求: {requestedCount}走, CK登録: {registeredCount}走, 見つかったSE: {foundCount}走",
            IntegrityWarningReason.MissingPastRaces
        );
    }
}
