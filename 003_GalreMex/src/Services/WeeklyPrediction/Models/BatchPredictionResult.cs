/*
 * Holds the outcome of a batch of race predictions. The success and failure counts are recomputed
 * from Results on each read, and IsSuccess is set on its own, apart from them. GetFailureSummary
 * groups the failed results into one text with a count for each cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// バッチ予測結果
/// </summary>
public class BatchPredictionResult
{
    /// <summary>
    /// 全て成功したかどうか
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// 成功件数
    /// </summary>
    public int SuccessCount => Results?.FindAll(r => r.IsSuccess).Count ?? 0;

    /// <summary>
    /// 失敗件数
    /// </summary>
    public int FailedCount => Results?.FindAll(r => !r.IsSuccess).Count ?? 0;

    /// <summary>
    /// 予測日時
    /// </summary>
    public DateTime PredictedAt { get; set; }

    /// <summary>
    /// エラーメッセージ
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 予測結果リスト
    /// </summary>
    public List<PredictionResult> Results { get; set; } = [];

    /// <summary>
    /// 使用したモデル名
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 失敗レースごとのエラー内容を件数つきで返します（例: <c>原因A (8件) / 原因B (4件)</c>）。
    /// 集約する際は <see cref="PredictionResult.FailureSummary"/> を優先して件数を集計します。該当無しなら空文字。
    /// </summary>
    /// <param name="maxReasons">
    /// 表示する内訳の最大件数。<c>0</c> 以下なら件数の上限を設けず、
    /// 該当した失敗原因を<em>すべて</em>返します。
    /// </param>
    public string GetFailureSummary(int maxReasons = 2)
    {
        // A null Results list gives an empty summary, the same as having no failures.
        if (Results is null)
        {
            return string.Empty;
        }

        // Causes are sorted by count, highest first; ties are sorted by ordinal reason text, so
        // the order stays the same between calls.
        var grouped = Results
            .Where(r => !r.IsSuccess)
            .GroupBy(ResolveFailureKey)
            .Select(g => new { Reason = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Reason, StringComparer.Ordinal)
            .ToList();

        if (grouped.Count == 0)
        {
            return string.Empty;
        }

        // With counts A 8, B 4 and C 1 and maxReasons 2, the result is "A (8件) / B (4件) ほか1種類".
        // With maxReasons 0 or less, all three are shown with no suffix.
        var shown = maxReasons > 0 ? grouped.Take(maxReasons).ToList() : grouped;
        var body = string.Join(" / ", shown.Select(g => $"{g.Reason} ({g.Count}件)"));
        var remainingKinds = grouped.Count - shown.Count;
        return remainingKinds <= 0 ? body : $"{body} ほか{remainingKinds}種類";
    }

    /// <summary>
    /// The group key uses FailureSummary first, then ErrorMessage, then a fixed text. Trimming
    /// merges causes that differ only in surrounding whitespace.
    /// </summary>
    private static string ResolveFailureKey(PredictionResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.FailureSummary))
        {
            return result.FailureSummary.Trim();
        }
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            return result.ErrorMessage.Trim();
        }
        return "原因不明のエラー";
    }
}
