/*
 * Counts races excluded for integrity reasons, one counter per reason, from a flags value. AddRace
 * always increments the total and adds one to each known reason that is set. A race with neither
 * known flag is counted as unknown.
 */
using GalreMex.Services.DatasetGeneration.DataExtraction;

namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// 整合性警告で学習対象から除外したレースの、理由別の件数。
/// </summary>
/// <remarks>
/// 1レースに複数の理由がある場合は、それぞれの理由で数える（理由別件数の合計は
/// <see cref="TotalRaceCount"/> を上回ることがある）。.oaidata のメタデータに JSON で保存される。
/// </remarks>
public class IntegrityWarningSummary
{
    /// <summary>除外したレースの総数</summary>
    public int TotalRaceCount { get; set; }

    /// <summary>過去走データ不足で除外したレース数</summary>
    public int MissingPastRaceCount { get; set; }

    /// <summary>登録出走回数との不一致で除外したレース数</summary>
    public int CountMismatchRaceCount { get; set; }

    /// <summary>理由未分類で除外したレース数</summary>
    public int UnknownReasonRaceCount { get; set; }

    /// <summary>
    /// 除外したレースを1件追加する。<paramref name="reason"/> の各ビットの理由別件数を1ずつ増やす。
    /// 既知の理由を含まない場合は理由未分類として数える
    /// </summary>
    public void AddRace(IntegrityWarningReason reason)
    {
        TotalRaceCount++;

        // For example, MissingPastRaces|CountMismatch raises the total by 1 and both reason counts
        // by 1. That is why the reason counts can add up to more than the total.
        var known = false;
        if (reason.HasFlag(IntegrityWarningReason.MissingPastRaces))
        {
            MissingPastRaceCount++;
            known = true;
        }
        if (reason.HasFlag(IntegrityWarningReason.CountMismatch))
        {
            CountMismatchRaceCount++;
            known = true;
        }
        // The unknown count goes up when the Unknown flag is set, or when neither MissingPastRaces
        // nor CountMismatch was found.
        if (reason.HasFlag(IntegrityWarningReason.Unknown) || !known)
        {
            UnknownReasonRaceCount++;
        }
    }
}
