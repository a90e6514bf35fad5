/*
 * Maps a TransformationType, or a TransformationConfig, to a new transformer instance, using 10
 * for hash bits and for bin count when no value is given. Create and the Create* helpers build
 * transformers without a missing-value strategy argument. CreateFromConfig parses the config's
 * strategy string first and passes the result to every transformer it builds.
 */
using GalreMex.Services.DatasetGeneration.Transformation.Transformers;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation;

/// <summary>
/// TransformationType から対応する Transformer を生成するファクトリ
/// </summary>
public class TransformerFactory
{
    /// <summary>
    /// TransformationType に対応する Transformer を生成する
    /// </summary>
    /// <param name="type">変換種別</param>
    /// <returns>生成された Transformer</returns>
    public ITransformer Create(TransformationType type)
    {
        // Each call returns a fresh instance, so fitted state is not shared between columns.
        // OneHotHash gets 10 bits and Binning gets 10 bins, while OneHot and Label use their
        // parameterless constructors. An enum value outside the listed cases, such as a cast
        // integer, throws ArgumentException.
        return type switch
        {
            TransformationType.None => new IdentityTransformer(),
            TransformationType.Standardization => new StandardizationTransformer(),
            TransformationType.Normalization => new NormalizationTransformer(),
            TransformationType.Log => new LogTransformer(),
            TransformationType.OneHot => new OneHotTransformer(),
            TransformationType.Label => new LabelTransformer(),
            TransformationType.OneHotHash => new OneHotHashTransformer(10),
            TransformationType.Target => new TargetTransformer(),
            TransformationType.Binning => new BinningTransformer(10),
            _ => throw new ArgumentException($"Unknown transformation type: {type}", nameof(type))
        };
    }

    /// <summary>
    /// TransformationType.OneHot に対応する Transformer を生成する
    /// </summary>
    /// <param name="minCategoryFrequency">最小カテゴリ出現回数</param>
    /// <param name="maxCategories">最大カテゴリ数</param>
    /// <param name="coverageRatio">カテゴリカバレッジ率</param>
    /// <returns>生成された Transformer</returns>
    public ITransformer CreateOneHot(int? minCategoryFrequency = null, int? maxCategories = null, double? coverageRatio = null)
    {
        // Null arguments are passed straight to the constructor, which decides how to handle them.
        return new OneHotTransformer(minCategoryFrequency, maxCategories, coverageRatio);
    }

    /// <summary>
    /// TransformationType.Label に対応する Transformer を生成する
    /// </summary>
    /// <param name="minCategoryFrequency">最小カテゴリ出現回数</param>
    /// <param name="maxCategories">最大カテゴリ数</param>
    /// <param name="coverageRatio">カテゴリカバレッジ率</param>
    /// <returns>生成された Transformer</returns>
    public ITransformer CreateLabel(int? minCategoryFrequency = null, int? maxCategories = null, double? coverageRatio = null)
    {
        return new LabelTransformer(minCategoryFrequency, maxCategories, coverageRatio);
    }

    /// <summary>
    /// TransformationType.Binning に対応する Transformer を生成する
    /// </summary>
    /// <param name="binCount">ビン数</param>
    /// <returns>生成された Transformer</returns>
    public ITransformer CreateBinning(int? binCount = null)
    {
        // CreateBinning(null) and CreateBinning() both give 10 bins. An explicit value, even 0, is
        // passed through unchanged.
        return new BinningTransformer(binCount ?? 10);
    }

    /// <summary>
    /// TransformationConfig から Transformer を生成する
    /// </summary>
    /// <param name="config">変換設定</param>
    /// <returns>生成された Transformer</returns>
    public ITransformer CreateFromConfig(TransformationConfig config)
    {
        // The strategy is parsed before the switch, so parsing happens even when an unknown Type
        // then throws.
        var strategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(config.MissingValueStrategy);
        // Null config values fall back the same way as in Create, with NumberOfBits ?? 10 and
        // BinCount ?? 10. The aggregation settings are passed on as nullable values.
        return config.Type switch
        {
            TransformationType.OneHot =>
                new OneHotTransformer(config.MinCategoryFrequency, config.MaxCategories, config.CoverageRatio, strategy),
            TransformationType.Label =>
                new LabelTransformer(config.MinCategoryFrequency, config.MaxCategories, config.CoverageRatio, strategy),
            TransformationType.OneHotHash =>
                new OneHotHashTransformer(config.NumberOfBits ?? 10, strategy),
            TransformationType.Binning =>
                new BinningTransformer(config.BinCount ?? 10, strategy),
            TransformationType.None =>
                new IdentityTransformer(strategy),
            TransformationType.Standardization =>
                new StandardizationTransformer(strategy),
            TransformationType.Normalization =>
                new NormalizationTransformer(strategy),
            TransformationType.Log =>
                new LogTransformer(strategy),
            TransformationType.Target =>
                new TargetTransformer(strategy),
            _ => throw new ArgumentException($"Unknown transformation type: {config.Type}", nameof(config))
        };
    }
}
