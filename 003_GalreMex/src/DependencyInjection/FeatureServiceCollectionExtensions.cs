/*
 * Registers the fixed catalogue of model features as singleton IFeatureDefinition instances,
 * grouped by FeatureCategory into horse, jockey, trainer, race, past performance, odds and
 * pedigree, then registers FeatureRegistry as the IFeatureRegistry singleton. Each definition is
 * built once here and carries only a name, a description, a category and a FeatureType. Because
 * the same service type is registered repeatedly, a consumer resolving
 * IEnumerable<IFeatureDefinition> receives all 25 definitions in the order written here. Resolving
 * a single IFeatureDefinition yields only the last one.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Features;

namespace GalreMex.DependencyInjection;

/// <summary>
/// 特徴量システムのDI登録
/// </summary>
public static class FeatureServiceCollectionExtensions
{
    /// <summary>
    /// 特徴量システムを登録
    /// </summary>
    public static IServiceCollection AddFeatures(this IServiceCollection services)
    {
        // HorseCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "馬齢",
            description: "出走時の馬の年齢",
            category: FeatureCategory.Horse,
            type: FeatureType.Numeric));

        // Sex has three values by its description, so it is typed Categorical rather than Numeric.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "性別",
            description: "馬の性別（牡/牝/騙）",
            category: FeatureCategory.Horse,
            type: FeatureType.Categorical));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "馬体重",
            description: "当日の馬体重（kg）",
            category: FeatureCategory.Horse,
            type: FeatureType.Numeric));

        // Weight change from the previous race is its own Numeric feature; nothing here derives it
        // from the body weight entry above.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "馬体重増減",
            description: "前走からの馬体重増減（kg）",
            category: FeatureCategory.Horse,
            type: FeatureType.Numeric));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "斤量",
            description: "負担重量（kg）",
            category: FeatureCategory.Horse,
            type: FeatureType.Numeric));

        // JockeyCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "騎手勝率",
            description: "騎手の直近1年の勝率",
            category: FeatureCategory.Jockey,
            type: FeatureType.Numeric));

        // Jockey rates share the one-year window by their descriptions: the win rate above, the
        // top-two rate here and the top-three rate next, all Numeric.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "騎手連対率",
            description: "騎手の直近1年の連対率",
            category: FeatureCategory.Jockey,
            type: FeatureType.Numeric));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "騎手複勝率",
            description: "騎手の直近1年の複勝率",
            category: FeatureCategory.Jockey,
            type: FeatureType.Numeric));

        // TrainerCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "調教師勝率",
            description: "調教師の直近1年の勝率",
            category: FeatureCategory.Trainer,
            type: FeatureType.Numeric));

        // RaceCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "距離",
            description: "レースの距離（m）",
            category: FeatureCategory.Race,
            type: FeatureType.Numeric));

        // Track condition is typed Categorical even though its four levels, from good to heavy,
        // have a natural order; it carries no Ordinal type here.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "馬場状態",
            description: "馬場状態（良/稍重/重/不良）",
            category: FeatureCategory.Race,
            type: FeatureType.Categorical));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "競馬場",
            description: "開催競馬場",
            category: FeatureCategory.Race,
            type: FeatureType.Categorical));

        // Surface splits into turf, dirt and steeplechase as unordered categories, like the venue
        // above.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "芝ダート",
            description: "芝/ダート/障害の区分",
            category: FeatureCategory.Race,
            type: FeatureType.Categorical));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "頭数",
            description: "出走頭数",
            category: FeatureCategory.Race,
            type: FeatureType.Numeric));

        // Bracket number and the horse number that follows are typed Ordinal, which keeps their
        // order, whereas venue and surface above are Categorical.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "枠番",
            description: "枠番号",
            category: FeatureCategory.Race,
            type: FeatureType.Ordinal));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "馬番",
            description: "馬番号",
            category: FeatureCategory.Race,
            type: FeatureType.Ordinal));

        // PastPerformanceCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "前走着順",
            description: "前走の着順",
            category: FeatureCategory.PastPerformance,
            type: FeatureType.Ordinal));

        // Time gap to the previous race's winner is Numeric, while the previous finishing position
        // above is Ordinal.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "前走タイム差",
            description: "前走の勝ち馬とのタイム差",
            category: FeatureCategory.PastPerformance,
            type: FeatureType.Numeric));

        // An average of positions can be fractional, which fits the Numeric type: finishes 1, 2,
        // 3, 5 and 8 average to 19 / 5 = 3.8.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "直近5走平均着順",
            description: "直近5走の平均着順",
            category: FeatureCategory.PastPerformance,
            type: FeatureType.Numeric));

        // Same-distance and same-course records below are both expressed as win rates by their
        // descriptions.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "同距離成績",
            description: "同距離での過去成績（勝率）",
            category: FeatureCategory.PastPerformance,
            type: FeatureType.Numeric));

        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "同コース成績",
            description: "同コースでの過去成績（勝率）",
            category: FeatureCategory.PastPerformance,
            type: FeatureType.Numeric));

        // OddsCategory
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "単勝オッズ",
            description: "単勝オッズ",
            category: FeatureCategory.Odds,
            type: FeatureType.Numeric));

        // Popularity rank is Ordinal and pairs with the Numeric win odds above.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "人気順",
            description: "単勝人気順位",
            category: FeatureCategory.Odds,
            type: FeatureType.Ordinal));

        // Pedigreeカテゴリ
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "父系統",
            description: "父馬の系統",
            category: FeatureCategory.Pedigree,
            type: FeatureType.Categorical));

        // Sire line and broodmare-sire line are the only Pedigree features, and both are
        // Categorical.
        services.AddSingleton<IFeatureDefinition>(new BasicFeatureDefinition(
            name: "母父系統",
            description: "母父馬の系統",
            category: FeatureCategory.Pedigree,
            type: FeatureType.Categorical));

        // FeatureRegistryの登録
        services.AddSingleton<IFeatureRegistry, FeatureRegistry>();

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
