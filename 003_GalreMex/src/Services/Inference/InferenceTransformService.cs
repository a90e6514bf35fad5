/*
 * Converts raw per-horse feature dictionaries into float vectors laid out in the column order the
 * model was trained with. Each call rebuilds a TransformationContext from the TransformationStats:
 * the factory creates one transformer per column entry, that transformer gets its column's stats,
 * and it is registered under the column name. Every row then goes through TransformRow and is
 * placed by an ordered list of output column names. The batch path builds the context once and
 * reuses it for all rows, and a column missing from a transformed row stops the conversion with an
 * exception.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.Transformation;

namespace GalreMex.Services.Inference;

/// <summary>
/// 推論用の変換サービス実装
/// </summary>
public class InferenceTransformService : IInferenceTransformService
{
    private readonly TransformerFactory _transformerFactory;

    public InferenceTransformService()
    {
        _transformerFactory = new TransformerFactory();
    }

    /// <inheritdoc />
    public float[] TransformToVector(Dictionary<string, object> rawFeatures, TransformationStats stats)
    {
        var context = BuildTransformationContext(stats);
        var transformed = context.TransformRow(rawFeatures);
        return BuildFeatureVector(transformed, context, stats);
    }

    /// <inheritdoc />
    public float[][] TransformBatch(IReadOnlyList<Dictionary<string, object>> rawFeaturesList, TransformationStats stats)
    {
        var context = BuildTransformationContext(stats);
        // The result keeps the input's indexing, so the vector at index i belongs to the i-th
        // input row; an empty list yields an empty array.
        var result = new float[rawFeaturesList.Count][];

        for (int i = 0; i < rawFeaturesList.Count; i++)
        {
            var transformed = context.TransformRow(rawFeaturesList[i]);
            result[i] = BuildFeatureVector(transformed, context, stats);
        }

        return result;
    }

    private TransformationContext BuildTransformationContext(TransformationStats stats)
    {
        var context = new TransformationContext();

        foreach (var (columnName, columnStats) in stats.ColumnStats)
        {
            // The TransformationType stored for each column chooses which transformer the factory
            // creates, so the kind of transform follows the stats rather than the raw data.
            var transformer = _transformerFactory.Create(columnStats.TransformationType);
            transformer.SetStats(columnStats);
            context.RegisterTransformer(columnName, transformer);
        }

        context.SetAllStats(stats.ColumnStats);

        return context;
    }

    /// <summary>
    /// 変換済みの行データを、学習時と同順の特徴量ベクトルへ組み立てる。
    /// 学習時の列順 (FeatureColumnOrder) があればそれに従う。なければ
    /// context の出力列順へフォールバック。
    /// </summary>
    private float[] BuildFeatureVector(
        Dictionary<string, double> transformed,
        TransformationContext context,
        TransformationStats stats)
    {
        var vector = new List<float>();
        var orderedOutputColumns = GetOrderedOutputColumnNames(stats, context);

        foreach (var columnName in orderedOutputColumns)
        {
            // Skipping a missing column would shorten the vector and move every later feature into
            // the wrong position, so a missing column is treated as an error instead.
            if (transformed.TryGetValue(columnName, out var value))
            {
                vector.Add((float)value);
                continue;
            }

            throw new InvalidOperationException(
                $"推論特徴量ベクトルの構築に失敗しました。モデルが期待する出力カラム '{columnName}' が変換結果に存在しません。" +
                "学習時と推論時の特徴量が不一致です (train/serve skew)。モデルと現在の推論パイプラインの整合性を確認するか、モデルを再学習してください。");
        }

        return vector.ToArray();
    }

    private List<string> GetOrderedOutputColumnNames(TransformationStats stats, TransformationContext context)
    {
        // Without a stored order, the context's own output column order is used as it is.
        if (stats.FeatureColumnOrder is null || stats.FeatureColumnOrder.Count == 0)
        {
            Serilog.Log.Debug("[InferenceTransformService] FeatureColumnOrderがないため、contextの順序を使用");
            return context.GetAllOutputColumnNames();
        }

        var orderedColumns = new List<string>();
        var seenColumns = new HashSet<string>(StringComparer.Ordinal);

        // Example: an order of [A, B], where A's stats list outputs [A_1, A_2] and B has no stats,
        // gives [A_1, A_2, B]; the seen set keeps a repeated name only at its first position.
        foreach (var logicalColumn in stats.FeatureColumnOrder)
        {
            if (stats.ColumnStats.TryGetValue(logicalColumn, out var columnStats) &&
                columnStats.OutputColumnNames is { Count: > 0 })
            {
                foreach (var outputColumnName in columnStats.OutputColumnNames)
                {
                    if (seenColumns.Add(outputColumnName))
                    {
                        orderedColumns.Add(outputColumnName);
                    }
                }
                continue;
            }

            if (seenColumns.Add(logicalColumn))
            {
                orderedColumns.Add(logicalColumn);
            }
        }

        return orderedColumns;
    }
}
