/*
 * Carries an imported feature definition together with an import mode as a read-only pair, set
 * once in the constructor.
 */
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.ViewModels.FeatureList;

public sealed class ImportedFeatureImportDialogLaunchRequest
{
    public ImportedFeatureImportDialogLaunchRequest(
        ImportedFeatureDefinition definition,
        ImportedFeatureImportMode mode)
    {
        // A null definition throws here, so Definition is never null; Mode is stored unchecked.
        Definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
        Mode = mode;
    }

    public ImportedFeatureDefinition Definition { get; }
    public ImportedFeatureImportMode Mode { get; }
}
