namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidata の書き出し結果。
/// </summary>
public sealed class OaiDataWriteResult
{
    /// <summary>書き出したファイルのパス</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>書き出した行数</summary>
    public int RecordCount { get; init; }

    /// <summary>ファイルサイズ（バイト）</summary>
    public long FileSize { get; init; }

    /// <summary>全行が欠損のため出力から除外した分析データ列</summary>
    public List<string> ExcludedColumns { get; init; } = new();
}
