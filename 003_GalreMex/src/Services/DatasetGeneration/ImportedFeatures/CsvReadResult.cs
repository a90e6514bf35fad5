namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// CSV全行の読込・検証の結果。
/// </summary>
public class CsvReadResult
{
    /// <summary>検証を通った行（エラーがあれば空）</summary>
    public IReadOnlyList<ImportedFeatureRow> Rows { get; init; } = Array.Empty<ImportedFeatureRow>();

    /// <summary>検証エラー（空ならエラーなし）</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>エラーなく読み込めたか</summary>
    public bool Success => Errors.Count == 0;
}
