// Nullable は無視する
#pragma warning disable CS0472, CS8629, CS8600, CS8601, CS8604

using Serilog;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// 目的変数計算の結果
/// </summary>
internal struct TargetComputeResult
{
    /// <summary>目的変数が計算できず除外した行数</summary>
    public int ExcludedCount { get; set; }

    /// <summary>正クラス率（二値分類以外は null）</summary>
    public double? PositiveClassRatio { get; set; }
}

/// <summary>
/// 目的変数計算ロジック
/// </summary>
internal class TargetValueComputer
{
    /// <summary>
    /// Rank lookup and feature removal share this key, so the column that feeds the target is the
    /// same one stripped from the features.
    /// </summary>
    private const string ActualRankColumnName = "ActualRank";

    /// <summary>
    /// 共通ロジック: 目的変数（正解）を各行に計算する
    /// </summary>
    public TargetComputeResult ComputeTargetValues(List<DatasetRow> rows, TargetType targetType)
    {
        // Each row's Target is overwritten in place. The list passed in is then filtered in place
        // too, so the caller's list shrinks.
        foreach (var row in rows)
        {
            row.Target = ComputeTargetValue(row, targetType);
        }

        var originalCount = rows.Count;
        // A null Target marks a row whose target couldn't be computed, such as a missing rank or a
        // non-positive time. Only those rows are removed.
        rows.RemoveAll(r => r.Target == null);
        var excludedCount = originalCount - rows.Count;

        if (excludedCount > 0)
        {
            Log.Information("[TargetValueComputer] 目的変数が計算できない行を除外 - 除外数: {Excluded}, 残り: {Remaining}",
                excludedCount, rows.Count);
        }

        double? positiveClassRatio = null;
        // The ratio is computed only for binary targets and only when rows remain. Otherwise it
        // stays null, which also avoids division by zero.
        if (rows.Count > 0 && IsBinaryClassificationTarget(targetType))
        {
            // Binary targets are the ints 1 or 0, so "> 0" counts positives. For example, 30
            // positives in 100 rows gives a ratio of 0.3.
            var positiveCount = rows.Count(r => DataTypeConverter.ConvertToDouble(r.Target) > 0.0);
            var negativeCount = rows.Count - positiveCount;
            positiveClassRatio = (double)positiveCount / rows.Count;
            Log.Information("[TargetValueComputer] 目的変数計算完了 - 正クラス: {Positive}, 負クラス: {Negative}, 正クラス率: {Rate:P1}",
                positiveCount, negativeCount, positiveClassRatio.Value);
        }
        else if (rows.Count > 0)
        {
            Log.Information("[TargetValueComputer] 目的変数計算完了 - 総行数: {Count}", rows.Count);
        }

        return new TargetComputeResult
        {
            ExcludedCount = excludedCount,
            PositiveClassRatio = positiveClassRatio
        };
    }

    /// <summary>
    /// 共通ロジック: 目的変数が binary 分類タスク（正クラス率を算出できるか）か判定する
    /// </summary>
    public static bool IsBinaryClassificationTarget(TargetType targetType)
    {
        // Only these two types produce 0/1 targets. Ranking, RankingScore and Time produce ordinal
        // or continuous values.
        return targetType switch
        {
            TargetType.Top3Binary => true,
            TargetType.WinnerBinary => true,
            _ => false
        };
    }

    /// <summary>
    /// 共通ロジック: 1行分の目的変数を計算する
    /// </summary>
    public object? ComputeTargetValue(DatasetRow row, TargetType targetType)
    {
        // Time目的変数の場合は着順ではなく走破タイムを使う
        if (targetType == TargetType.Time)
        {
            // Time is checked before the rank lookup, so a time target never needs a rank.
            var time = GetTime(row);
            if (!time.HasValue || time.Value <= 0)
            {
                return null; // タイム不明（取消・除外等）はサンプルを除外する
            }
            // The target is the time in seconds, as a double.
            return time.Value;
        }

        // 確定着順を取得
        var actualRank = GetActualRank(row);

        // Top3Binary/WinnerBinary/RankingはActualRank必須 → 取消・除外・中止はサンプルを除外する
        if ((targetType == TargetType.Top3Binary
            || targetType == TargetType.WinnerBinary
            || targetType == TargetType.Ranking
            || targetType == TargetType.RankingScore)
            && (!actualRank.HasValue || actualRank.Value <= 0))
        {
            // For these four types, a missing, unparseable, zero or negative rank drops the row
            // instead of producing a target.
            return null;
        }

