/*
 * Builds the main window's view model from the tab view models it is given and from services
 * looked up in the app's service provider. When a key service is missing, it builds a fallback and
 * logs a warning instead of failing. The constructor wires the view models together and subscribes
 * to maintenance and dataset-generation changes. SetDialogCoordinator can run only once, and it
 * does the rest of the wiring: it starts the sync-status check, the tab initialization and the
 * session restore without awaiting them. Requests raised by child view models are routed to the
 * dialog coordinator, and a finished sync refreshes the year list and each tab's races.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.ComBridge;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.License;
using GalreMex.Services.Prediction;
using GalreMex.Services.Settings;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.ViewModels.Announcements;
using GalreMex.ViewModels.Backtest;
using GalreMex.ViewModels.DataSync;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.Ipat;
using GalreMex.ViewModels.License;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Voting;
using GalreMex.ViewModels.Win5;
using GalreMex.ViewModels.Win5Backtest;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace GalreMex.ViewModels;

/// <summary>
/// アプリケーションメインウィンドウの ViewModel
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Required: the constructor throws ArgumentNullException when it is null. Services may itself
    /// be null, so every lookup uses ?. and then yields null instead of throwing.
    /// </summary>
    private readonly IAppContext _appContext;
    /// <summary>
    /// Marshals maintenance notifications, which can arrive off the UI thread, onto the dispatcher
    /// before they touch bound state or dialogs.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Optional. When it is null, IsUnderMaintenance stays false and no maintenance handler is ever
    /// attached or detached.
    /// </summary>
    private readonly MaintenanceState? _maintenanceState;
    /// <summary>
    /// Kept so ShowSettings can tell the shared gate source that the purchase-simulator unlock
    /// state may have changed. It is null when not registered, and the notify call is then skipped.
    /// </summary>
    private readonly VotingGateSource? _votingGateSource;
    /// <summary>
    /// Holds the startup and refresh delegates. It is either passed to the internal constructor or
    /// built there from the tab view models' own methods.
    /// </summary>
    private readonly MainWindowChildLifecycle _childLifecycle;
    /// <summary>
    /// Null until SetDialogCoordinator runs, and set at most once. Handlers that dereference it
    /// with ! are subscribed only inside SetDialogCoordinator, after the assignment, so they never
    /// run while it is null.
    /// </summary>
    private IDialogCoordinator? _dialogCoordinator;
    /// <summary>
    /// Non-null only when the constructor had to build its own VotingMonitorEngine because none was
    /// registered. Dispose releases only this instance; a registered engine is not disposed here.
    /// </summary>
    private readonly VotingMonitorEngine? _ownedVotingMonitorEngine;

    /// <summary>
    /// Seeded in the constructor through the backing field as the app name, a space and the
    /// version, so no change notification fires during construction.
    /// </summary>
    [ObservableProperty]
    private string _versionInfo;

    /// <summary>
    /// Mirrors MaintenanceState.IsUnderMaintenance. It is copied once at construction, then updated
    /// on the dispatcher by OnMaintenanceStatePropertyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isUnderMaintenance;

    /// <summary>
    /// Both are set once in the constructor. WindowTitle carries the review-mode note only when
    /// FeatureGate.IsReviewMode is true.
    /// </summary>
    public string Version { get; }
    public string WindowTitle { get; }

    /// <summary>
    /// 表示専用モード（JRAVAN 審査用モード）時のウィンドウタイトルを組み立てる
    /// </summary>
    internal static string BuildWindowTitle(bool isReviewMode)
        => isReviewMode ? "おうち de AI競馬（JRAVAN審査用モード）" : "おうち de AI競馬";

    public RaceDataBrowserViewModel RaceDataBrowser { get; }
    public DataSyncViewModel DataSync { get; }
    #region Announcements

    /// <summary>
    /// お知らせバー (<c>AnnouncementBar.xaml</c>) の表示モデル群。
    /// </summary>
    public ObservableCollection<AnnouncementBannerViewModel> Announcements { get; } = new();

    /// <summary>
    /// Every event subscription this view model makes, except the two on MaintenanceState, goes
    /// through this manager, so the single _subscriptions.Dispose call in Dispose releases them
    /// all.
    /// </summary>
    private readonly Infrastructure.EventSubscriptionManager _subscriptions = new();

    #endregion

    public DatasetGenerationManager DatasetGeneration { get; }
    public FeatureListTabViewModel FeatureListTabViewModel { get; }
    public TrainingTabViewModel TrainingTabViewModel { get; }
    public BacktestTabViewModel BacktestTabViewModel { get; }
    public PredictionTabViewModel PredictionTabViewModel { get; }
    public Win5TabViewModel Win5TabViewModel { get; }
    public Win5BacktestTabViewModel Win5BacktestTabViewModel { get; }
    public StatusBarViewModel StatusBar { get; }

    /// <summary>
    /// ライセンスモーダル ViewModel
    /// </summary>
    public LicenseViewModel License { get; }

    /// <summary>
    /// Feature Gate サービス
    /// 有料機能のアクセス制御を行う
    /// </summary>
    public IFeatureGateService FeatureGate { get; }

    /// <summary>
    /// IPAT 連携 ViewModel
    /// </summary>
    public IpatTabViewModel Ipat { get; }

    public AutoVotingTabViewModel AutoVotingTabViewModel { get; }

    /// <summary>
    /// Forwards to the internal constructor with a null child lifecycle, so the default lifecycle
    /// built from the given tab view models is used.
    /// </summary>
    public MainWindowViewModel(
        IAppContext appContext,
        RaceDataBrowserViewModel raceDataBrowser,
        DataSyncViewModel dataSync,
        DatasetGenerationManager datasetGeneration,
        FeatureListTabViewModel featureListTabViewModel,
        TrainingTabViewModel trainingTabViewModel,
        BacktestTabViewModel backtestTabViewModel,
        PredictionTabViewModel predictionTabViewModel,
        Win5TabViewModel win5TabViewModel,
        Win5BacktestTabViewModel win5BacktestTabViewModel,
        IDispatcher dispatcher,
        IFeatureGateService? featureGate = null,
        MaintenanceState? maintenanceState = null)
        : this(appContext, raceDataBrowser, dataSync, datasetGeneration, featureListTabViewModel, trainingTabViewModel, backtestTabViewModel, predictionTabViewModel, win5TabViewModel, win5BacktestTabViewModel, dispatcher, null, featureGate, maintenanceState)
    {
    }

    /// <summary>
    /// Order matters here. FeatureGate is resolved before WindowTitle, Ipat and
    /// AutoVotingTabViewModel read it, and StatusBar exists before the voting monitor is attached
    /// to it. Services missing from the provider become null or fallback objects, so startup does
    /// not fail.
    /// </summary>
    internal MainWindowViewModel(
        IAppContext appContext,
        RaceDataBrowserViewModel raceDataBrowser,
        DataSyncViewModel dataSync,
        DatasetGenerationManager datasetGeneration,
        FeatureListTabViewModel featureListTabViewModel,
        TrainingTabViewModel trainingTabViewModel,
        BacktestTabViewModel backtestTabViewModel,
        PredictionTabViewModel predictionTabViewModel,
        Win5TabViewModel win5TabViewModel,
        Win5BacktestTabViewModel win5BacktestTabViewModel,
        IDispatcher dispatcher,
        MainWindowChildLifecycle? childLifecycle,
        IFeatureGateService? featureGate = null,
        MaintenanceState? maintenanceState = null)
    {
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _maintenanceState = maintenanceState;

        // The handler is attached before the current value is copied, so the property reflects the
        // state from construction onward.
        if (_maintenanceState is not null)
        {
            _maintenanceState.PropertyChanged += OnMaintenanceStatePropertyChanged;
            IsUnderMaintenance = _maintenanceState.IsUnderMaintenance;
        }

        RaceDataBrowser = raceDataBrowser;
        DataSync = dataSync;
        DatasetGeneration = datasetGeneration;
        FeatureListTabViewModel = featureListTabViewModel;
        TrainingTabViewModel = trainingTabViewModel;
        BacktestTabViewModel = backtestTabViewModel;
        PredictionTabViewModel = predictionTabViewModel;
        Win5TabViewModel = win5TabViewModel;
        Win5BacktestTabViewModel = win5BacktestTabViewModel;

        // Without an injected gate, a new FeatureGateService is created. Dispose disposes the
        // gate, injected or not, whenever it implements IDisposable.
        FeatureGate = featureGate ?? new FeatureGateService();

        Version = _appContext.Version;
        _versionInfo = "おうち de AI競馬 " + _appContext.Version;

        // 表示専用モード（JRAVAN 審査用モード）の場合はウィンドウタイトルに注記を付ける
        WindowTitle = BuildWindowTitle(FeatureGate.IsReviewMode);

        // Both backtest tabs are initialized here, before their Progress objects are handed to the
        // StatusBar below.
        BacktestTabViewModel.Initialize();
        Win5BacktestTabViewModel.Initialize();

        // Initialize status bar
        StatusBar = new StatusBarViewModel(
            DataSync,
            TrainingTabViewModel.Orchestrator,
            TrainingTabViewModel.Progress,
            DatasetGeneration,
            BacktestTabViewModel.Progress,
            Win5BacktestTabViewModel.Progress,
            dispatcher);

        // If LicenseSettings is not registered, the license view model receives a null web base
        // URL.
        var licenseSettingsForLicense = _appContext.Services?.GetService(typeof(LicenseSettings)) as LicenseSettings;
        License = new LicenseViewModel(_appContext, licenseSettingsForLicense?.WebBaseUrl);

        // --- IPAT 連携 ViewModel ---
        var appSettingsForVoting = _appContext.Services?.GetService(typeof(AppSettings)) as AppSettings;
        // Fills in a missing Voting section on the shared AppSettings, so Ipat, the fallback
        // engine's settings provider and AutoVotingTabViewModel all see one VotingSettings object.
        // If AppSettings itself is missing, Ipat gets a detached new VotingSettings, and the
        // provider lambda returns null.
        if (appSettingsForVoting != null && appSettingsForVoting.Voting == null)
        {
            appSettingsForVoting.Voting = new VotingSettings();
        }

        // Each of these lookups may yield null. The values are passed on unchanged; only the vote
        // history store gets a substitute, and only when the fallback engine is built.
        var ipatCredentialStore = _appContext.Services?.GetService(typeof(Nordatra.Ipat.IIpatCredentialStore)) as Nordatra.Ipat.IIpatCredentialStore;
        var depositService = _appContext.Services?.GetService(typeof(Nordatra.Ipat.IIpatDepositService)) as Nordatra.Ipat.IIpatDepositService;
        var depositHistoryStore = _appContext.Services?.GetService(typeof(Nordatra.Ipat.DepositHistoryStore)) as Nordatra.Ipat.DepositHistoryStore;
        var votingService = _appContext.Services?.GetService(typeof(Nordatra.Ipat.IIpatVotingService)) as Nordatra.Ipat.IIpatVotingService;
        var voteHistoryStore = _appContext.Services?.GetService(typeof(Nordatra.Ipat.VoteHistoryStore)) as Nordatra.Ipat.VoteHistoryStore;

        // 購入シミュレーター機能の解放状態を DI の共有インスタンスへ伝え直す bridge。
        var votingGateSource = _appContext.Services?.GetService(typeof(VotingGateSource)) as VotingGateSource;
        _votingGateSource = votingGateSource;

        // Ipat receives FeatureGate and the gate source, and ShowSettings later asks it to
        // recompute its gate state.
        Ipat = new IpatTabViewModel(
            appSettingsForVoting?.Voting ?? new VotingSettings(),
            ipatCredentialStore, depositService, depositHistoryStore,
            votingService, voteHistoryStore,
            votingGateSource: votingGateSource,
            featureGate: FeatureGate, dispatcher: _dispatcher);

        // --- 自動投票タブ。 VotingMonitorEngine は DI の共有インスタンスを使い、
        // 未登録の場合のみ自前で縮退インスタンスを構築する。
        var votingMonitorEngine = _appContext.Services?.GetService(typeof(VotingMonitorEngine)) as VotingMonitorEngine;
        // With no registered engine, a local one is built from the voting service (possibly null),
        // the registered history store or a new one constructed with a null argument, the
        // maintenance state, and a confirmation presenter on the prediction tab's window factory.
        if (votingMonitorEngine is null)
        {
            Serilog.Log.Warning("[MainWindowViewModel] VotingMonitorEngine が DI 未登録のため、自動投票タブ専属の縮退インスタンスを構築しました。手動投票の確認画面と別インスタンスになり得ます (#1689)。");
            votingMonitorEngine = new VotingMonitorEngine(
                votingService,
                voteHistoryStore ?? new Nordatra.Ipat.VoteHistoryStore(null),
                maintenanceState,
                new VoteConfirmationPresenter(predictionTabViewModel.WindowFactory),
                new HorseExclusionMemory(),
                votingSettingsProvider: () => appSettingsForVoting?.Voting);

            // Recorded so that Dispose releases the engine this view model created.
            _ownedVotingMonitorEngine = votingMonitorEngine;
        }

        // The status bar follows whichever engine the automatic voting tab uses, shared or local.
        StatusBar.AttachVotingMonitor(votingMonitorEngine);

        var rcvnSyncService = _appContext.Services?.GetService(typeof(IRcvnSyncService)) as IRcvnSyncService;
        var predictionService = _appContext.Services?.GetService(typeof(IPredictionService)) as IPredictionService;
        var modelStorageService = _appContext.Services?.GetService(typeof(IModelStorageService)) as IModelStorageService;
        var predictionExecutionGate = _appContext.Services?.GetService(typeof(PredictionExecutionGate)) as PredictionExecutionGate;
        var deviceSelectionService = _appContext.Services?.GetService(typeof(IDeviceSelectionService)) as IDeviceSelectionService;
        var dialogService = _appContext.Services?.GetService(typeof(IDialogService)) as IDialogService;
        var modelSelectionStore = _appContext.Services?.GetService(typeof(IModelSelectionStore)) as IModelSelectionStore;
        var modelCatalog = _appContext.Services?.GetService(typeof(IModelCatalog)) as IModelCatalog;

        // 未登録のサービスは縮退実装で補い、起動不能より縮退ログを優先する
        if (rcvnSyncService is null || predictionService is null || modelStorageService is null)
        {
            Serilog.Log.Warning("[MainWindowViewModel] IRcvnSyncService/IPredictionService/IModelStorageService のいずれかが DI 未登録のため、自動投票タブは縮退実装 (レース一覧・予測は常に空) で構築します (#1689)。");
            // ??= replaces only the services that are missing. For example, if only
            // predictionService is unregistered, it alone becomes the null implementation, and the
            // registered sync and storage services are kept.
            rcvnSyncService ??= NullVotingDataServices.RcvnSyncService;
            predictionService ??= NullVotingDataServices.PredictionService;
            modelStorageService ??= NullVotingDataServices.ModelStorageService;
        }

        // Optional dependencies such as the execution gate, device selection, dialog service,
        // model store and catalog are passed even when their lookups returned null.
        AutoVotingTabViewModel = new AutoVotingTabViewModel(
            votingMonitorEngine,
            rcvnSyncService,
            predictionService,
            modelStorageService,
            dispatcher,
            votingService,
            ipatCredentialStore,
            FeatureGate,
            _appContext,
            appSettingsForVoting,
            executionGate: predictionExecutionGate,
            maintenanceState: maintenanceState,
            deviceSelectionService: deviceSelectionService,
            dialogService: dialogService,
            voteHistoryStore: voteHistoryStore,
            modelSelectionStore: modelSelectionStore,
            windowFactory: predictionTabViewModel.WindowFactory,
            modelCatalog: modelCatalog,
            jvLinkAvailability: _appContext.Services?.GetService(typeof(IJvLinkAvailability)) as IJvLinkAvailability,
            votingGateSource: votingGateSource,
            manualVoteDisclaimerState: _appContext.Services?.GetService(typeof(ManualVoteDisclaimerState)) as ManualVoteDisclaimerState);

        // The delegates are bound to the current tab view model instances, so the lifecycle calls
        // back into these exact objects at startup and after each sync.
        _childLifecycle = childLifecycle ?? new MainWindowChildLifecycle(
            PredictionTabViewModel.InitializeAsync,
            Win5TabViewModel.InitializeAsync,
            AutoVotingTabViewModel.InitializeAsync,
            RaceDataBrowser.LoadAvailableYears,
            PredictionTabViewModel.RefreshRacesAsync,
            Win5TabViewModel.RefreshRacesAsync,
            AutoVotingTabViewModel.RefreshRacesAsync);

        // Subscribed in the constructor rather than in SetDialogCoordinator, so
        // OpenWizardCommand's enabled state tracks IsGeneratingDataset from the start.
        _subscriptions.Subscribe<DatasetGenerationManager, PropertyChangedEventHandler>(
            datasetGeneration, nameof(DatasetGenerationManager.PropertyChanged), OnDatasetGenerationPropertyChanged);
    }

    #region MainView.xaml.cs から移動されたイベントハンドラロジック

    /// <summary>
    /// A second call throws InvalidOperationException before anything changes. A null argument
    /// throws ArgumentNullException and leaves the coordinator unset, so a later valid call still
    /// succeeds.
    /// </summary>
    public void SetDialogCoordinator(IDialogCoordinator dialogCoordinator)
    {
        if (_dialogCoordinator is not null)
            throw new InvalidOperationException("DialogCoordinator is already set. It can only be set once.");

        // The coordinator is stored, handed to DataSync, and SyncCompleted is subscribed before
        // the sync-status check starts. That way a completion raised by the check reaches
        // OnSyncCompleted.
        _dialogCoordinator = dialogCoordinator ?? throw new ArgumentNullException(nameof(dialogCoordinator));

        // 必要な ViewModel へ DialogCoordinator を注入する
        DataSync.SetUserInteraction(dialogCoordinator);

        // ViewModel の統合処理
        _subscriptions.SubscribeAction<DataSyncViewModel>(
            DataSync, nameof(DataSyncViewModel.SyncCompleted), OnSyncCompleted);

        // 起動時の同期状況確認。セットアップ済みなら SyncCompleted で DB にある年をデータ閲覧に並べる。
        Infrastructure.TaskExtensions.SafeFireAndForget(DataSync.CheckSyncStatusCommand.ExecuteAsync(null), "MainWindowViewModel");

        // 各タブの非同期初期化を開始する（例外はロギングされる）
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.InitializePredictionAsync(), "MainWindowViewModel");
        // None of these tasks is awaited, so they run concurrently and this method returns before
        // any of them finishes.
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.InitializeWin5Async(), "MainWindowViewModel");
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.InitializeAutoVotingAsync(), "MainWindowViewModel");

        // ライセンスセッションの復元を試行する。
        Infrastructure.TaskExtensions.SafeFireAndForget(License.TryRestoreSessionAsync(), "MainWindowViewModel");

        // The message, viewer, folder and wizard requests are subscribed only here, after the
        // coordinator is set, which is why their handlers can use ! on it.
        _subscriptions.SubscribeAction<Win5TabViewModel, string, string>(
            Win5TabViewModel, nameof(Win5TabViewModel.ShowMessageRequest), OnWin5ShowMessage);

        _subscriptions.SubscribeAction<DatasetGenerationManager, string, string>(
            DatasetGeneration, nameof(DatasetGenerationManager.ShowMessageRequest), OnDatasetShowMessage);

        // The dataset manager and the training tab share one viewer handler, so both open the
        // dataset viewer the same way.
        _subscriptions.SubscribeAction<DatasetGenerationManager, string>(
            DatasetGeneration, nameof(DatasetGenerationManager.ShowDatasetViewerRequest), OnShowDatasetViewerRequest);

        _subscriptions.SubscribeAction<TrainingTabViewModel, string>(
            TrainingTabViewModel, nameof(TrainingTabViewModel.ShowDatasetViewerRequest), OnShowDatasetViewerRequest);

        // This event is typed as Func, so the handler's return value, the folder the dialog
        // yields, goes straight back to the DatasetGenerationManager that raised it.
        _subscriptions.Subscribe<DatasetGenerationManager, Func<string, string>>(
            DatasetGeneration, nameof(DatasetGenerationManager.RequestFolderSelection), OnRequestFolderSelection);

        _subscriptions.SubscribeAction<DatasetGenerationManager, OaiDataMetadata>(
            DatasetGeneration, nameof(DatasetGenerationManager.ShowRegenerateWizardRequest), OnShowRegenerateWizardRequest);

        // 自動メンテナンス遷移を警告ダイアログで可視化する。
        if (_maintenanceState is not null)
        {
            // Attached here rather than in the constructor because the handler shows a dialog.
            // Dispose detaches it unconditionally, and removing a handler that was never added has
            // no effect.
            _maintenanceState.MaintenanceEntered += OnMaintenanceEntered;
        }
    }

    /// <summary>
    /// The year list is loaded synchronously first. The three race refreshes are then started
    /// without waiting for one another.
    /// </summary>
    private void OnSyncCompleted()
    {
        _childLifecycle.LoadAvailableYears();
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.RefreshPredictionRacesAsync(), "MainWindowViewModel");
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.RefreshWin5RacesAsync(), "MainWindowViewModel");
        Infrastructure.TaskExtensions.SafeFireAndForget(_childLifecycle.RefreshAutoVotingRacesAsync(), "MainWindowViewModel");
    }

    private void OnWin5ShowMessage(string msg, string title)
    {
        // The coordinator is non-null here because this handler is subscribed only inside
        // SetDialogCoordinator.
        _dialogCoordinator!.ShowMessage(msg, title);
    }

    /// <summary>
    /// Attached only in SetDialogCoordinator. Dispatcher.Invoke runs the dialog on the UI thread
    /// whatever thread raised the event.
    /// </summary>
    private void OnMaintenanceEntered(object? sender, MaintenanceStateChangedEventArgs e)
    {
        // UIスレッド以外からも呼ばれうるため、ディスパッチャへ委譲する。
        _dispatcher.Invoke(() => _dialogCoordinator?.ShowMaintenanceMessage(
            "ただいま JRA-VAN がメンテナンス中です。データの自動更新を一時停止しています。時間をおいて再度お試しください。",
            "メンテナンス中"));
    }

    /// <summary>
    /// メンテナンス状態の変更をディスパッチャ経由で <see cref="IsUnderMaintenance"/> に反映する。
    /// </summary>
    private void OnMaintenanceStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on MaintenanceState are ignored.
        if (e.PropertyName != nameof(MaintenanceState.IsUnderMaintenance))
        {
            return;
        }

        // The ! holds because this handler is attached only when _maintenanceState is non-null.
        _dispatcher.Invoke(() => IsUnderMaintenance = _maintenanceState!.IsUnderMaintenance);
    }

    private void OnDatasetShowMessage(string msg, string title)
    {
        _dialogCoordinator!.ShowMessage(msg, title);
    }

    private void OnShowDatasetViewerRequest(string path)
    {
        _dialogCoordinator!.ShowDatasetViewer(path);
    }

    /// <summary>
    /// Whatever the folder dialog returns is passed through unchanged as the event's result.
    /// </summary>
    private string? OnRequestFolderSelection(string folderName)
    {
        return _dialogCoordinator!.ShowFolderSelectionDialog(folderName);
    }

    private void OnShowRegenerateWizardRequest(OaiDataMetadata metadata)
    {
        // The handler must return void, so the async wizard flow is started without awaiting.
        Infrastructure.TaskExtensions.SafeFireAndForget(ShowRegenerateWizardAsync(metadata), "MainWindowViewModel.OnShowRegenerateWizardRequest");
    }

    private async Task ShowRegenerateWizardAsync(OaiDataMetadata metadata)
    {
        if (_dialogCoordinator is null) return;

        var wizardResult = await _dialogCoordinator.ShowRegenerateWizardDialogAsync(metadata);
        // Generation starts only when the wizard reports Completed and supplies a Config. A null
        // result, an incomplete result or a missing Config does nothing.
        if (wizardResult?.Completed == true && wizardResult.Config != null)
        {
            await DatasetGeneration.GenerateDatasetAsync(wizardResult.Config);
        }
    }

    private void OnDatasetGenerationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsGeneratingDataset affects the wizard command, so other property changes are
        // ignored.
        if (e.PropertyName == nameof(DatasetGenerationManager.IsGeneratingDataset))
        {
            OpenWizardCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The generated OpenWizardCommand is disabled while a dataset is being generated. It follows
    /// the same completion rule as the regenerate wizard.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenWizard))]
    private async Task OpenWizardAsync()
    {
        if (_dialogCoordinator is null) return;

        var wizardResult = await _dialogCoordinator.ShowWizardDialogAsync();
        if (wizardResult?.Completed == true && wizardResult.Config != null)
        {
            await DatasetGeneration.GenerateDatasetAsync(wizardResult.Config);
        }
    }

    private bool CanOpenWizard() => !DatasetGeneration.IsGeneratingDataset;

    [RelayCommand]
    private void ShowAbout()
    {
        // JvLinkCoreClient is looked up on each call. When it is not registered, a null route is
        // passed to Format, and with no coordinator nothing is shown.
        _dialogCoordinator?.ShowAboutDialog(
            Version,
            ComBridgeRouteDisplay.Format(
                (_appContext.Services?.GetService(typeof(JvLinkCoreClient)) as JvLinkCoreClient)
                    ?.SelectedComBridgeRoute));
    }

    /// <summary>
    /// JV-Link が利用できない場合の通知。利用可能な場合や未登録の場合は null。
    /// </summary>
    public JvLinkUnavailableNotice? JvLinkUnavailableNotice =>
        (_appContext.Services?.GetService(typeof(IJvLinkAvailability)) as IJvLinkAvailability)?.UnavailableNotice;

    /// <summary>
    /// JV-Link 利用不可時の設定導線。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenJvLinkSettings))]
    private async Task OpenJvLinkSettingsAsync()
    {
        // Returns quietly when there is no notice or the notice has no error code.
        var notice = JvLinkUnavailableNotice;
        if (notice?.ErrorCode is not { } errorCode) return;

        // A missing prompt service is logged and the command ends without showing anything.
        if (_appContext.Services?.GetService(typeof(IJvLinkErrorPrompt)) is not IJvLinkErrorPrompt prompt)
        {
            Serilog.Log.Warning("[MainWindowViewModel] IJvLinkErrorPrompt が DI 未登録のため設定導線を開けません");
            return;
        }

        await prompt.ShowAsync(errorCode, notice.Reason);
    }

    /// <summary>
    /// Read fresh from the availability service each time the command's CanExecute is queried.
    /// </summary>
    private bool CanOpenJvLinkSettings() => JvLinkUnavailableNotice?.CanOpenSettings == true;

    [RelayCommand]
    private void ShowHelp()
    {
        // Does nothing while no dialog coordinator is set.
        _dialogCoordinator?.ShowHelpWindow();
    }

    [RelayCommand]
    private void ShowFeedback()
    {
        _dialogCoordinator?.ShowFeedbackWindow();
    }

    #endregion

    /// <summary>
    /// When the settings window returns AppShuttingDown, the method stops. For any other outcome,
    /// and also when no coordinator is set (null compared with AppShuttingDown is false), every tab
    /// re-reads its gate state and runtime availability.
    /// </summary>
    [RelayCommand]
    private void ShowSettings()
    {
        // 設定画面での変更を各タブへ即時反映する。
        if (_dialogCoordinator?.ShowSettingsWindow() == SettingsWindowOutcome.AppShuttingDown)
        {
            // アプリ終了中は再反映しない。
            return;
        }

        // Each selector and gate re-reads availability so that settings changed in the window
        // apply to the open tabs.
        AutoVotingTabViewModel.RefreshGateState();
        PredictionTabViewModel.ModelSelector.RefreshRuntimeAvailability();
        AutoVotingTabViewModel.Workspace.ModelSelector.RefreshRuntimeAvailability();
        Win5TabViewModel.NoHorseWeightModelSelector.RefreshRuntimeAvailability();
        Win5BacktestTabViewModel.ModelSelector.RefreshRuntimeAvailability();
        TrainingTabViewModel.GpuSettings.RefreshRuntimeAvailability();
        // Ipat recomputes its gate before the shared gate source raises its change notification
        // below.
        Ipat.RefreshGateState();

        // 購入シミュレーター機能の解放状態の変化を通知する。
        _votingGateSource?.NotifyChanged();
    }

    /// <summary>
    /// Handlers on MaintenanceState are removed first, then all managed subscriptions, then the
    /// child view models.
    /// </summary>
    public void Dispose()
    {
        if (_maintenanceState is not null)
        {
            _maintenanceState.MaintenanceEntered -= OnMaintenanceEntered;
            _maintenanceState.PropertyChanged -= OnMaintenanceStatePropertyChanged;
        }

        _subscriptions.Dispose();
        DataSync.Dispose();
        License.Dispose();
        StatusBar.Dispose();
        DatasetGeneration.Dispose();
        TrainingTabViewModel.Dispose();
        BacktestTabViewModel.Dispose();
        Ipat.Dispose();
        AutoVotingTabViewModel.Dispose();
        // The locally built engine is disposed after AutoVotingTabViewModel, which was built on
        // it, has been disposed.
        _ownedVotingMonitorEngine?.Dispose();
        PredictionTabViewModel.Dispose();
        Win5TabViewModel.Dispose();
        Win5BacktestTabViewModel.Dispose();
        FeatureListTabViewModel.Dispose();

        // Dispose FeatureGate if it implements IDisposable
        if (FeatureGate is IDisposable disposableGate)
        {
            disposableGate.Dispose();
        }
    }
}
