using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// カテゴリ値を扱う変換器で使用する欠損値補完戦略のバリデーター。
/// </summary>
/// <remarks>
/// LabelTransformer などカテゴリ値を扱う変換器ではゼロ/平均補完は意味を持たない。
/// (カテゴリ値に数値の「0」や「平均」という概念が存在しないため)
/// 変換器側でバリデートし、不正な値が渡された場合は ArgumentException を送出する。
/// </remarks>
internal static class MissingValueStrategyValidator
{
    /// <summary>
    /// カテゴリ値を扱う変換器に渡される欠損値補完戦略が妥当かを検証する。
    /// </summary>
    /// <param name="strategy">検証する戦略 (null は無指定扱いで許容)</param>
    /// <param name="transformerName">例外メッセージ用の変換器名</param>
    public static void ValidateForCategorical(MissingValueStrategy? strategy, string transformerName)
    {
        // null (未指定) およびゼロ補完/平均補完以外の戦略は常に許容
        // ZeroImputation / MeanImputation はカテゴリ値では無効
        if (strategy is not (MissingValueStrategy.Zero or MissingValueStrategy.Mean))
        {
            return;
        }

        throw new ArgumentException(
            $"{transformerName} にゼロ補完/平均補完は適用できません " +
            $"(カテゴリ値には数値の「0」や「平均」という概念がないため)。" +
            $"欠損値処理を明示する場合は「欠損フラグ列」または「自動」を選択してください。",
            nameof(strategy));
    }
}
