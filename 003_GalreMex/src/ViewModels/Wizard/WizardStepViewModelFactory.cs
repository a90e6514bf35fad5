/*
 * Builds the four wizard step view models for a given ModelConfig, passing on the required
 * services and whichever optional ones were injected. Each create method throws on a null config.
 * Only steps 2 and 3 receive services; step 3 also gets a past-race permission read from the
 * feature gate at the moment it is created, so a plan change affects only steps created
 * afterwards.
 */
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference;
using GalreMex.Services.License;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// <see cref="IWizardStepViewModelFactory"/> の実装。DI から受け取ったサービスを各ステップへ渡す。
/// 任意のサービスが無い場合は、そのステップの該当機能(件数プレビュー・サンプル計算など)が無効になる。
/// </summary>
public class WizardStepViewModelFactory : IWizardStepViewModelFactory
{
    /// <summary>
    /// Required services are checked in the constructor, so every create method can pass them on
    /// without checking for null.
    /// </summary>
    private readonly IModelConfigService _configService;
    private readonly ISampleDataService _sampleDataService;
    private readonly IColumnStyleService _columnStyleService;
    private readonly IDialogService _dialogService;
    private readonly IFeatureSpecConfigService _featureSpecConfigService;
    /// <summary>
    /// Optional services may be null; the steps that receive them switch off the features that
    /// depend on them.
    /// </summary>
    private readonly IRaceDataService? _raceDataService;
    private readonly IDatasetGenerationService? _datasetGenerationService;
    private readonly IInferenceFeatureExtractor? _featureExtractor;
    private readonly ISampleRaceSelector? _sampleRaceSelector;
    private readonly IImportedFeatureStore? _importedFeatureStore;
    private readonly IFeatureGateService? _featureGate;

    public WizardStepViewModelFactory(
        IModelConfigService configService,
        ISampleDataService sampleDataService,
        IColumnStyleService columnStyleService,
        IDialogService dialogService,
        IFeatureSpecConfigService featureSpecConfigService,
        IRaceDataService? raceDataService = null,
        IDatasetGenerationService? datasetGenerationService = null,
        IInferenceFeatureExtractor? featureExtractor = null,
        ISampleRaceSelector? sampleRaceSelector = null,
        IImportedFeatureStore? importedFeatureStore = null,
        IFeatureGateService? featureGate = null)
    {
        // A missing required service throws here, when the factory is built, not later when a step
        // is created.
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _sampleDataService = sampleDataService ?? throw new ArgumentNullException(nameof(sampleDataService));
        _columnStyleService = columnStyleService ?? throw new ArgumentNullException(nameof(columnStyleService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _featureSpecConfigService = featureSpecConfigService ?? throw new ArgumentNullException(nameof(featureSpecConfigService));
        // Optional services are stored as given, null included.
        _raceDataService = raceDataService;
        _datasetGenerationService = datasetGenerationService;
        _featureExtractor = featureExtractor;
        _sampleRaceSelector = sampleRaceSelector;
        _importedFeatureStore = importedFeatureStore;
        // Without a feature gate, step 3 is told that past-race data is not allowed.
        _featureGate = featureGate;
    }

    /// <inheritdoc/>
    public Step1DataGranularityViewModel CreateStep1(ModelConfig config)
        => new(config ?? throw new ArgumentNullException(nameof(config)));

    /// <inheritdoc/>
    public Step2DataFilterViewModel CreateStep2(ModelConfig config)
        => new(config ?? throw new ArgumentNullException(nameof(config)), _raceDataService, _datasetGenerationService);

    /// <inheritdoc/>
    public Step3ColumnSelectionViewModel CreateStep3ColumnSelection(ModelConfig config)
        => new(
            config ?? throw new ArgumentNullException(nameof(config)),
            _configService,
            _sampleDataService,
            _columnStyleService,
            _dialogService,
            _featureSpecConfigService,
            // 過去走データは機能ゲートが許すときだけ。ゲートが無ければ閉じたものとして扱う。
            canPastRaceData: _featureGate?.CanPastRaceData ?? false,
            featureExtractor: _featureExtractor,
            raceDataService: _raceDataService,
            sampleRaceSelector: _sampleRaceSelector,
            importedFeatureStore: _importedFeatureStore);

    /// <inheritdoc/>
    public Step4ConfirmationViewModel CreateStep4Confirmation(ModelConfig config)
        => new(config ?? throw new ArgumentNullException(nameof(config)));
}
