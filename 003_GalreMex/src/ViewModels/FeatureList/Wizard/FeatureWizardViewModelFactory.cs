using System;

using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference;

namespace GalreMex.ViewModels.FeatureList.Wizard;

public class FeatureWizardViewModelFactory : IFeatureWizardViewModelFactory {
    private readonly FeatureSpecValidator _validator;
    private readonly IInferenceFeatureExtractor _featureExtractor;
    private readonly Services.IRaceDataService _raceDataService;
    private readonly Services.Inference.ISampleRaceSelector _sampleRaceSelector;
    private readonly IImportedFeatureStore? _importedFeatureStore;

    public FeatureWizardViewModelFactory(
        FeatureSpecValidator validator,
        IInferenceFeatureExtractor featureExtractor,
        Services.IRaceDataService raceDataService,
        Services.Inference.ISampleRaceSelector sampleRaceSelector,
        IImportedFeatureStore? importedFeatureStore = null) {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _featureExtractor = featureExtractor ?? throw new ArgumentNullException(nameof(featureExtractor));
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _sampleRaceSelector = sampleRaceSelector ?? throw new ArgumentNullException(nameof(sampleRaceSelector));
        _importedFeatureStore = importedFeatureStore;
    }

    public FeatureWizardViewModel Create(FeatureWizardLaunchRequest request) {
        if (request == null) throw new ArgumentNullException(nameof(request));

        var step1 = new FeatureWizardStep1ViewModel();
        FeatureWizardStep2ViewModel? step2 = null;
        // The preview needs step 2's block spec and step 2 needs the preview, so step2 is declared
        // first and captured by this lambda; calling the callback before the assignment below
        // would throw a NullReferenceException.
        var preview = new FeaturePreviewViewModel(
            _featureExtractor, _raceDataService, _sampleRaceSelector, () => step2!.BuildBlockSpec(),
            _importedFeatureStore);
        step2 = new FeatureWizardStep2ViewModel(
            _validator, preview, request.CurrentRaceColumns, request.PastRaceColumns,
            request.OtherSpecs, request.KnownSourceKeys);
        // Step 3 shares the same preview instance as step 2 and additionally receives the imported
        // column names.
        var step3 = new FeatureWizardStep3ViewModel(
            _validator, preview, request.OtherSpecs, request.KnownSourceKeys, request.ImportedColumnNames);

        return new FeatureWizardViewModel(step1, step2, step3, request.ExistingSpec);
    }
}
