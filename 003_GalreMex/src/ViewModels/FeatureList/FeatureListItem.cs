/*
 * Holds one display row of the feature list. The init-only data is set when the row is created,
 * and every badge, tooltip and formatted number is computed from it on each read. Nothing is
 * cached and no change notification is raised, so the row has to be rebuilt to change what it
 * shows.
 */
using System;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 特徴量エディタの一覧に並ぶひとつの項目。
/// 区分・バッジ・有効度・寄与度などの表示用の値を保持する。
/// </summary>
public class FeatureListItem
{
    /// <summary>一覧上の区分。</summary>
    public FeatureCategoryKind CategoryKind { get; init; }

    /// <summary>表示名。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 当該項目の分類を示すバッジ。バッジなしの項目は空。
    /// </summary>
    public string CategoryBadge { get; init; } = string.Empty;

    /// <summary>読み取り専用（削除・編集ボタンを無効表示）かどうか。</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>
    /// レース後に確定する情報に由来する項目かどうか。一覧で「レース後確定」バッジとして表示する。
    /// </summary>
    public bool IsPostRace { get; init; }

    /// <summary>「レース後確定」バッジの文言（<see cref="IsPostRace"/> が true のとき）。該当しなければ空。</summary>
    public string PostRaceBadge => IsPostRace ? "レース後確定" : string.Empty;

    /// <summary>
    /// 馬体重を使う項目かどうか。学習に使うと馬体重を使うモデルになる旨の注意書きを表示する。
    /// </summary>
    public bool UsesHorseWeight { get; init; }

    /// <summary>
    /// 注意書きバッジの文言。<br/>
    /// レース後確定と馬体重の両方ある項目は「レース後確定 / 馬体重」のように併記する。
    /// </summary>
    public string NoticeBadge => (IsPostRace, UsesHorseWeight) switch
    {
        (true, true) => $"{PostRaceBadge} / 馬体重",
        (true, false) => PostRaceBadge,
        (false, true) => "馬体重",
        _ => string.Empty,
    };

    /// <summary>注意書きバッジのツールチップ文言（<see cref="UsesHorseWeight"/> が true のとき）。それ以外は null。</summary>
    public string? NoticeToolTip => UsesHorseWeight
        ? "この項目を使って学習すると、馬体重を使うモデルになります。馬体重が発表される前のレースは予測できません"
        : null;

    /// <summary>派生特徴量定義。派生特徴量以外の行は null。</summary>
    public DerivedFeatureSpec? Spec { get; init; }

    /// <summary>
    /// 持込特徴量（特徴量ライブラリ）定義。持込行では設定され、それ以外は null。
    /// </summary>
    public ImportedFeatureDefinition? Definition { get; init; }

    /// <summary>持込行の場合、取り込んだ生データの件数。</summary>
    public int RowCount { get; init; }

    /// <summary>
    /// 持込行で、取り込んだ生データが 0 件（未取込）かどうか。
    /// </summary>
    public bool IsUnimported => CategoryKind == FeatureCategoryKind.BringYourOwn && RowCount == 0;

    /// <summary>有効度（0-100）。未実施は null。</summary>
    public double? EffectivenessPercent { get; init; }

    /// <summary>有効度が取得済みかどうか。</summary>
    public bool HasEffectiveness => EffectivenessPercent.HasValue;

    /// <summary>有効度の表示文字列（未実施は "—"、実施済みは "85.0%"）。</summary>
    public string EffectivenessDisplay => EffectivenessPercent.HasValue
        ? $"{EffectivenessPercent.Value:F1}%"
        : "—";

    /// <summary>有効度の棒グラフ幅（100% で 120px）。未実施は 0。</summary>
    public double EffectivenessBarWidth
    {
        get
        {
            // An effectiveness that was never measured gives no bar at all.
            if (EffectivenessPercent is null) return 0;
            // The width scales to 120 at 100 percent, so 85 gives 102. Math.Max turns any negative
            // value into 0, but values above 100 are not capped, so 150 gives 180.
            return Math.Max(0, EffectivenessPercent.Value / 100.0 * 120.0);
        }
    }

    /// <summary>
    /// 寄与度が負で、悪影響の可能性がある項目かどうか。
    /// </summary>
    public bool IsHarmful { get; init; }

    /// <summary>寄与度が負のとき「悪影響?」バッジを表示する（それ以外は空）。</summary>
    public string HarmfulBadge => IsHarmful ? "悪影響?" : string.Empty;

    /// <summary>
    /// 寄与度（回収率基準。正＝プラスに貢献／負＝マイナス）。未取得は null。
    /// </summary>
    public double? ReturnContribution { get; init; }

    /// <summary>寄与度が取得済みかどうか。</summary>
    public bool HasReturnContribution => ReturnContribution.HasValue;

    /// <summary>
    /// 寄与度の表示文字列。表示の都合でのみ <c>×100</c> して pt 表記にする（<c>0.014 → "+1.4pt"</c>）。
    /// 四捨五入後に 0 になる微小値は符号を付けず "0.0pt"、未取得は "—"。
    /// </summary>
    public string ReturnContributionDisplay
    {
        get
        {
            // The pattern both rejects null and unwraps the value in one step.
            if (ReturnContribution is not { } value) return "—";
            // The value is scaled and rounded to one decimal place. For example, 0.014 becomes 1.4
            // and -0.023 becomes -2.3.
            var pt = Math.Round(value * 100, 1);
            // A tiny negative value such as -0.0004 rounds to negative zero, which still equals
            // 0d. It returns "0.0pt" here instead of showing "-0.0pt".
            if (pt == 0d) return "0.0pt";
            // Only positive values get an explicit plus sign; negative values already carry the
            // minus from formatting, as in "+1.4pt" and "-2.3pt".
            return $"{(pt > 0 ? "+" : "")}{pt:F1}pt";
        }
    }

    /// <summary>「変数の尺度」欄の表示文字列。</summary>
    public string ScaleDisplay { get; init; } = string.Empty;

    /// <summary>「式/型の説明」欄の文言。</summary>
    public string TypeDescription { get; init; } = string.Empty;

    /// <summary>特徴量の説明（説明欄）。</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>特徴量のキー名。</summary>
    public string FeatureKey { get; init; } = string.Empty;
}
