/*
 * Runs a four-step wizard over one ModelConfig, and every step view model receives that same
 * config from the factory. CurrentStep (1..4) picks the visible step. Each change to it re-raises
 * the step flags, the title and the navigation flags, and re-queries the Back, Next and Finish
 * commands. Next does the hand-off work for the step being left before it advances. Finish applies
 * Step4 and raises Completed with the same config instance, while Cancel only raises Cancelled.
 * Property changes from Steps 2 to 4 are forwarded so that Next and Finish stay enabled or
 * disabled correctly.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// モデル設定(データセット生成設定)ウィザードの ViewModel。
/// Step 1 データ粒度 → Step 2 期間・レース条件 → Step 3 カラム選択 → Step 4 確認 の順に進み、
/// 完了すると組み立てた <see cref="ModelConfig"/> を <see cref="Completed"/> で通知する。
/// 各ステップは同じ設定オブジェクトを直接書き換える。
/// </summary>
public partial class WizardViewModel : ObservableObject, IDisposable
{
    public const int FirstStep = 1;
    public const int LastStep = 4;

    private readonly ModelConfig _config;
    /// <summary>
    /// Set the first time Next leaves step 1, so going back to step 1 and forward again does not
    /// start Step2's load a second time.
    /// </summary>
    private bool _step2Initialized;
    private bool _disposed;

    /// <summary>現在のステップ(1..4)。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(CanGoBack), nameof(CanGoNext), nameof(CanFinish), nameof(StepTitle))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand), nameof(NextCommand), nameof(FinishCommand))]
    private int _currentStep = FirstStep;

    public WizardViewModel(ModelConfig config, IWizardStepViewModelFactory stepFactory)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        ArgumentNullException.ThrowIfNull(stepFactory);

        Step1 = stepFactory.CreateStep1(_config);
        Step2 = stepFactory.CreateStep2(_config);
        Step3 = stepFactory.CreateStep3ColumnSelection(_config);
        Step4 = stepFactory.CreateStep4Confirmation(_config);

        // Step1 is not observed because CanGoNext on step 1 is always true.
        Step2.PropertyChanged += OnStepPropertyChanged;
        Step3.PropertyChanged += OnStepPropertyChanged;
        Step4.PropertyChanged += OnStepPropertyChanged;
    }

    public Step1DataGranularityViewModel Step1 { get; }

    public Step2DataFilterViewModel Step2 { get; }

    public Step3ColumnSelectionViewModel Step3 { get; }

    public Step4ConfirmationViewModel Step4 { get; }

    /// <summary>組み立て中の設定。</summary>
    public ModelConfig Config => _config;

    public bool IsStep1 => CurrentStep == 1;

    public bool IsStep2 => CurrentStep == 2;

    public bool IsStep3 => CurrentStep == 3;

    public bool IsStep4 => CurrentStep == 4;

    public string StepTitle => CurrentStep switch
    {
        1 => "Step 1: データの単位",
        2 => "Step 2: 期間・レース条件",
        3 => "Step 3: カラムの選択",
        _ => "Step 4: 確認",
    };

    public bool CanGoBack => CurrentStep > FirstStep;

    /// <summary>
    /// Step 2 は該当レースがあるとき、Step 3 は使用するカラムが1つ以上あるときだけ次へ進める。
    /// </summary>
    public bool CanGoNext => CurrentStep switch
    {
        1 => true,
        2 => Step2.CanProceed,
        3 => Step3.UsedCount > 0,
        _ => false,
    };

    /// <summary>
    /// Re-evaluated when Step4 reports IsValid, through OnStepPropertyChanged. On steps 1 to 3 it
    /// is false whatever Step4 reports.
    /// </summary>
    public bool CanFinish => CurrentStep == LastStep && Step4.IsValid;

    /// <summary>完了(引数は組み立てた設定)。</summary>
    public event EventHandler<ModelConfig>? Completed;

    public event EventHandler? Cancelled;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // Repeats the CanExecute condition, so an execution that skips CanExecute at step 1 leaves
        // CurrentStep at 1 rather than 0. Next and Finish guard the same way.
        if (CanGoBack)
        {
            CurrentStep--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        if (!CanGoNext)
        {
            return;
        }

        // Acts on the step being left, before the increment. For example, at step 2 the filter is
        // written and the columns are refreshed, and only then does CurrentStep become 3.
        switch (CurrentStep)
        {
            case 1:
                if (!_step2Initialized)
                {
                    // The date range and race count are loaded once, when Step 2 is first shown.
                    _step2Initialized = true;
                    // Not awaited: the wizard shows step 2 at once, and Next stays governed by
                    // Step2.CanProceed, whose changes reach CanGoNext through
                    // OnStepPropertyChanged.
                    Step2.InitializeAsync().SafeFireAndForget(nameof(WizardViewModel));
                }
                break;
            case 2:
                // The filter is written before the column step, whose sample data reads it.
                Step2.UpdateConfig();
                // Runs on every pass from step 2, so going back and changing the filter calls
                // RefreshColumns again with the new filter.
                Step3.RefreshColumns();
                break;
            case 3:
                Step4.Refresh();
                break;
        }
        CurrentStep++;
    }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private void Finish()
    {
        if (!CanFinish)
        {
            return;
        }

        // Runs before Completed, so handlers receive the config after Step4 has applied to it.
        Step4.ApplyToConfig();
        Completed?.Invoke(this, _config);
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    private void OnStepPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that feed CanGoNext or CanFinish count. A null or empty PropertyName,
        // which INotifyPropertyChanged uses to mean that all properties changed, counts from any
        // step.
        var relevant = (sender, e.PropertyName) switch
        {
            (Step2DataFilterViewModel, nameof(Step2DataFilterViewModel.CanProceed)) => true,
            (Step2DataFilterViewModel, nameof(Step2DataFilterViewModel.MatchingRaceCount)) => true,
            (Step2DataFilterViewModel, nameof(Step2DataFilterViewModel.IsCountLoading)) => true,
            (Step3ColumnSelectionViewModel, nameof(Step3ColumnSelectionViewModel.UsedCount)) => true,
            (Step4ConfirmationViewModel, nameof(Step4ConfirmationViewModel.IsValid)) => true,
            (_, null or "") => true,
            _ => false,
        };
        if (!relevant)
        {
            return;
        }

        // BackCommand is not re-queried here because CanGoBack depends only on CurrentStep.
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanFinish));
        NextCommand.NotifyCanExecuteChanged();
        FinishCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        Step2.PropertyChanged -= OnStepPropertyChanged;
        Step3.PropertyChanged -= OnStepPropertyChanged;
        Step4.PropertyChanged -= OnStepPropertyChanged;
        Step2.Dispose();
        GC.SuppressFinalize(this);
    }
}
