/*
 * Combines the progress of training, dataset generation, backtest, WIN5 backtest and data sync
 * into one status message and progress bar, plus an optional automatic-voting summary line. The
 * constructor subscribes OnTrackerPropertyChanged to all six sources and then calls RefreshStatus
 * once, so the bar is filled before any event arrives. Each relevant change is moved to the UI
 * thread through IDispatcher and rebuilds the whole status from the current source values. The
 * voting line stays at its stopped text until AttachVotingMonitor wires the engine's two events to
 * RefreshVotingModeStatus.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using GalreMex.ViewModels.DataSync;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels
{
    /// <summary>
    /// 画面下部のステータス表示用 ViewModel
    /// 学習・データセット生成・バックテスト・データ同期・自動投票の状態を一元表示する
    /// </summary>
    public partial class StatusBarViewModel : ObservableObject, IDisposable
    {
        private readonly DataSyncViewModel _dataSync;
        private readonly ITrainingOrchestrator _trainingOrchestrator;
        private readonly ITrainingProgressTracker _trainingProgress;
        private readonly DatasetGenerationManager _datasetGeneration;
        private readonly GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker _backtestProgress;
        private readonly GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker _win5BacktestProgress;
        private readonly Nordatra.WpfFoundation.Threading.IDispatcher _dispatcher;
        /// <summary>
        /// Holds every event subscription made here, so Dispose can release them all through one
        /// call.
        /// </summary>
        private readonly EventSubscriptionManager _subscriptions = new();

        /// <summary>
        /// Bound to the status bar; these six properties are only assigned in RefreshStatus and
        /// RefreshVotingModeStatus.
        /// </summary>
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _isVotingModeActive;
        [ObservableProperty] private string _votingModeStatusText = "自動投票: 停止中";
        [ObservableProperty] private double _progressPercent;
        [ObservableProperty] private bool _isProgressVisible;
        [ObservableProperty] private bool _isIndeterminate;

        /// <summary>
        /// Stays null until AttachVotingMonitor is called; while null, RefreshVotingModeStatus
        /// reports the stopped state.
        /// </summary>
        private GalreMex.Services.Voting.VotingMonitorEngine? _votingMonitorEngine;

        public StatusBarViewModel(
            DataSyncViewModel dataSync,
            ITrainingOrchestrator trainingOrchestrator,
            ITrainingProgressTracker trainingProgress,
            DatasetGenerationManager datasetGeneration,
            GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker backtestProgress,
            GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker win5BacktestProgress,
            Nordatra.WpfFoundation.Threading.IDispatcher dispatcher)
        {
            _dataSync = dataSync ?? throw new ArgumentNullException(nameof(dataSync));
            _trainingOrchestrator = trainingOrchestrator ?? throw new ArgumentNullException(nameof(trainingOrchestrator));
            _trainingProgress = trainingProgress ?? throw new ArgumentNullException(nameof(trainingProgress));
            _datasetGeneration = datasetGeneration ?? throw new ArgumentNullException(nameof(datasetGeneration));
            _backtestProgress = backtestProgress ?? throw new ArgumentNullException(nameof(backtestProgress));
            _win5BacktestProgress = win5BacktestProgress ?? throw new ArgumentNullException(nameof(win5BacktestProgress));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            // All six sources share one handler, which tells them apart by the sender's type.
            _subscriptions.Subscribe<ITrainingOrchestrator, PropertyChangedEventHandler>(
                _trainingOrchestrator, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);
            _subscriptions.Subscribe<ITrainingProgressTracker, PropertyChangedEventHandler>(
                _trainingProgress, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);
            _subscriptions.Subscribe<DatasetGenerationManager, PropertyChangedEventHandler>(
                _datasetGeneration, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);
            _subscriptions.Subscribe<GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker, PropertyChangedEventHandler>(
                _backtestProgress, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);
            _subscriptions.Subscribe<GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker, PropertyChangedEventHandler>(
                _win5BacktestProgress, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);
            _subscriptions.Subscribe<DataSyncViewModel, PropertyChangedEventHandler>(
                _dataSync, nameof(INotifyPropertyChanged.PropertyChanged), OnTrackerPropertyChanged);

            // Sets the initial state from current values, because sources that are already running
            // raise no event for it.
            RefreshStatus();
        }

        /// <summary>
        /// VotingMonitorEngine を StatusBarViewModel に接続する入口。
        /// 1 度だけ呼び出し、以降は監視状態の変化に応じて IsVotingModeActive / VotingModeStatusText が更新される。
        /// UI スレッド外からの状態変更通知は IDispatcher.BeginInvoke でマーシャリングする。
        /// </summary>
        /// <param name="votingMonitorEngine">接続する VotingMonitorEngine インスタンス</param>
        /// <exception cref="InvalidOperationException">既に AttachVotingMonitor が呼ばれていた場合</exception>
        public void AttachVotingMonitor(GalreMex.Services.Voting.VotingMonitorEngine votingMonitorEngine)
        {
            ArgumentNullException.ThrowIfNull(votingMonitorEngine);
            // A second attach is rejected, because the subscriptions below would be added again
            // and every event would be handled twice.
            if (_votingMonitorEngine is not null)
            {
                throw new InvalidOperationException("VotingMonitorEngine は既に接続済みです。AttachVotingMonitor は VM のライフタイム中に一度だけ呼び出してください。");
            }
            // The field is assigned before subscribing, so a handler that runs at once already
            // finds the engine.
            _votingMonitorEngine = votingMonitorEngine;
            _subscriptions.Subscribe<GalreMex.Services.Voting.VotingMonitorEngine>(
                _votingMonitorEngine, nameof(GalreMex.Services.Voting.VotingMonitorEngine.ConfirmedModeChanged), OnVotingMonitorEngineChanged);
            _subscriptions.Subscribe<GalreMex.Services.Voting.VotingMonitorEngine>(
                _votingMonitorEngine, nameof(GalreMex.Services.Voting.VotingMonitorEngine.MonitorStatusChanged), OnVotingMonitorEngineChanged);
            // Shows the engine's current state right away instead of waiting for its next event.
            RefreshVotingModeStatus();
        }

        private void OnVotingMonitorEngineChanged(object? sender, EventArgs e)
        {
            // UI スレッド外からの通知に備えて Dispatcher チェック + marshal パターンで防御する。
            if (_dispatcher.CheckAccess())
            {
                RefreshVotingModeStatus();
            }
            else
            {
                // BeginInvoke queues the refresh without blocking the raising thread, so the text
                // is read from the engine when the UI thread runs it, not when the event was
                // raised.
                _dispatcher.BeginInvoke(() => RefreshVotingModeStatus());
            }
        }

        private void RefreshVotingModeStatus()
        {
            // A missing engine and a stopped monitor give the same result: the stopped text and
            // IsVotingModeActive set to false.
            if (_votingMonitorEngine is null || !_votingMonitorEngine.IsVotingMonitoringActive)
            {
                VotingModeStatusText = "自動投票: 停止中";
                IsVotingModeActive = false;
                return;
            }

            string modeText = _votingMonitorEngine.IsFullAutoModeActive ? "全自動" : "半自動";
            // The three counts go into the text in tuple order. For example, full-auto mode with
            // (2, 3, 1) gives "自動投票: 全自動 投票待機中 2 / 投票対象 3 / 予測待機中 1".
            var (stalled, pending, preparation) = _votingMonitorEngine.GetStatusBreakdown();
            string statusText = $"自動投票: {modeText} 投票待機中 {stalled} / 投票対象 {pending} / 予測待機中 {preparation}";

            // 自動投票を見送ったレース数があれば UI に反映する
            int skippedCount = _votingMonitorEngine.GetAutoVoteSkippedRaceCount();
            // The skipped part is added only for a positive count; with 4 skipped races the
            // example above ends in " / 自動投票見送り 4", and with 0 it stays as it is.
            if (skippedCount > 0)
            {
                statusText += $" / 自動投票見送り {skippedCount}";
            }

            VotingModeStatusText = statusText;
            IsVotingModeActive = true;
        }

        private void OnTrackerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the listed properties of each source trigger a refresh; changes to any other
            // property are ignored.
            bool shouldRefresh = false;

            if (sender is ITrainingOrchestrator && e.PropertyName == nameof(ITrainingOrchestrator.IsTraining))
            {
                shouldRefresh = true;
            }
            else if (sender is ITrainingProgressTracker && (e.PropertyName == nameof(ITrainingProgressTracker.ProgressMessage) || e.PropertyName == nameof(ITrainingProgressTracker.ProgressPercent)))
            {
                shouldRefresh = true;
            }
            else if (sender is DatasetGenerationManager && (e.PropertyName == nameof(DatasetGenerationManager.IsGeneratingDataset) || e.PropertyName == nameof(DatasetGenerationManager.DatasetProgressMessage) || e.PropertyName == nameof(DatasetGenerationManager.DatasetProgressPercent)))
            {
                shouldRefresh = true;
            }
            else if (sender is GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker && (e.PropertyName == nameof(GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker.IsRunning) || e.PropertyName == nameof(GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker.ProgressMessage) || e.PropertyName == nameof(GalreMex.ViewModels.Backtest.Components.BacktestProgressTracker.ProgressPercentage)))
            {
                shouldRefresh = true;
            }
            else if (sender is GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker && (e.PropertyName == nameof(GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker.IsRunning) || e.PropertyName == nameof(GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker.ProgressMessage) || e.PropertyName == nameof(GalreMex.ViewModels.Win5Backtest.Components.Win5BacktestProgressTracker.ProgressPercentage)))
            {
                shouldRefresh = true;
            }
            else if (sender is DataSyncViewModel && (e.PropertyName == nameof(DataSyncViewModel.IsSyncing) || e.PropertyName == "StatusMessage"))
            {
                // Data sync is matched on its IsSyncing and StatusMessage properties; the second
                // is compared as a string literal.
                shouldRefresh = true;
            }

            if (shouldRefresh)
            {
                // Events may be raised on a worker thread, and the bound properties must be set on
                // the UI thread. This uses the same check-and-marshal pattern as
                // OnVotingMonitorEngineChanged.
                if (_dispatcher.CheckAccess())
                {
                    RefreshStatus();
                }
                else
                {
                    // The refresh rereads every source, so any number of queued refreshes ends in
                    // a status that matches the latest values.
                    _dispatcher.BeginInvoke(() => RefreshStatus());
                }
            }
        }

        /// <summary>
        /// Shows only the first active source, in priority order. If training and data sync both
        /// run, the training message and percent are shown and the sync message is hidden until
        /// training ends.
        /// </summary>
        private void RefreshStatus()
        {
            // 優先順：学習 > データセット生成 > バックテスト > WIN5バックテスト > データ同期 > 通常
            if (_trainingOrchestrator.IsTraining)
            {
                // Percentage values from each source are passed through unchanged; no scaling or
                // clamping is done here.
                StatusMessage = _trainingProgress.ProgressMessage;
                ProgressPercent = _trainingProgress.ProgressPercent;
                IsProgressVisible = true;
                IsIndeterminate = false;
            }
            else if (_datasetGeneration.IsGeneratingDataset)
            {
                StatusMessage = _datasetGeneration.DatasetProgressMessage;
                ProgressPercent = _datasetGeneration.DatasetProgressPercent;
                IsProgressVisible = true;
                IsIndeterminate = false;
            }
            else if (_backtestProgress.IsRunning)
            {
                StatusMessage = _backtestProgress.ProgressMessage;
                ProgressPercent = _backtestProgress.ProgressPercentage;
                IsProgressVisible = true;
                IsIndeterminate = false;
            }
            else if (_win5BacktestProgress.IsRunning)
            {
                StatusMessage = _win5BacktestProgress.ProgressMessage;
                ProgressPercent = _win5BacktestProgress.ProgressPercentage;
                IsProgressVisible = true;
                IsIndeterminate = false;
            }
            else if (_dataSync.IsSyncing)
            {
                // Data sync provides no percentage, so the bar is shown as indeterminate with the
                // percent held at 0.
                StatusMessage = _dataSync.StatusMessage;
                ProgressPercent = 0;
                IsProgressVisible = true;
                IsIndeterminate = true;
            }
            else
            {
                // When idle, the bar is hidden but the last data sync message is still shown as
                // the status text.
                StatusMessage = _dataSync.StatusMessage;
                ProgressPercent = 0;
                IsProgressVisible = false;
                IsIndeterminate = false;
            }
        }

        public void Dispose()
        {
            // Subscriptions to the sources and to any attached voting engine are released through
            // the manager; the injected objects themselves are not disposed here.
            _subscriptions.Dispose();
        }
    }
}