        // Only target types other than Time and the four above reach this point, and for them both
        // this branch and the switch default give 0. For a rank r, the switch gives: Ranking keeps
        // r; Top3Binary gives 1 when r ≤ 3; WinnerBinary gives 1 only when r = 1; RankingScore
        // gives 18 − r, e.g. r = 1 → 17 and r = 5 → 13.
        if (!actualRank.HasValue)
        {
            // 確定着順がない場合は0とする
            return 0;
        }

        // TargetTypeに応じてTargetを設定
        return targetType switch
        {
            TargetType.Ranking => actualRank.Value,  // 着順（小さい方が良い）
            TargetType.Top3Binary => actualRank.Value <= 3 ? 1 : 0,
            TargetType.WinnerBinary => actualRank.Value == 1 ? 1 : 0,
            TargetType.RankingScore => 18 - actualRank.Value,  // ランキング学習用: スコア（大きい方が良い）
            _ => 0,  // 未知の値は0
        };
    }

    /// <summary>
    /// 共通ロジック: 目的変数に関連するカラムを特徴量から除外する
    /// </summary>
    public void RemoveTargetRelatedColumns(List<DatasetRow> rows, TargetType targetType)
    {
        // The ignore-case comparer only affects duplicates inside this set. Each Remove below
        // matches using the Features dictionary's own comparer.
        var columnsToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ActualRank は目的変数のソース値なので、どの TargetType でも特徴量から除外する
        columnsToRemove.Add(ActualRankColumnName);
        // Both rank names are removed for every target type, because the rank drives every
        // rank-based target.
        columnsToRemove.Add("確定着順");

        // TargetTypeに応じて目的変数関連のカラムを除外
        if (targetType == TargetType.Time)
        {
            // Time目的変数の場合、Timeと走破タイムを除外
            columnsToRemove.Add("Time");
            // For a time target, both time columns are removed so the target value isn't also fed
            // in as a feature.
            columnsToRemove.Add("走破タイム");
        }

        // The count only decides whether to log. The log lists all candidate names, not just the
        // ones actually found.
        var removedCount = 0;
        foreach (var row in rows)
        {
            foreach (var col in columnsToRemove)
            {
                // Remove returns false when the key is absent, so rows without these columns are
                // left unchanged.
                if (row.Features.Remove(col)) removedCount++;
            }
        }

        if (removedCount > 0)
        {
            Log.Information("[TargetValueComputer] 目的変数関連カラムを特徴量から除外 - 除外カラム: {Columns}",
                string.Join(", ", columnsToRemove));
        }
    }

    /// <summary>
    /// 共通ロジック: 確定着順（ActualRank）を取得する
    /// </summary>
    private int? GetActualRank(DatasetRow row)
    {
        // The search goes identifiers then features, English name then Japanese name. The first
        // non-null value wins even if it converts to null; for example, unparseable text here
        // stops the search, and the fallbacks are never tried.
        if (row.Identifiers.TryGetValue(ActualRankColumnName, out var rank) && rank != null)
        {
            return DataTypeConverter.ConvertToInt(rank);
        }
        if (row.Features.TryGetValue(ActualRankColumnName, out var rank2) && rank2 != null)
        {
            return DataTypeConverter.ConvertToInt(rank2);
        }
        // フォールバック: 確定着順カラム
        if (row.Identifiers.TryGetValue("確定着順", out var actualRank) && actualRank != null)
        {
            return DataTypeConverter.ConvertToInt(actualRank);
        }
        if (row.Features.TryGetValue("確定着順", out var actualRank2) && actualRank2 != null)
        {
            return DataTypeConverter.ConvertToInt(actualRank2);
        }
        return null;
    }

    /// <summary>
    /// 共通ロジック: 走破タイムを秒で取得する
    /// 優先順: Time → 走破タイム
    /// </summary>
    private double? GetTime(DatasetRow row)
    {
        // "Time" goes through ConvertToTimeSeconds, so an int 568 becomes 56.8 seconds.
        if (row.Identifiers.TryGetValue("Time", out var time) && time != null)
        {
            return DataTypeConverter.ConvertToTimeSeconds(time);
        }
        if (row.Features.TryGetValue("Time", out var time2) && time2 != null)
        {
            return DataTypeConverter.ConvertToTimeSeconds(time2);
        }
        // フォールバック: 走破タイムカラム
        if (row.Identifiers.TryGetValue("走破タイム", out var finishTime) && finishTime != null)
        {
            // The 走破タイム fallback uses the strict double conversion instead. An int 568 here stays
            // 568.0, and an unparseable string throws InvalidDataException.
            return DataTypeConverter.ConvertToDouble(finishTime);
        }
        if (row.Features.TryGetValue("走破タイム", out var finishTime2) && finishTime2 != null)
        {
            return DataTypeConverter.ConvertToDouble(finishTime2);
        }
        return null;
    }
}
