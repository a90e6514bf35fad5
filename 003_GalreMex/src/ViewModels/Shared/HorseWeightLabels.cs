namespace GalreMex.ViewModels.Shared;

/// <summary>
/// 馬体重を特徴量に使うモデル向けの共通ラベル（UI）
/// </summary>
public static class HorseWeightLabels
{
    /// <summary>モデル一覧などで使う短い表示名</summary>
    public const string Badge = "馬体重";

    /// <summary>モデルに馬体重を使う旨を説明するツールチップ</summary>
    public const string ModelBadgeToolTip =
        "馬体重を特徴量に使うモデルです（体重増減・初出走を使うモデルも含みます）。馬体重が発表される前のレースは予測できません";

    /// <summary>特徴量列に馬体重を含むことを説明するツールチップ</summary>
    public const string ColumnBadgeToolTip =
        "この項目を使って学習すると、馬体重を使うモデルになります。馬体重が発表される前のレースは予測できません";
}
