/*
 * Holds the run and tuning options bound to the settings screen. IsStoppingLimitMissing is
 * computed from four flags and re-announced whenever any of them changes. Toggling
 * EnableAutoTuning switches the dataset split settings between tuning-disabled ratios and the
 * default ratios.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

public partial class TrainingRunSettingsManager : ObservableObject, ITrainingRunSettingsManager
{
    public const string StoppingLimitMissingMessage = "「5. チューニング」の終了条件で「上限あり」を選んだときは、最大試行回数か最大学習時間のどちらかを選んでください。";

    private readonly IDatasetSplitSettingsManager _splitSettings;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoppingLimitMissing))]
    private bool _useStoppingLimits = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoppingLimitMissing))]
    private bool _useMaxTrials = false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoppingLimitMissing))]
    private bool _useMaxTime = false;

    [ObservableProperty]
    private int _maxTrials = 20;

    [ObservableProperty]
    private int _maxTimeMinutes = 30;

    [ObservableProperty]
    private bool _enableFeatureImportance = false;

    [ObservableProperty]
    private int _trainingSeed = 42;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoppingLimitMissing))]
    private bool _enableAutoTuning = true;

    public TrainingRunSettingsManager(IDatasetSplitSettingsManager splitSettings)
    {
        _splitSettings = splitSettings ?? throw new ArgumentNullException(nameof(splitSettings));
    }

    /// <summary>
    /// This is true only when tuning uses limits but neither limit is chosen. For example, with
    /// auto-tuning on, UseStoppingLimits true, and both Use flags false, it is true; turning on
    /// UseMaxTrials makes it false.
    /// </summary>
    public bool IsStoppingLimitMissing =>
        EnableAutoTuning && UseStoppingLimits && !UseMaxTrials && !UseMaxTime;

    /// <summary>
    /// The generated setter calls this only when the value changes. The initial true from the field
    /// initializer never triggers it, so no split ratios are set at construction.
    /// </summary>
    partial void OnEnableAutoTuningChanged(bool value)
    {
        if (!value)
        {
            _splitSettings.SetForTuningDisabled();
        }
        else
        {
            _splitSettings.SetDefaultRatios();
        }
    }
}
