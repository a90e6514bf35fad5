/*
 * Suggests a transformation for a column from its data type text and two fixed, case-insensitive
 * name sets. The categorical check runs before the numeric one, so a listed name overrides a
 * numeric type. The high-cardinality set is consulted only inside that categorical branch.
 */
using System;
using System.Collections.Generic;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// 推奨変換方法の計算ヘルパー
/// </summary>
public class TransformationRecommender
{
    /// <summary>
    /// 既知のカテゴリ型カラム
    /// </summary>
    private static readonly HashSet<string> KnownCategoricalColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "KisyuCode", "ChokyosiCode", "BanusiCode", "KettoNum",
        "SexCd", "KeiroCd", "TozaiCd", "JyoCd", "TrackCd", "GradeCd",
        "TenkoCd", "SibaBabaCd", "DirtBabaCd", "YoubiCd", "Blinker", "MinaraiCd"
    };

    /// <summary>
    /// 高カーディナリティのカテゴリ型カラム
    /// </summary>
    private static readonly HashSet<string> HighCardinalityColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "KisyuCode", "ChokyosiCode", "BanusiCode", "KettoNum"
    };

    /// <summary>
    /// カラムと型から推奨変換を取得
    /// </summary>
    /// <param name="columnName">カラム名</param>
    /// <param name="dataType">データ型（"categorical" or "numeric"）</param>
    /// <returns>推奨変換方法</returns>
    public TransformationType GetRecommendedTransformation(string columnName, string? dataType)
    {
        // A null or empty type gives None even for a listed name, e.g. ("KisyuCode", null).
        if (string.IsNullOrEmpty(dataType))
        {
            return TransformationType.None;
        }

        // カテゴリ型の場合
        if (dataType == "categorical" || IsKnownCategoricalColumn(columnName))
        {
            // 高カーディナリティカテゴリはTarget Encoding推奨
            if (IsHighCardinalityColumn(columnName))
            {
                // E.g. ("kisyucode", "numeric") is listed as categorical when case is ignored, and
                // it is also high cardinality, so the result is Target.
                return TransformationType.Target;
            }
            // 低カーディナリティカテゴリはOne-hot推奨
            return TransformationType.OneHot;
        }

        // 数値型の場合は標準化推奨
        if (dataType == "numeric")
        {
            // The type text is compared exactly, so "Numeric" skips this branch and ends as None.
            return TransformationType.Standardization;
        }

        return TransformationType.None;
    }

    /// <summary>
    /// 既知のカテゴリ型カラムかどうかを判定
    /// </summary>
    public bool IsKnownCategoricalColumn(string columnName)
    {
        if (string.IsNullOrEmpty(columnName))
        {
            return false;
        }

        // The lookup ignores case, so "sexcd" matches.
        return KnownCategoricalColumns.Contains(columnName);
    }

    /// <summary>
    /// 高カーディナリティカラムかどうかを判定（Target Encoding推奨）
    /// </summary>
    public bool IsHighCardinalityColumn(string columnName)
    {
        if (string.IsNullOrEmpty(columnName))
        {
            return false;
        }

        // Every name in this set is also in the known-categorical set.
        return HighCardinalityColumns.Contains(columnName);
    }
}
