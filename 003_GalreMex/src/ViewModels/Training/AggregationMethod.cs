namespace GalreMex.ViewModels.Training;

/// <summary>
/// カテゴリの集約方法
/// </summary>
public enum AggregationMethod
{
    /// <summary>集約しない</summary>
    None = 0,

    /// <summary>最小出現頻度で集約する</summary>
    MinFrequency = 1,

    /// <summary>最大カテゴリ数で集約する</summary>
    MaxCategories = 2,

    /// <summary>カバー率で集約する</summary>
    CoverageRatio = 3,
}
