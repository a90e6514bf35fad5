namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// カラムの提供カテゴリ（列定義JSONの <c>Category</c> に名前で書かれる）
/// </summary>
public enum ColumnCategory
{
    /// <summary>基本情報</summary>
    BasicInfo,

    /// <summary>レース条件</summary>
    RaceCondition,

    /// <summary>過去成績</summary>
    PastPerformance,

    /// <summary>時系列オッズ</summary>
    TimeSeriesOdds,
}
