namespace GalreMex.ViewModels.TransformedData;

/// <summary>
/// データ分割タイプを表す列挙型
/// </summary>
public enum DataSplitType
{
    /// <summary>
    /// 訓練データ（Train split）
    /// </summary>
    Train,

    /// <summary>
    /// 検証データ（Validation split）
    /// </summary>
    Validation,

    /// <summary>
    /// テストデータ（Test split）
    /// </summary>
    Test,

    /// <summary>
    /// 全データ（分割前）
    /// </summary>
    All
}
