namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// CSVの先頭数行のプレビュー。
/// </summary>
public class CsvPreviewResult
{
    /// <summary>ヘッダー行の列名（ファイルの並び順）</summary>
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();

    /// <summary>データ行（列名 → 値）。プレビュー件数までしか読まない</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; } =
        Array.Empty<IReadOnlyDictionary<string, string>>();

    /// <summary>読込エラー（空ならエラーなし）</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
