namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 特徴量一覧の項目の種類
/// </summary>
public enum FeatureCategoryKind
{
    /// <summary>基本の特徴量（列定義カタログの列）</summary>
    Basic,

    /// <summary>派生特徴量（ユーザーが組み立てた特徴量）</summary>
    Derived,

    /// <summary>持ち込み特徴量（CSVから取り込んだ特徴量）</summary>
    BringYourOwn,
}
