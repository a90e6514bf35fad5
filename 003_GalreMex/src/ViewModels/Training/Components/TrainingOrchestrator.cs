/*
 * Guards a single-occupant entry ticket and runs the training lifecycle on top of it. TryEnter
 * hands out at most one TrainingEntry at a time, and the caller drives BeginTraining and
 * EndTraining through that ticket. Disposing the ticket releases the gate and ends any run still
 * in progress. Each run owns its own CancellationTokenSource, which is created at start, cancelled
 * by Cancel and disposed at end. The class also builds the stopping-condition and training-config
 * objects from UI inputs and maps a task type to the name of its metric.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;
using Serilog;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// ITrainingOrchestratorの実装
/// 学習状態管理とキャンセル制御を担当
/// </summary>
public partial class TrainingOrchestrator : ObservableObject, ITrainingOrchestrator
{
    /// <summary>
    /// Non-null only between BeginTrainingCore and EndTrainingCore or Dispose, so CancellationToken
    /// falls back to CancellationToken.None outside a run.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    // 入場券の所有情報
    private TrainingEntry? _entry;

    /// <summary>
    /// The generated setter fires the partial hook at the end of the class, which re-raises
    /// CanCancel.
    /// </summary>
    [ObservableProperty]
    private bool _isTraining;

    [ObservableProperty]
    private bool _isCancelling;

    /// <summary>
    /// Computed with no backing field, so it is refreshed only through the OnIsTrainingChanged and
    /// OnIsCancellingChanged hooks.
    /// </summary>
    public bool CanCancel => IsTraining && !IsCancelling;
    public CancellationToken CancellationToken => _cancellationTokenSource?.Token ?? CancellationToken.None;

    public event EventHandler? TrainingStarted;
    public event EventHandler? TrainingEnded;
    public event EventHandler? TrainingCancelled;
    /// <summary>
    /// Cleared at the start of every run and set only by MarkTrainingEntered; it raises no change
    /// notification.
    /// </summary>
    public bool HasEnteredTraining { get; private set; }

    public void MarkTrainingEntered()
    {
        HasEnteredTraining = true;
    }

    // 学習入場券ゲート（再入防止）
    // 学習中または他の操作の最中は入場できない

    /// <summary>
    /// 入場券が使われている間は true
    /// </summary>
    public bool IsBusy => _entry is not null;

    /// <summary>
    /// いま占有している操作の日本語名（利用者向けの表記）。空いていれば null
    /// </summary>
    public string? BusyOperation => _entry?.Operation;

    /// <summary>
    /// 利用者向けに「いま何で占有中か」を返す
    /// </summary>
    public string DescribeBusyReason()
    {
        // A running training takes priority over the operation name, so the wording stays the same
        // whatever operation holds the ticket.
        if (IsTraining)
        {
            return "別の学習が実行中です。完了を待つか、停止してからやり直してください。";
        }

        // With no ticket held at all, the generic message is still returned.
        return BusyOperation is { } operation
            ? $"「{operation}」が進行中です。完了してからやり直してください。"
            : "いま別の操作が進行中です。完了してからやり直してください。";
    }

    /// <summary>
    /// Ticket handed out by TryEnter; every call is routed back to the owning orchestrator until
    /// the ticket is disposed.
    /// </summary>
    private sealed class TrainingEntry : ITrainingEntry
    {
        /// <summary>
        /// Nulling this field is what marks the ticket as spent, and IsActive and Owner() both read
        /// it.
        /// </summary>
        private TrainingOrchestrator? _owner;

        internal TrainingEntry(TrainingOrchestrator owner, string operation)
        {
            _owner = owner;
            Operation = operation;
        }

        internal string Operation { get; }

        public bool IsActive => _owner is not null;

        public void BeginTraining() => Owner().BeginTrainingCore();

        public void EndTraining() => Owner().EndTrainingCore();

        /// <summary>
        /// Idempotent: a second Dispose sees a null owner and returns without releasing anything.
        /// </summary>
        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
            {
                return;
            }
            // Cleared before Release is called, so later BeginTraining or EndTraining calls throw
            // ObjectDisposedException instead of touching the orchestrator.
            _owner = null;
            owner.Release(this);
        }

        private TrainingOrchestrator Owner() =>
            _owner ?? throw new ObjectDisposedException(
                nameof(ITrainingEntry),
                "解放済みの入場チケットです。学習を始めるには TryEnter からやり直してください。");
    }

    /// <summary>
    /// Only one ticket can exist at a time; while one is held, any further request gets null and a
    /// log entry naming both operations.
    /// </summary>
    public ITrainingEntry? TryEnter(string operation)
    {
        if (_entry is not null)
        {
            Log.Information("[TrainingOrchestrator] 入場を断りました - 要求: {Requested}, 占有中: {Current}",
                operation, _entry.Operation);
            return null;
        }

        // IsBusy and BusyOperation are derived from _entry, so both are raised by hand right after
        // it is set.
        _entry = new TrainingEntry(this, operation);
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(BusyOperation));
        return _entry;
    }

    /// <summary>
    /// 入場券の解放。学習中のまま解放されたら学習終了を先に流す
    /// </summary>
    private void Release(TrainingEntry entry)
    {
        // Ignores a stale ticket that no longer matches the current entry, so it cannot free a
        // gate held by someone else.
        if (!ReferenceEquals(_entry, entry))
        {
            return;
        }

        // Ends the run first, so TrainingEnded fires and the token source is disposed before
        // IsBusy turns false.
        if (IsTraining)
        {
            Log.Error("[TrainingOrchestrator] 学習中のままゲートが解放されました - 操作: {Operation}", entry.Operation);
            EndTrainingCore();
        }

        _entry = null;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(BusyOperation));
    }

    private void BeginTrainingCore()
    {
        // A fresh source per run means a cancellation from an earlier run cannot leak into this
        // one.
        _cancellationTokenSource = new CancellationTokenSource();
        IsCancelling = false;

        // 学習本体への到達フラグをリセット（新規学習開始ごと）
        HasEnteredTraining = false;

        // Set after the resets above, so listeners reacting to IsTraining already see IsCancelling
        // false and HasEnteredTraining false.
        IsTraining = true;

        // CancellationToken が CancellationTokenSource に依存するため明示的に通知
        OnPropertyChanged(nameof(CancellationToken));
        // Raised after the token notification, so handlers can read the new CancellationToken.
        TrainingStarted?.Invoke(this, EventArgs.Empty);
    }

    private void EndTrainingCore()
    {
        // Clearing both flags also drops CanCancel to false through the partial hooks.
        IsTraining = false;
        IsCancelling = false;

        // After this, CancellationToken reports CancellationToken.None until the next
        // BeginTrainingCore.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        OnPropertyChanged(nameof(CancellationToken));
        TrainingEnded?.Invoke(this, EventArgs.Empty);
    }

    public void Cancel()
    {
        // Cancel acts at most once per run; IsCancelling blocks repeats, and outside a run the
        // call does nothing.
        if (!IsTraining || IsCancelling)
        {
            return;
        }

        // Set before the token is cancelled, so CanCancel is already false when cancellation
        // callbacks run.
        IsCancelling = true;
        _cancellationTokenSource?.Cancel();
        TrainingCancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 停止条件を作る
    /// （回数・時間は両方・片方・なしの3通り、値は1以上の整数、早期終了は許容回数1以上・改善幅0以上）
    /// </summary>
    public StoppingCondition CreateStoppingCondition(
        bool useStoppingLimits,
        bool useMaxTrials,
        int maxTrials,
        bool useMaxTime,
        int maxTimeMinutes,
        EarlyStoppingConfig? earlyStoppingConfig)
    {
        // Both limits count only when limits are on. For example, limits on, trials on with 50,
        // time off gives MaxTrials 50 and MaxTimeMinutes 0.
        var trialsEnabled = useStoppingLimits && useMaxTrials;
        var timeEnabled = useStoppingLimits && useMaxTime;

        // With limits on, at least one of the two limits must be chosen.
        if (useStoppingLimits && !trialsEnabled && !timeEnabled)
        {
            throw GalreMex.Infrastructure.UserErrorGuidance.InvalidInput(
                "「5. チューニング」の終了条件で「上限あり」を選んだときは、最大試行回数か最大学習時間のどちらかを選んでください。");
        }

        if (trialsEnabled && maxTrials <= 0)
        {
            throw GalreMex.Infrastructure.UserErrorGuidance.InvalidInput("最大試行回数は1以上で入力してください。");
        }

        if (timeEnabled && maxTimeMinutes <= 0)
        {
            throw GalreMex.Infrastructure.UserErrorGuidance.InvalidInput("最大学習時間は1分以上で入力してください。");
        }

        // Checked only when early stopping is enabled. A NaN or infinite MinDelta is rejected by
        // the IsFinite test.
        if (earlyStoppingConfig?.Enabled == true &&
            (earlyStoppingConfig.Patience <= 0 ||
             !double.IsFinite(earlyStoppingConfig.MinDelta) ||
             earlyStoppingConfig.MinDelta < 0))
        {
            throw GalreMex.Infrastructure.UserErrorGuidance.InvalidInput(
                "早期終了の許容回数は1以上、最小改善幅は0以上で入力してください。");
        }

        // A disabled limit is written as 0. A null early-stopping config is replaced by a
        // default-constructed one.
        return new StoppingCondition
        {
            MaxTrials = trialsEnabled ? maxTrials : 0,
            MaxTimeMinutes = timeEnabled ? maxTimeMinutes : 0,
            EarlyStopping = earlyStoppingConfig ?? new EarlyStoppingConfig()
        };
    }

    /// <summary>
    /// 学習に渡す設定を作る
    /// </summary>
    public TrainingConfig CreateTrainingConfig(
        string trainerId,
        TaskType taskType,
        TargetType targetType,
        string? modelConfigName,
        bool enableTuning,
        Dictionary<string, object[]> searchSpace,
        StoppingCondition stoppingCondition,
        int maxDegreeOfParallelism,
        TuningMetricType metricType = TuningMetricType.Auto,
        string? returnRateStrategyId = null,
        decimal returnRateUnitBet = 100m,
        bool useUnbalancedClassHandling = false,
        double? positiveClassRatio = null,
        bool skipFeatureImportance = true,
        int? seed = null)
    {
        // The label column is fixed to "Label", and the feature list starts empty. The
        // unbalanced-class settings are copied to both the top level and TuningConfig.
        return new TrainingConfig
        {
            TrainerId = trainerId,
            TaskType = taskType,
            TargetType = targetType,
            LabelColumnName = "Label",
            FeatureColumns = new List<string>(),
            ModelConfigName = modelConfigName,
            MaxDegreeOfParallelism = maxDegreeOfParallelism,
            Seed = seed,
            UseUnbalancedClassHandling = useUnbalancedClassHandling,
            PositiveClassRatio = positiveClassRatio,
            SkipFeatureImportance = skipFeatureImportance,
            TuningConfig = new HyperparameterSearchConfig
            {
                EnableTuning = enableTuning,
                Mode = SearchMode.GridSearch,
                // チューニングしないときは探索範囲を空のまま渡す
                SearchSpace = enableTuning ? searchSpace : new Dictionary<string, object[]>(),
                StoppingCondition = stoppingCondition,
                MetricType = metricType,
                ReturnRateStrategyId = returnRateStrategyId,
                ReturnRateUnitBet = returnRateUnitBet,
                UseUnbalancedClassHandling = useUnbalancedClassHandling,
                PositiveClassRatio = positiveClassRatio
            }
        };
    }

    /// <summary>
    /// 採用軸（指標名）
    /// </summary>
    public string GetMetricName(TaskType taskType) => taskType switch
    {
        TaskType.BinaryClassification => "AUC",
        TaskType.Regression => "R²",
        TaskType.MulticlassClassification => "MacroAccuracy",
        TaskType.Ranking => "NDCG@1",
        _ => "Score"
    };

    /// <summary>
    /// Requests cancellation only if it has not been requested yet, then disposes and clears the
    /// source; the held ticket is left as it is.
    /// </summary>
    public void Dispose()
    {
        if (_cancellationTokenSource is not null && !_cancellationTokenSource.IsCancellationRequested)
        {
            Log.Information("[TrainingOrchestrator] Dispose時にキャンセルを発行します");
            _cancellationTokenSource.Cancel();
        }
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    /// <summary>
    /// Generated hook for IsTraining, needed because CanCancel has no setter of its own.
    /// </summary>
    partial void OnIsTrainingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
    }

    partial void OnIsCancellingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
    }
}
