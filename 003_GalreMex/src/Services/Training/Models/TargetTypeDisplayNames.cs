/*
 * Maps each TargetType to a Japanese label for display. The two Resolve overloads differ only in
 * what they return when the value is null or absent from the map.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// 予測対象タイプの表示名
/// </summary>
public static class TargetTypeDisplayNames
{
    private const string Unknown = "-";

    /// <summary>
    /// A TargetType missing from this table resolves to the fallback instead of throwing, because
    /// both lookups use TryGetValue.
    /// </summary>
    private static readonly Dictionary<TargetType, string> Map = new()
    {
        { TargetType.Ranking, "着順（回帰）" },
        { TargetType.Top3Binary, "3着以内（二値分類）" },
        { TargetType.WinnerBinary, "勝ち馬（二値分類）" },
        { TargetType.Time, "走破タイム（回帰）" },
        { TargetType.RankingScore, "順位スコア（ランキング）" },
        { TargetType.WinningUmaban, "勝ち馬番予測（多クラス分類）" },
        { TargetType.FavoriteWin, "1番人気勝利（二値分類）" },
        { TargetType.TopFavoriteFinish, "上位人気決着（二値分類）" },
        { TargetType.HighDividend, "高配当レース（二値分類）" },
        { TargetType.UmabanWinProbability, "馬番別勝率（回帰）" },
        { TargetType.Custom, "カスタム" }
    };

    /// <summary>
    /// 予測対象タイプの表示名を取得（未設定・未知の場合は "-"）
    /// </summary>
    public static string Resolve(TargetType? targetType)
    {
        if (!targetType.HasValue || !Map.TryGetValue(targetType.Value, out var name))
        {
            return Unknown;
        }

        return name;
    }

    /// <summary>
    /// 予測対象タイプの表示名を取得（未設定・未知の場合は fallback）
    /// </summary>
    public static string Resolve(TargetType? targetType, string fallback)
    {
        // For example, Resolve(null, "n/a") returns "n/a", whereas Resolve(null) returns "-".
        if (!targetType.HasValue || !Map.TryGetValue(targetType.Value, out var name))
        {
            return fallback;
        }

        return name;
    }
}
