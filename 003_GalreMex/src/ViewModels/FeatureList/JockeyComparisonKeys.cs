using System.Globalization;
using JvLinkWrapper.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 「ひとつ前のレースと変わった」の騎手比較モードで内部的に使う、
/// データセットに出ない仮想キー。
/// </summary>
public static class JockeyComparisonKeys
{
    /// <summary>比較の現在値側の仮想キー。</summary>
    public const string CurrentKey = "__jockeyNameForComparison";

    /// <summary>比較の過去のレース側の仮想キー。</summary>
    public const string PastBaseKey = "__jockeyNameForComparison";

    /// <summary>
    /// この設定(両辺)が騎手比較モードの対象になるかどうか。
    /// 現在値が騎手コード、過去のレース側が騎手の列で、比較方法が「変わった」の場合に対象となる。
    /// </summary>
    public static bool AppliesTo(ChangeBlockConfig change) =>
        change.Comparison == ChangeComparisonKind.DiffersFromPrevious &&
        change.CurrentColumnKey == "KisyuCode" &&
        (change.PastBaseKey == "kisyuCode" ||
         change.PastBaseKey == "jockey");

    /// <summary>
    /// 騎手コードの値が、比較に使える実値かどうか。
    /// </summary>
    public static bool HasUsableCode(object? value) =>
        KisyuCodeFields.IsUsable(Convert.ToString(value, CultureInfo.InvariantCulture));
}
