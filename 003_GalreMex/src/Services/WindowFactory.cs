/*
 * Creates the app's windows, dialogs and view models, resolving dependencies from the injected
 * service provider and building some types directly with new. Setup dialogs receive display text
 * assembled from DataSyncOrchestrator.SetupDataSpecs and two static lookup tables declared at the
 * end of the class. Factories that load data during creation close the unshown window on failure
 * through CloseUnshownWindow before rethrowing. The transformed-data factory also disposes its
 * view model before rethrowing. The race schedule window stays linked to its
 * PredictionTabViewModel through an event handler that is attached when the window loads and
 * detached when it closes.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Trainers;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Feedback;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.FeatureList.Wizard;
using GalreMex.ViewModels.TransformedData;
using Nordatra.WpfFoundation.Views;
using Nordatra.WpfFoundation.ViewModels;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Settings;
using GalreMex.ViewModels.Shared;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Voting;
using GalreMex.ViewModels.Win5;
using GalreMex.ViewModels.License;
using GalreMex.ViewModels.Wizard;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Sync;
using GalreMex.Services.Training;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Views;
using GalreMex.Views.Backtest;
using GalreMex.Views.Feedback;
using GalreMex.Views.FeatureList;
using GalreMex.Views.FeatureList.Wizard;
using GalreMex.Views.HorseDetail;
using GalreMex.Views.Help;
using GalreMex.Views.License;
using GalreMex.Views.Win5;
using GalreMex.Views.Prediction;
using GalreMex.Views.Shared;
using GalreMex.Views.Training;
using GalreMex.Views.TransformedData;
using GalreMex.Views.Voting;
using GalreMex.Views.Wizard;
using Serilog;

namespace GalreMex.Services;

/// <summary>
/// ウィンドウファクトリーの実装
/// </summary>
public class WindowFactory : IWindowFactory
{
    /// <summary>
    /// The only shared state; every Create method that needs a service resolves it from here at
    /// call time. Whether a call gets a fresh instance therefore depends on how each type is
    /// registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="serviceProvider">サービスプロバイダー</param>
    public WindowFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// 実行詳細ダイアログを作成する
    /// </summary>
    /// <param name="run">実行情報</param>
    /// <returns>実行詳細ダイアログ</returns>
    public RunDetailDialog CreateRunDetailDialog(Run run)
    {
        // Built directly, without the container.
        return new RunDetailDialog(run);
    }

    /// <summary>
    /// 実験管理ウィンドウを作成する
    /// </summary>
    /// <param name="viewModel">学習タブのViewModel</param>
    /// <returns>実験管理ウィンドウ</returns>
    public Window CreateExperimentManagerWindow(TrainingTabViewModel viewModel)
    {
        return new ExperimentManagerWindow(viewModel);
    }

    /// <summary>
    /// 期待値による戦略追加ダイアログを作成する
    /// </summary>
    /// <returns>期待値による戦略追加ダイアログ</returns>
    public AddExpectedValueStrategyDialog CreateAddExpectedValueStrategyDialog()
    {
        return new AddExpectedValueStrategyDialog();
    }

    /// <summary>
    /// ケリー基準による戦略追加ダイアログを作成する
    /// </summary>
    /// <returns>ケリー基準による戦略追加ダイアログ</returns>
    public AddKellyStrategyDialog CreateAddKellyStrategyDialog()
    {
        return new AddKellyStrategyDialog();
    }

    /// <summary>
    /// 取得開始年の選択ダイアログを作成する
    /// </summary>
    /// <returns>取得開始年の選択ダイアログ</returns>
    public SetupYearSelectionDialog CreateSetupYearSelectionDialog()
    {
        // The text is filled in only when the resolved dialog's DataContext is a
        // SetupYearSelectionDialogViewModel; otherwise the dialog is returned as resolved.
        var dialog = _serviceProvider.GetRequiredService<SetupYearSelectionDialog>();
        if (dialog.DataContext is SetupYearSelectionDialogViewModel vm)
        {
            // Produces a header line, a blank line and an intro line, followed by one bulleted
            // line per spec in SetupDataSpecs order, all joined with "\n".
            vm.DataSpecDescription = string.Join(
                "\n",
                new[]
                {
                    "西暦何年からデータを取得しますか？",
                    "",
                    "選択した年の1月1日から現在までのデータを取得します（種別により取得範囲が異なります）："
                }.Concat(DataSyncOrchestrator.SetupDataSpecs.Select(FormatSetupDataSpecItem)));
            vm.RecommendationText = "AI学習用データには5～10年分がおすすめです。";
        }
        return dialog;
    }

    /// <summary>
    /// 初回セットアップ後の保守用のデータ取込（年分）確認ダイアログを作成する
    /// </summary>
    /// <returns>初回セットアップ後の保守ダイアログ</returns>
    public SetupMaintenanceDialog CreateSetupMaintenanceDialog()
    {
        // Resolved from the container; the note is assigned only when the DataContext has the
        // expected view model type.
        var dialog = _serviceProvider.GetRequiredService<SetupMaintenanceDialog>();
        if (dialog.DataContext is SetupMaintenanceDialogViewModel vm)
        {
            // BuildYearScopeNote returns an empty string when no setup spec appears in
            // FromTimeIndependentScopes.
            vm.YearScopeNote = BuildYearScopeNote();
        }

        return dialog;
    }

    /// <summary>セットアップの対象データ種別1件の表示文を組み立てる。取得内容が既知なら補足を付ける。</summary>
    /// <param name="dataSpec">対象データ種別の仕様ID。</param>
    /// <returns>原文の名称（スペック名）に取得内容の補足を加えた1行。</returns>
    private static string FormatSetupDataSpecItem(string dataSpec)
    {
        // Falls back to the raw ID when no display name is known. The null-forgiving operator is
        // used because the out value is declared nullable even on success.
        var displayName = JvLinkWrapper.Contracts.Utils.JvDataDisplayNames.TryGetDataSpecName(dataSpec, out var name)
            ? name!
            : dataSpec;
        // A spec can collect a note from each table. DIFN is in both, so its line becomes
        // "・<name>（DIFN）：競走馬、騎手、調教師など / 開始年に依らず全件".
        var notes = new List<string>();
        if (SetupDataSpecContentNotes.TryGetValue(dataSpec, out var note))
        {
            notes.Add(note);
        }

        if (FromTimeIndependentScopes.TryGetValue(dataSpec, out var scope))
        {
            notes.Add("開始年に依らず" + scope);
        }

        // Without notes, the line is just the bullet, the name and the ID in brackets, with no
        // trailing colon.
        return notes.Count > 0
            ? $"・{displayName}（{dataSpec}）：{string.Join(" / ", notes)}"
            : $"・{displayName}（{dataSpec}）";
    }

    /// <summary>取得開始年が効かない端数項目を、取得範囲ごとに束ねた注記を組み立てる。</summary>
    /// <returns>注記文。該当する項目がなければ空文字列。</returns>
    private static string BuildYearScopeNote()
    {
        // A list of tuples rather than a dictionary, so groups keep the order in which their scope
        // text first appears among the specs.
        var groups = new List<(string Scope, List<string> Names)>();
        foreach (var dataSpec in DataSyncOrchestrator.SetupDataSpecs)
        {
            // Skips specs that the start year applies to, because only the exceptions are listed.
            if (FromTimeIndependentScopes.TryGetValue(dataSpec, out var scope) == false)
            {
                continue;
            }

            var displayName = JvLinkWrapper.Contracts.Utils.JvDataDisplayNames.TryGetDataSpecName(dataSpec, out var name)
                ? name!
                : dataSpec;
            // Find returns the default tuple when no group matches, so a null Names list means
            // "not found". Scopes are compared ordinally, so only identical text merges.
            var existing = groups.Find(x => string.Equals(x.Scope, scope, StringComparison.Ordinal));
            if (existing.Names == null)   // タプルは構造体で、既定値は Names が null
            {
                groups.Add((scope, new List<string> { displayName }));
            }
            else
            {
                // existing is a copy of the tuple, but its Names field refers to the same list
                // stored in groups, so this Add updates the stored group.
                existing.Names.Add(displayName);
            }
        }

        // An empty result lets the caller show no note at all.
        if (groups.Count == 0)
        {
            return string.Empty;
        }

        var lines = groups.Select(g => "\u3000・" + string.Join("、", g.Names) + "：" + g.Scope);
        return "※ 次の種別は取得開始年が効きません。\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// モデル学習ウィザードウィンドウを作成する
    /// </summary>
    /// <param name="viewModel">ウィザードのViewModel</param>
    /// <returns>モデル学習ウィザードウィンドウ</returns>
    public WizardWindow CreateWizardWindow(WizardViewModel viewModel)
    {
        return new WizardWindow(viewModel);
    }

    /// <summary>
    /// プログレスウィンドウを作成する
    /// </summary>
    /// <param name="viewModel">プログレスウィンドウのViewModel</param>
    /// <returns>プログレスウィンドウ</returns>
    public ProgressWindow CreateProgressWindow(ProgressWindowViewModel viewModel)
    {
        return new ProgressWindow(viewModel);
    }

    /// <summary>
    /// プログレスウィンドウViewModelを作成する
    /// </summary>
    /// <returns>プログレスウィンドウViewModel</returns>
    public ProgressWindowViewModel CreateProgressWindowViewModel()
    {
        // Resolves the registered factory delegate and invokes it, so construction follows
        // whatever that delegate does.
        var factory = _serviceProvider.GetRequiredService<Func<ProgressWindowViewModel>>();
        return factory();
    }

    /// <summary>
    /// 特徴量テーブルウィンドウを作成する
    /// </summary>
    /// <param name="viewModel">特徴量テーブルウィンドウのViewModel</param>
    /// <returns>特徴量テーブルウィンドウ</returns>
    public DatasetViewerWindow CreateDatasetViewerWindow(DatasetViewerViewModel viewModel)
    {
        return new DatasetViewerWindow(viewModel);
    }

    /// <summary>
    /// 特徴量テーブルウィンドウViewModelを作成する
    /// </summary>
    /// <param name="filePath">特徴量データファイルのパス</param>
    /// <returns>特徴量テーブルウィンドウViewModel</returns>
    public DatasetViewerViewModel CreateDatasetViewerViewModel(string filePath)
    {
        // The file path is passed straight to the registered delegate.
        var factory = _serviceProvider.GetRequiredService<Func<string, DatasetViewerViewModel>>();
        return factory(filePath);
    }

    /// <summary>
    /// モデル学習ウィザード新規作成用のViewModelを作成する
    /// </summary>
    /// <returns>ウィザードのViewModel（新規作成用）</returns>
    public WizardViewModel CreateWizardViewModel()
    {
        // The new-creation path starts from a freshly constructed, empty ModelConfig and reuses
        // the overload below.
        return CreateWizardViewModel(new ModelConfig.Models.ModelConfig());
    }

    /// <summary>
    /// モデル学習ウィザードViewModelを作成する
    /// </summary>
    /// <param name="existingConfig">既存のモデル設定</param>
    /// <returns>ウィザードのViewModel</returns>
    public WizardViewModel CreateWizardViewModel(ModelConfig.Models.ModelConfig existingConfig)
    {
        // Rejects null before anything is resolved from the container.
        ArgumentNullException.ThrowIfNull(existingConfig);

        var factory = _serviceProvider.GetRequiredService<Func<ModelConfig.Models.ModelConfig, WizardViewModel>>();
        return factory(existingConfig);
    }

    /// <summary>
    /// 学習用データビューワーウィンドウを作成する
    /// </summary>
    /// <param name="result">学習用加工済みデータ作成結果</param>
    /// <returns>学習用データビューワーウィンドウ</returns>
    public TransformedDataViewerWindow CreateTransformedDataViewerWindow(TransformedDataResult result)
    {
        // Created before the window, so it can still be disposed if the window constructor or
        // LoadData throws.
        var viewModel = CreateTransformedDataViewerViewModel();
        TransformedDataViewerWindow? window = null;
        try
        {
            window = new TransformedDataViewerWindow(viewModel);
            window.LoadData(result);
            return window;
        }
        catch
        {
            // window is still null when the constructor itself threw, so there is nothing to
            // close.
            if (window is not null)
            {
                CloseUnshownWindow(window);
            }

            // Disposed only on the failure path; on success the view model stays alive with the
            // returned window.
            viewModel.Dispose();
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// 学習用データビューワーウィンドウViewModelを作成する
    /// </summary>
    /// <returns>学習用データビューワーウィンドウViewModel</returns>
    public TransformedDataViewerViewModel CreateTransformedDataViewerViewModel()
    {
        var factory = _serviceProvider.GetRequiredService<Func<TransformedDataViewerViewModel>>();
        return factory();
    }

    public ExpectedValueWindow CreateExpectedValueWindow()
    {
        // Resolved from the container and handed to a newly constructed window.
        var viewModel = _serviceProvider.GetRequiredService<ExpectedValueWindowViewModel>();
        return new ExpectedValueWindow(viewModel);
    }

    public EdgeFinderWindow CreateEdgeFinderWindow(SavedModelInfo model, Func<string, PredictionResult, DateTime?>? raceStartTimeProvider = null, string? modelName = null)
    {
        var viewModel = _serviceProvider.GetRequiredService<EdgeFinderWindowViewModel>();
        var window = new EdgeFinderWindow(viewModel);
        // The model is set first, then voting is configured; both optional arguments may be null
        // and are passed on as given.
        window.SetModel(model);
        window.ConfigureVoting(raceStartTimeProvider, modelName);
        return window;
    }

    public Views.Shared.ModelPickerWindow CreateModelPickerWindow(ModelPickerRequest request)
    {
        // The view model is built directly from the request, and this factory instance is handed
        // to the window.
        return new Views.Shared.ModelPickerWindow(
            new ModelPickerViewModel(request),
            this);
    }

    public ModelDetailWindow CreateModelDetailWindow(SavedModelInfo model)
    {
        var viewModel = _serviceProvider.GetRequiredService<ModelDetailWindowViewModel>();
        var window = new ModelDetailWindow(viewModel);
        try
        {
            // If loading throws, the window has never been shown, so it is closed before the
            // exception is rethrown.
            window.Load(model);
        }
        catch
        {
            CloseUnshownWindow(window);
            throw;
        }

        return window;
    }

    /// <summary>
    /// 表示していない窓を閉じる。閉じる際の例外は記録するだけにとどめ、
    /// 呼び出し元の元の例外を隠さない。
    /// </summary>
    /// <param name="window">閉じる対象の窓。</param>
    internal static void CloseUnshownWindow(Window window)
    {
        // Used from catch blocks. Any exception from Close is logged with the window's type name
        // and then swallowed, so the caller's rethrow still carries the original failure.
        try
        {
            window.Close();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WindowFactory] 表示しない窓 {WindowType} を閉じられませんでした", window.GetType().Name);
        }
    }

    public EventLogWindow CreateEventLogWindow(PredictionTabViewModel viewModel)
    {
        return new EventLogWindow(viewModel);
    }

    public HelpWindow CreateHelpWindow()
    {
        // GetService returns null when IThemeService is not registered, and HelpWindow then
        // receives null.
        var themeService = _serviceProvider.GetService<IThemeService>();
        return new HelpWindow(themeService);
    }

    public FeedbackWindow CreateFeedbackWindow(FeedbackWindowViewModel viewModel)
    {
        return new FeedbackWindow(viewModel);
    }

    public FeedbackWindowViewModel CreateFeedbackWindowViewModel()
    {
        return _serviceProvider.GetRequiredService<FeedbackWindowViewModel>();
    }

    public HorseDetailWindow CreateHorseDetailWindow()
    {
        var vm = _serviceProvider.GetRequiredService<HorseDetailViewModel>();
        return new HorseDetailWindow(vm);
    }

    public Win5CombinationWindow CreateWin5CombinationWindow()
    {
        // The view model is built directly, with no container dependencies.
        var vm = new Win5CombinationWindowViewModel();
        return new Win5CombinationWindow(vm);
    }

    public TodayListWindow CreateTodayListWindow(TodayListSnapshot list, Func<IProgress<string>, Task<TodayListSnapshot>>? refreshCallback = null)
    {
        var vm = new TodayListWindowViewModel();
        // The callback is optional and is set before the items are loaded.
        if (refreshCallback != null)
        {
            vm.SetRefreshCallback(refreshCallback);
        }
        vm.LoadItems(list);
        return new TodayListWindow(vm);
    }

    public SettingsWindow CreateSettingsWindow(SettingsWindowViewModel viewModel)
    {
        return new SettingsWindow(viewModel);
    }

    public SettingsWindowViewModel CreateSettingsWindowViewModel(AppSettings settings)
    {
        // Required: GetRequiredService throws if the plugin management view model is not
        // registered.
        var pluginManagementViewModel = _serviceProvider.GetRequiredService<GpuPluginManagementViewModel>();

        // 投票設定子ViewModelを作成
        settings.Voting ??= new VotingSettings();
        // The ??= above mutates the caller's settings object, so settings.Voting is non-null
        // afterwards and this child view model wraps that same instance.
        var votingViewModel = new VotingSettingsViewModel(settings.Voting);

        // 各種サービスを取得
        var themeService = _serviceProvider.GetService<Nordatra.WpfFoundation.Services.IThemeService>();
        var jvLinkSettingsLauncher = _serviceProvider.GetService<Nordatra.WpfFoundation.Services.IJvLinkSettingsLauncher>();
        var dialogService = _serviceProvider.GetService<IDialogService>();
        var appRestartService = _serviceProvider.GetService<Nordatra.WpfFoundation.Services.IAppRestartService>();
        var deviceInfoProvider = _serviceProvider.GetService<IDeviceInfoProvider>();

        return new SettingsWindowViewModel(
            settings,
            pluginManagementViewModel,
            votingViewModel,
            themeService,
            jvLinkSettingsLauncher,
            dialogService,
            appRestartService,
            deviceInfoProvider);
    }

    public AccountWindow CreateAccountWindow()
    {
        var viewModel = _serviceProvider.GetRequiredService<AccountViewModel>();
        return new AccountWindow(viewModel);
    }

    /// <summary>
    /// 特徴量選定ウィザードのViewModelを作成する。
    /// </summary>
    /// <param name="request">起動経路別の入口情報。</param>
    /// <returns>特徴量選定ウィザードのViewModel。</returns>
    public FeatureWizardViewModel CreateFeatureWizardViewModel(
        FeatureWizardLaunchRequest request)
    {
        // Construction is delegated to the registered IFeatureWizardViewModelFactory, which
        // receives the launch request unchanged.
        var factory = _serviceProvider
            .GetRequiredService<IFeatureWizardViewModelFactory>();
        return factory.Create(request);
    }

    /// <summary>
    /// 特徴量選定ウィザードを作成する。
    /// </summary>
    /// <param name="viewModel">作成済みの特徴量選定ウィザードのViewModel。</param>
    /// <returns>特徴量選定ウィザード。</returns>
    public FeatureWizardWindow CreateFeatureWizardWindow(
        FeatureWizardViewModel viewModel)
    {
        return new FeatureWizardWindow(viewModel);
    }

    public ImportedFeatureDefinitionDialogViewModel CreateImportedFeatureDefinitionDialogViewModel(
        IReadOnlySet<string> knownIds)
    {
        // A new view model is built on each call from container services plus the caller's set of
        // known IDs.
        var validator = _serviceProvider
            .GetRequiredService<ImportedFeatureDefinitionValidator>();
        var store = _serviceProvider.GetRequiredService<IImportedFeatureStore>();
        return new ImportedFeatureDefinitionDialogViewModel(
            validator, store, knownIds);
    }

    public ImportedFeatureDefinitionDialog CreateImportedFeatureDefinitionDialog(
        ImportedFeatureDefinitionDialogViewModel viewModel)
    {
        return new ImportedFeatureDefinitionDialog(viewModel);
    }

    public ImportedFeatureImportDialogViewModel CreateImportedFeatureImportDialogViewModel(
        ImportedFeatureImportDialogLaunchRequest request)
    {
        // All four dependencies are required, so a missing registration throws before the view
        // model is constructed.
        var coordinator = _serviceProvider.GetRequiredService<IDialogCoordinator>();
        var csvReader = _serviceProvider
            .GetRequiredService<ImportedFeatureCsvReader>();
        var exporter = _serviceProvider
            .GetRequiredService<IImportedFeatureTemplateExporter>();
        var store = _serviceProvider.GetRequiredService<IImportedFeatureStore>();
        return new ImportedFeatureImportDialogViewModel(
            coordinator, csvReader, exporter, store, request);
    }

    public ImportedFeatureImportDialog CreateImportedFeatureImportDialog(
        ImportedFeatureImportDialogViewModel viewModel)
    {
        return new ImportedFeatureImportDialog(viewModel);
    }

    public ImportedFeatureDetailViewModel CreateImportedFeatureDetailViewModel(
        ImportedFeatureDefinition definition)
    {
        // Six required services plus the definition being shown; a missing registration throws
        // before construction.
        var store = _serviceProvider.GetRequiredService<IImportedFeatureStore>();
        var resolver = _serviceProvider
            .GetRequiredService<IImportedFeatureReferenceResolver>();
        var exporter = _serviceProvider
            .GetRequiredService<IImportedFeatureTemplateExporter>();
        var coordinator = _serviceProvider.GetRequiredService<IDialogCoordinator>();
        var dialog = _serviceProvider.GetRequiredService<IDialogService>();
        var modelCatalog = _serviceProvider.GetRequiredService<GalreMex.Services.Training.IModelCatalog>();
        return new ImportedFeatureDetailViewModel(
            store, resolver, exporter, coordinator, dialog, modelCatalog, definition);
    }

    public ImportedFeatureDetailWindow CreateImportedFeatureDetailWindow(
        ImportedFeatureDetailViewModel viewModel)
    {
        return new ImportedFeatureDetailWindow(viewModel);
    }

    public VoteConfirmationWindow CreateVoteConfirmationWindow(VoteConfirmationViewModel viewModel)
    {
        return new VoteConfirmationWindow(viewModel);
    }

    public BetSlipWindow CreateBetSlipWindow(BetSlipViewModel viewModel)
    {
        return new BetSlipWindow(viewModel);
    }

    public Win5VoteConfirmationWindow CreateWin5VoteConfirmationWindow(Win5VoteConfirmationViewModel viewModel)
    {
        return new Win5VoteConfirmationWindow(viewModel);
    }

    public RaceScheduleWindow CreateRaceScheduleWindow(PredictionTabViewModel viewModel)
    {
        // Method groups are passed instead of values, so the schedule view model queries the
        // prediction tab's current vote history and status whenever it calls them.
        var vm = new RaceScheduleWindowViewModel(
            viewModel.GetVoteHistorySnapshot,
            viewModel.GetRaceScheduleStatus);
        var window = new RaceScheduleWindow(vm);

        // テーブルは開く前にも、日程の参照状況が変わるたびにも作り直す
        window.Loaded += (_, _) =>
        {
            // Detaching before attaching keeps exactly one subscription even if Loaded fires more
            // than once.
            viewModel.RaceScheduleAccessChanged -= OnRaceScheduleAccessChanged;
            viewModel.RaceScheduleAccessChanged += OnRaceScheduleAccessChanged;
            RefreshWindow();
        };
        // Detaches on close, so the prediction view model stops holding a reference to the closed
        // window.
        window.Closed += (_, _) => { viewModel.RaceScheduleAccessChanged -= OnRaceScheduleAccessChanged; };
        // Fills the window once before it is shown; the Loaded handler refreshes it again with
        // whatever has changed since.
        RefreshWindow();
        return window;

        // A local function captured by the same closure. The delegates created for += and -=
        // therefore compare equal, which lets the removal succeed.
        void OnRaceScheduleAccessChanged(object? sender, EventArgs e)
        {
            RefreshWindow();
        }

        void RefreshWindow()
        {
            // Each refresh pushes a fresh snapshot of the races, all results, the staking lock,
            // the Kelly values, the thresholds and the selected date into the window.
            window.Update(
                viewModel.RaceList.Races,
                viewModel.Results.GetAllResults(),
                viewModel.IsStakingLocked,
                viewModel.KellyBankroll,
                viewModel.KellyFractionPercent,
                viewModel.CurrentStakingThresholds,
                viewModel.RaceList.SelectedDateAsYyyyMmdd);
        }
    }
    /// <summary>セットアップ対象データ種別ごとの取得内容の補足</summary>
    private static readonly IReadOnlyDictionary<string, string> SetupDataSpecContentNotes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DIFN"] = "競走馬、騎手、調教師など",
            ["RACE"] = "RA、SE、HR、オッズなど",
        };

    /// <summary>取得開始年が効かない種別と、その取得範囲</summary>
    private static readonly IReadOnlyDictionary<string, string> FromTimeIndependentScopes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["TOKU"] = "最新分（当週・翌週）のみ",
            ["DIFN"] = "全件",
            ["HOSN"] = "全件",
            ["HOYU"] = "全件",
            ["COMM"] = "全件",
        };
}
