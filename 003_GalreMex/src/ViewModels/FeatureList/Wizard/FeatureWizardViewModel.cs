/*
 * Runs a three-step derived-feature wizard by moving CurrentStep between 1 and 3 and enabling
 * Back, Next and Finish from that step and from the validity of the step view models. The
 * constructor passes step 1's chosen operator on to step 2. It also turns validation changes in
 * steps 2 and 3 into updates of CanGoNext, CanFinish and the command states. When an existing spec
 * is passed, steps 2 and 3 are preloaded and the wizard starts on step 2. Leaving step 2 hands the
 * current block spec to step 3, Finish combines both into the spec carried by Completed, and
 * Cancel raises Cancelled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// 派生特徴量ウィザード(ステップ1 演算の選択 → ステップ2 ブロック編集 → ステップ3 名前・ID)の ViewModel。
/// 既存の定義を渡すと編集モードになり、ステップ2から始まる。
/// </summary>
public partial class FeatureWizardViewModel : ObservableObject
{
    public const int FirstStep = 1;
    /// <summary>
    /// IsStep1..3 and CanGoNext compare against the literals 1, 2 and 3, so changing these bounds
    /// alone does not add or remove a step.
    /// </summary>
    public const int LastStep = 3;

    /// <summary>現在のステップ(1..3)。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(CanGoBack), nameof(CanGoNext), nameof(CanFinish))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand), nameof(NextCommand), nameof(FinishCommand))]
    private int _currentStep = FirstStep;

    public FeatureWizardViewModel(
        FeatureWizardStep1ViewModel step1,
        FeatureWizardStep2ViewModel step2,
        FeatureWizardStep3ViewModel step3,
        DerivedFeatureSpec? existingSpec = null)
    {
        // The three step view models are required; only the existing spec may be null.
        Step1 = step1 ?? throw new ArgumentNullException(nameof(step1));
        Step2 = step2 ?? throw new ArgumentNullException(nameof(step2));
        Step3 = step3 ?? throw new ArgumentNullException(nameof(step3));
        ExistingSpec = existingSpec;

        if (existingSpec is not null)
        {
            // Edit mode: the operator is already decided, so the blocks are restored and the
            // wizard opens on the block step.
            Step1.SelectedOperator = existingSpec.Operator;
            // The operator is copied here as well because the step 1 handler that keeps step 2 in
            // sync is attached further down and does not see this assignment.
            Step2.Operator = existingSpec.Operator;
            Step2.LoadFromSpec(existingSpec);
            Step3.LoadFromSpec(existingSpec);
            // Starting on step 2 still leaves CanGoBack true, so the user can go back to step 1
            // and pick another operator.
            CurrentStep = 2;
        }
        else
        {
            // In new mode, step 2 starts with whatever operator step 1 holds by default.
            Step2.Operator = Step1.SelectedOperator;
        }

        Step1.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FeatureWizardStep1ViewModel.SelectedOperator))
            {
                Step2.Operator = Step1.SelectedOperator;
            }
        };
        // CanGoNext reads Step2.IsValid, which is not observed directly; a change to
        // ValidationErrors is what triggers the refresh of the flag and the Next command.
        Step2.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FeatureWizardStep2ViewModel.ValidationErrors))
            {
                OnPropertyChanged(nameof(CanGoNext));
                NextCommand.NotifyCanExecuteChanged();
            }
        };
        Step3.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FeatureWizardStep3ViewModel.ValidationErrors))
            {
                OnPropertyChanged(nameof(CanFinish));
                FinishCommand.NotifyCanExecuteChanged();
            }
        };
    }

    public FeatureWizardStep1ViewModel Step1 { get; }

    public FeatureWizardStep2ViewModel Step2 { get; }

    public FeatureWizardStep3ViewModel Step3 { get; }

    /// <summary>編集対象の定義(新規作成なら null)。</summary>
    public DerivedFeatureSpec? ExistingSpec { get; }

    public bool IsEditMode => ExistingSpec is not null;

    public string Title => IsEditMode ? "派生特徴量の編集" : "派生特徴量の追加";

    public bool IsStep1 => CurrentStep == 1;

    public bool IsStep2 => CurrentStep == 2;

    public bool IsStep3 => CurrentStep == 3;

    public bool CanGoBack => CurrentStep > FirstStep;

    /// <summary>ステップ2はブロックに検証エラーがない間だけ次へ進める。</summary>
    public bool CanGoNext => CurrentStep switch
    {
        1 => true,
        2 => Step2.IsValid,
        _ => false,
    };

    /// <summary>
    /// Finish needs the last step plus valid blocks and a valid name/ID. For example, at step 3
    /// with step 2 valid but step 3 reporting errors, CanFinish is false.
    /// </summary>
    public bool CanFinish => CurrentStep == LastStep && Step2.IsValid && Step3.IsValid;

    /// <summary>完了(引数は保存する定義)。</summary>
    public event EventHandler<DerivedFeatureSpec>? Completed;

    public event EventHandler? Cancelled;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // The guard repeats the CanExecute rule so that a direct call to the command cannot step
        // below FirstStep.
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

        // Only the move from step 2 to step 3 builds a block spec. Later block edits reach step 3
        // only when the user passes step 2 again.
        if (CurrentStep == 2)
        {
            // The name and scale suggestions follow the block as it is when leaving step 2.
            Step3.ApplyBlockSpec(Step2.BuildBlockSpec());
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

        // The block spec is built again here from the current step 2 state instead of reusing the
        // one given to step 3 when leaving step 2.
        var spec = Step3.BuildSpec(Step2.BuildBlockSpec());
        Completed?.Invoke(this, spec);
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}
