/*
 * Writes files for imported features. It writes either a template for a join kind over an int date
 * range, or the stored values of one definition.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

public interface IImportedFeatureTemplateExporter
{
    Task<int> ExportAsync(
        ImportedFeatureJoinKind joinKind,
        int fromDate,
        int toDate,
        string outputPath,
        CancellationToken cancellationToken = default
    );

    Task<int> ExportValuesAsync(
        ImportedFeatureDefinition definition,
        string outputPath,
        CancellationToken cancellationToken = default
    );
}
