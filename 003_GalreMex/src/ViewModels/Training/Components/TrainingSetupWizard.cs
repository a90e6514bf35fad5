/*
 * Tracks a six-step setup wizard: the current step, the furthest step reached and which steps
 * count as complete. FirstMissingStep derives the earliest blocking step from the data, target and
 * trainer managers. Refresh updates the step flags, the navigation message and the command states.
 * It runs on construction, on each move and on any property change from those managers or from the
 * selected trainer item. Dispose removes these handlers, and afterwards MoveTo and Refresh do
 * nothing.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 学習設定を上から順に完了できるウィザードの状態を管理します。
/// </summary>
public sealed class TrainingSetupWizard : ObservableObject, IDisposable
{
    private readonly IOaiDataFileManager _data;
    private readonly ITargetSelectionManager _target;
    private readonly ITrainerSelectionManager _trainer;
    private readonly ITrainingRunSettingsManager _run;
    /// <summary>
    /// The trainer item whose own PropertyChanged is subscribed, so a change such as IsEnabled on
    /// that item refreshes the wizard. Refresh swaps it when the selection changes.
    /// </summary>
    private TrainerItem? _observedTrainer;
    private bool _disposed;
    private int _currentStep = 1;
    /// <summary>
    /// The highest step reached so far. It never decreases, and it limits which step headers can be
    /// jumped to.
    /// </summary>
    private int _furthestStep = 1;

    public TrainingSetupWizard(
        IOaiDataFileManager data,
        ITargetSelectionManager target,
        ITrainerSelectionManager trainer,
        ITrainingRunSettingsManager run)
    {
        _data = data;
        _target = target;
        _trainer = trainer;
        _run = run;

        Steps =
        [
            new TrainingSetupStep(1, "データ"),
            new TrainingSetupStep(2, "予測対象"),
            new TrainingSetupStep(3, "学習方法"),
            new TrainingSetupStep(4, "カラム変換"),
            new TrainingSetupStep(5, "チューニング"),
            new TrainingSetupStep(6, "確認"),
        ];

        // Next is allowed only below step 6 and only while the first missing step lies beyond the
        // current one. With data and target chosen but a disabled trainer, FirstMissingStep is 3,
        // so Next works from steps 1 and 2 but not from 3.
        NextCommand = new RelayCommand(
            () => MoveTo(CurrentStep + 1),
            () => CurrentStep < 6 && FirstMissingStep > CurrentStep);
        // Back moves one step, but never past the first missing step. On step 5 with no data
        // selected, Back lands on step 1.
        BackCommand = new RelayCommand(
            () => MoveTo(Math.Min(CurrentStep - 1, FirstMissingStep)),
            () => CurrentStep > 1);
        GoToStepCommand = new RelayCommand<TrainingSetupStep?>(
            step =>
            {
                if (CanGoTo(step))
                {
                    MoveTo(step!.Number);
                }
            },
            CanGoTo);

        _data.PropertyChanged += OnSelectionChanged;
        _target.PropertyChanged += OnSelectionChanged;
        _trainer.PropertyChanged += OnSelectionChanged;
        // The run settings affect only the navigation message, so that manager gets a narrower
        // handler than a full Refresh.
        _run.PropertyChanged += OnRunSettingsChanged;
        Refresh();
    }

    public IReadOnlyList<TrainingSetupStep> Steps { get; }

    public int CurrentStep => _currentStep;

    public IRelayCommand NextCommand { get; }

    public IRelayCommand BackCommand { get; }

    public IRelayCommand<TrainingSetupStep?> GoToStepCommand { get; }

    public bool IsDataStep => CurrentStep == 1;

    public bool IsTargetStep => CurrentStep == 2;

    public bool IsTrainerStep => CurrentStep == 3;

    public bool IsTransformationStep => CurrentStep == 4;

    public bool IsTuningStep => CurrentStep == 5;

    public bool IsConfirmationStep => CurrentStep == 6;

    /// <summary>
    /// ワークフロー完了にまだ必要な最初のステップ。すべて完了していればステップ範囲外の7を返します。
    /// </summary>
    private int FirstMissingStep
    {
        get
        {
            if (!_data.HasSelectedFile)
            {
                return 1;
            }

            if (!_target.HasSelectedTarget)
            {
                return 2;
            }

            // Steps 4 to 6 have no required input, so a usable trainer means nothing is missing
            // and 7 is returned. A null trainer counts as missing step 3.
            return _trainer.SelectedTrainer?.IsEnabled == true ? 7 : 3;
        }
    }

    public string NavigationMessage
    {
        get
        {
            var missingStep = FirstMissingStep;
            // A missing requirement at or before the current step overrides every other message.
            // For step 3, the trainer's own DisabledReason is shown when it has one.
            if (missingStep <= CurrentStep)
            {
                return missingStep switch
                {
                    1 => "データセットを選択してください（ステップ1）。",
                    2 => "予測対象を選択してください（ステップ2）。",
                    _ => _trainer.SelectedTrainer?.DisabledReason
                        ?? "利用できるトレーナーを選択してください（ステップ3）。",
                };
            }

            // The stopping-limit warning appears only from step 5 on, once the user has reached
            // the tuning settings.
            if (CurrentStep >= 5 && _run.IsStoppingLimitMissing)
            {
                return "「5. チューニング」の終了条件で「上限あり」を選んだときは、最大試行回数か最大学習時間のどちらかを選んでください。";
            }

            return CurrentStep switch
            {
                4 or 5 => "既定のままでも「次へ」で進めます。",
                6 => "内容を確認して「学習開始」を押してください。上のステップ名から設定を変更できます。",
                _ => "設定を確認したら「次へ」で進めます。",
            };
        }
    }

    /// <summary>
    /// Goes to confirmation, or to the first blocking step if that comes earlier.
    /// </summary>
    public void ReturnToConfirmation() => MoveTo(Math.Min(6, FirstMissingStep));

    /// <summary>
    /// A header can be used only for a step in this wizard's own list that was reached before and
    /// does not lie beyond the first missing step.
    /// </summary>
    private bool CanGoTo(TrainingSetupStep? step) =>
        step != null
        && Steps.Contains(step)
        && step.Number <= _furthestStep
        && step.Number <= FirstMissingStep;

    private void MoveTo(int step)
    {
        // Targets outside 1..6, such as Next from step 6, are ignored.
        if (_disposed || step is < 1 or > 6)
        {
            return;
        }

        _furthestStep = Math.Max(_furthestStep, step);
        SetProperty(ref _currentStep, step, nameof(CurrentStep));
        OnPropertyChanged(nameof(IsDataStep));
        OnPropertyChanged(nameof(IsTargetStep));
        OnPropertyChanged(nameof(IsTrainerStep));
        OnPropertyChanged(nameof(IsTransformationStep));
        OnPropertyChanged(nameof(IsTuningStep));
        OnPropertyChanged(nameof(IsConfirmationStep));
        Refresh();
    }

    private void OnSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void OnRunSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name signals that every property may have changed, so it also refreshes
        // the message.
        if (!_disposed && e.PropertyName is null or nameof(ITrainingRunSettingsManager.IsStoppingLimitMissing))
        {
            OnPropertyChanged(nameof(NavigationMessage));
        }
    }

    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        // A reference comparison means the subscription is swapped only when a different item is
        // selected, not on every refresh.
        if (!ReferenceEquals(_observedTrainer, _trainer.SelectedTrainer))
        {
            if (_observedTrainer != null)
            {
                _observedTrainer.PropertyChanged -= OnSelectionChanged;
            }

            _observedTrainer = _trainer.SelectedTrainer;
            if (_observedTrainer != null)
            {
                _observedTrainer.PropertyChanged += OnSelectionChanged;
            }
        }

        foreach (var step in Steps)
        {
            step.IsCurrent = step.Number == CurrentStep;
            // A step is complete when it lies below the furthest step and below the first missing
            // step, and is not current. With furthest 5, nothing missing and current step 2, steps
            // 1, 3 and 4 are complete, 2 is current, and 5 and 6 are not started.
            step.IsCompleted = step.Number < _furthestStep && step.Number < FirstMissingStep && !step.IsCurrent;
        }

        OnPropertyChanged(nameof(NavigationMessage));
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before unsubscribing, so any handler that still runs returns at once.
        _disposed = true;
        _data.PropertyChanged -= OnSelectionChanged;
        _target.PropertyChanged -= OnSelectionChanged;
        _trainer.PropertyChanged -= OnSelectionChanged;
        _run.PropertyChanged -= OnRunSettingsChanged;
        if (_observedTrainer != null)
        {
            _observedTrainer.PropertyChanged -= OnSelectionChanged;
        }
    }
}

/// <summary>設定ウィザードの状態付きステップ。</summary>
public sealed class TrainingSetupStep : ObservableObject
{
    private bool _isCurrent;
    private bool _isCompleted;

    public TrainingSetupStep(int number, string name)
    {
        Number = number;
        Name = name;
    }

    public int Number { get; }

    public string Name { get; }

    public string Label => $"{Number}. {Name}";

    /// <summary>
    /// Current takes priority over completed.
    /// </summary>
    public string StatusText => IsCurrent ? "現在" : IsCompleted ? "完了" : "未着手";

    public bool IsCurrent
    {
        get => _isCurrent;
        internal set
        {
            // StatusText is raised only when the value actually changed.
            if (SetProperty(ref _isCurrent, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        internal set
        {
            if (SetProperty(ref _isCompleted, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }
}
