namespace GalreMex.Services.Training.Splitting;

/// <summary>
/// 行の割り当て先（学習・検証・テスト）
/// </summary>
public enum DatasetSplit
{
    /// <summary>学習データ</summary>
    Train,

    /// <summary>検証データ</summary>
    Validation,

    /// <summary>テストデータ</summary>
    Test,
}
