/*
 * Turns a TargetType into a Japanese label for the target column and a longer Japanese
 * description. Both methods are stateless switches and share no data.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// 目的変数の説明プロバイダー
/// </summary>
public class TargetColumnDescriptions
{
    /// <summary>
    /// 目的変数タイプに応じた正規化ターゲット名を取得
    /// </summary>
    public string GetTargetColumnName(TargetType targetType, string? customColumnName = null)
    {
        // Custom uses the caller's name when it is non-empty, so Custom with "" or null gives
        // "カスタム". Any type without an arm gives "目的変数".
        return targetType switch
        {
            TargetType.Ranking => "確定着順",
            TargetType.Top3Binary => "3着以内",
            TargetType.WinnerBinary => "1着フラグ",
            TargetType.Time => "走破タイム",
            TargetType.WinningUmaban => "勝ち馬番",
            TargetType.UmabanWinProbability => "馬番別勝率",
            TargetType.FavoriteWin => "1番人気勝利",
            TargetType.TopFavoriteFinish => "上位人気決着",
            TargetType.HighDividend => "高配当フラグ",
            TargetType.Custom => !string.IsNullOrEmpty(customColumnName) ? customColumnName : "カスタム",
            _ => "目的変数"
        };
    }

    /// <summary>
    /// 目的変数タイプの詳細説明を取得
    /// </summary>
    public string GetTargetDescription(TargetType targetType)
    {
        // Custom has no arm here, so it falls to the default "予測対象の値" along with any other
        // unlisted type, and no custom name is consulted.
        return targetType switch
        {
            TargetType.Ranking => "レース確定後の着順（1～18）",
            TargetType.Top3Binary => "3着以内なら1、それ以外は0",
            TargetType.WinnerBinary => "1着なら1、それ以外は0",
            TargetType.Time => "ゴールまでのタイム（秒）",
            TargetType.WinningUmaban => "勝ち馬の馬番",
            TargetType.UmabanWinProbability => "各馬番の勝率",
            TargetType.FavoriteWin => "1番人気が勝てば1、それ以外は0",
            TargetType.TopFavoriteFinish => "1-3番人気で決着なら1",
            TargetType.HighDividend => "三連単10万円以上なら1",
            _ => "予測対象の値"
        };
    }
}
