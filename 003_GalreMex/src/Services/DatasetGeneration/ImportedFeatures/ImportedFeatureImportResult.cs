namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量の投入ダイアログの結果。
/// </summary>
public class ImportedFeatureImportResult
{
    /// <summary>投入後の定義（ストアから取り直せなければ投入前の定義）</summary>
    public ImportedFeatureDefinition Definition { get; init; } = new();

    /// <summary>値を取り込んだか</summary>
    public bool Imported { get; init; }
}
