/*
 * Code-behind for the prediction tab. It connects the tab's view model to several auxiliary
 * windows. Loaded subscribes to the view model's odds-refresh, property-change, races-loaded,
 * results-replaced and vote-completed events, and Unloaded removes those subscriptions. Those
 * events redraw the race schedule window and can re-aggregate the edge finder window being
 * followed. Button handlers open windows through single-instance holders that bring an existing
 * window forward rather than opening another; edge finder windows are held per date/model key and
 * expected-value windows per race ID. The expected-value handler also uses a guard window plus a
 * generation counter to handle clicks that arrive while a calculation is still running.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.Services;
using GalreMex.Services.Staking;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Views;
using GalreMex.Views.Shared;

namespace GalreMex.Views.Prediction;

/// <summary>
/// 予測タブの View
/// 当日レース取得、予測実行、結果表示を行う
/// </summary>
public partial class PredictionView : UserControl
{
    /// <summary>
    /// Holds at most one edge finder window per date/model pair. TryGet is used both here and in
    /// the odds refresh handler to find the window for a key.
    /// </summary>
    private readonly KeyedSingleInstanceWindow<EdgeFinderKey, EdgeFinderWindow> _edgeFinderWindows = new();
    private readonly SingleInstanceWindow<EventLogWindow> _eventLogWindow = new();
    private readonly SingleInstanceWindow<TodayListWindow> _todayListWindow = new();
    /// <summary>
    /// Expected-value windows keyed by race ID, so clicking again for the same race reuses that
    /// race's window.
    /// </summary>
    private readonly KeyedSingleInstanceWindow<string, ExpectedValueWindow> _expectedValueWindows = new();
    private readonly SingleInstanceWindow<RaceScheduleWindow> _raceScheduleWindow = new();
    /// <summary>
    /// Key of the edge finder window most recently opened or reused by the button. Only this window
    /// is re-aggregated on realtime odds refreshes; it stays null until the first successful open.
    /// </summary>
    private EdgeFinderKey? _followedEdgeFinderKey;

    // 開催日とモデル名の組で決まるウィンドウキー
    private readonly record struct EdgeFinderKey(int? Date, string? ModelName);

    /// <summary>
    /// Non-null from the moment a window is shown until its calculation finishes or it closes.
    /// While it is set, further detail clicks only activate it.
    /// </summary>
    private ExpectedValueWindow? _openingExpectedValueWindow;
    /// <summary>
    /// Counts detail clicks that get past the guard. A finishing click clears the guard only if no
    /// later click has started since.
    /// </summary>
    private int _expectedValueOpenGeneration;

    /// <summary>現在 RealtimeOddsRefreshed を購読中の ViewModel（Unload 時の解除・購読の張り替え用）</summary>
    private PredictionTabViewModel? _subscribedViewModel;

    public PredictionView()
    {
        InitializeComponent();

        // Loaded/Unloaded でライフサイクルを管理（NavigationService に依存しない）
        Loaded += OnLoaded;
        // Loaded and Unloaded can fire more than once as the control leaves and re-enters the
        // visual tree. This is why OnLoaded removes handlers before adding them.
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// ViewModel を取得（直接または MainWindowViewModel から）
    /// </summary>
    private PredictionTabViewModel? GetViewModel()
    {
        // The DataContext may be the tab view model itself or the main window view model that owns
        // it. Any other DataContext yields null.
        return DataContext as PredictionTabViewModel
               ?? (DataContext as MainWindowViewModel)?.PredictionTabViewModel;
    }

    /// <summary>
    /// async void handler: every exception is caught and logged here, so none escapes to the
    /// dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = GetViewModel();
            if (vm == null)
            {
                Serilog.Log.Warning("PredictionView: ViewModelが取得できませんでした");
                return;
            }

            // 再読み込み時の二重購読を防ぐため、一度解除してから購読する
            if (_subscribedViewModel != null)
            {
                // Detaches from a previously subscribed view model, which may differ if the
                // DataContext changed between loads.
                UnsubscribeFromViewModel(_subscribedViewModel);
            }
            // Removing this instance's handlers first stops a repeated Loaded from attaching each
            // handler twice.
            UnsubscribeFromViewModel(vm);
            vm.RealtimeOddsRefreshed += OnRealtimeOddsRefreshed;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.RaceList.RacesLoadedForDate += OnRaceListRacesLoaded;
            vm.Results.ResultsReplaced += OnResultsReplaced;
            vm.VoteFlowCompleted += OnVoteFlowCompleted;
            // Remembered so Unloaded detaches from this exact instance, even if the DataContext
            // has changed by then.
            _subscribedViewModel = vm;

            // 予測画面を開いたときの初期化を ViewModel に委譲
            await vm.OnNavigatedToAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "予測タブの初期化中にエラーが発生しました");
        }
    }

    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_subscribedViewModel != null)
            {
                // Handlers are detached before OnNavigatedFromAsync, so no window refresh runs
                // while the view model is shutting down.
                UnsubscribeFromViewModel(_subscribedViewModel);
                _subscribedViewModel = null;
            }

            // Looked up again from the DataContext rather than reusing _subscribedViewModel, which
            // was just cleared.
            var vm = GetViewModel();
            if (vm != null)
            {
                await vm.OnNavigatedFromAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "予測タブの終了処理中にエラーが発生しました");
        }
    }

    private void UnsubscribeFromViewModel(PredictionTabViewModel vm)
    {
        vm.RealtimeOddsRefreshed -= OnRealtimeOddsRefreshed;
        vm.PropertyChanged -= OnViewModelPropertyChanged;
        vm.RaceList.RacesLoadedForDate -= OnRaceListRacesLoaded;
        vm.Results.ResultsReplaced -= OnResultsReplaced;
        vm.VoteFlowCompleted -= OnVoteFlowCompleted;
    }

    /// <summary>
    /// リアルタイムオッズ更新イベント時に、一覧ウィンドウを再更新する
    /// </summary>
    private void OnRealtimeOddsRefreshed(object? sender, EventArgs e)
    {
        var vm = GetViewModel();
        try
        {
            // 妙味ファインダー: 追随中のウィンドウが選択日と同じ日付で、
            // 成功した結果がすべて同じモデルのときだけ再集計する
            if (vm != null && _followedEdgeFinderKey is { } followed
                && followed.Date == vm.RaceList.SelectedDateAsYyyyMmdd
                && _edgeFinderWindows.TryGet(followed, out var edgeFinderWindow))
            {
                // Every result, failed ones included, is passed to the window. Only the model
                // check below looks at successful results.
                var allResults = vm.Results.GetAllResults();
                var successfulResults = allResults
                    .Where(result => result.IsSuccess)
                    .ToList();

                // For example, with the followed model "A": three successes all from "A" trigger
                // re-aggregation, one success from "B" skips it, and no successes also skip it.
                // The comparison is ordinal, so "a" does not match "A".
                if (successfulResults.Count > 0 &&
                    successfulResults.All(result => string.Equals(
                        result.ModelName,
                        followed.ModelName,
                        StringComparison.Ordinal)))
                {
                    // The task is discarded, so the handler goes on to the schedule refresh
                    // without waiting for aggregation to finish.
                    _ = edgeFinderWindow.AggregateAsync(allResults);
                }
            }
        }
        catch (Exception ex)
        {
            // 個々のウィンドウの自動更新失敗で、オッズリフレッシュの後続処理
            // （発走順ウィンドウの更新など）を止めない
            Serilog.Log.Error(ex, "妙味ファインダーウィンドウの自動追随中にエラーが発生しました");
        }

        // 発走順ウィンドウも同じタイミングで再描画する
        RefreshRaceScheduleWindowIfOpen();
    }

    /// <summary>
    /// ViewModel 側で変わった資金・Kelly設定プロパティを開いている発走順一覧ウィンドウへ反映する
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these six staking properties redraw the schedule window; any other property change
        // is ignored.
        switch (e.PropertyName)
        {
            case nameof(PredictionTabViewModel.KellyBankroll):
            case nameof(PredictionTabViewModel.KellyFractionPercent):
            case nameof(PredictionTabViewModel.KellyOddsMin):
            case nameof(PredictionTabViewModel.KellyOddsMax):
            case nameof(PredictionTabViewModel.KellyMinProbabilityPercent):
            case nameof(PredictionTabViewModel.KellyMinExpectedValue):
                RefreshRaceScheduleWindowIfOpen();
                break;
        }
    }

    /// <summary>
    /// 日付ごとのレース読み込み完了時に、その日付で発走順一覧ウィンドウを再描画する
    /// </summary>
    private void OnRaceListRacesLoaded(object? sender, RacesLoadedForDateEventArgs e)
    {
        // Passes the loaded date so the window is redrawn for that date instead of
        // SelectedDateAsYyyyMmdd.
        RefreshRaceScheduleWindowIfOpen(e.Date);
    }

    /// <summary>
    /// 結果の一括置き換え時に、開いている発走順一覧ウィンドウを再描画する
    /// </summary>
    private void OnResultsReplaced(object? sender, EventArgs e)
    {
        RefreshRaceScheduleWindowIfOpen();
    }

    /// <summary>
    /// 投票フロー完了時に、開いている発走順一覧ウィンドウを再描画する
    /// </summary>
    private void OnVoteFlowCompleted(object? sender, EventArgs e)
    {
        RefreshRaceScheduleWindowIfOpen();
    }

    /// <summary>
    /// 発走順一覧ウィンドウが開いていれば現在の状態で再描画する。
    /// selectedDateOverride: 指定時は選択日の代わりに使う日付
    /// </summary>
    private void RefreshRaceScheduleWindowIfOpen(int? selectedDateOverride = null)
    {
        // Called from event handlers, so failures are only logged, never shown to the user.
        try
        {
            var vm = GetViewModel();
            // Does nothing when the schedule window is not open or no view model is available.
            if (_raceScheduleWindow.Current is { } raceScheduleWindow && vm != null)
            {
                // Reads current races, results and staking settings on every call, so the window
                // always reflects the latest view model state.
                raceScheduleWindow.Update(
                    vm.RaceList.Races,
                    vm.Results.GetAllResults(),
                    vm.IsStakingLocked,
                    vm.KellyBankroll,
                    vm.KellyFractionPercent,
                    vm.CurrentStakingThresholds,
                    selectedDateOverride ?? vm.RaceList.SelectedDateAsYyyyMmdd);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "発走順一覧ウィンドウの自動追随中にエラーが発生しました");
        }
    }

    private void OnRaceCellClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores clicks whose sender is not a FrameworkElement bound to a RaceListItem.
        if (sender is not FrameworkElement { DataContext: RaceListItem item })
        {
            return;
        }

        var vm = GetViewModel();
        vm?.RaceList.SelectRaceForDisplay(item);
    }

    /// <summary>
    /// 出走馬一覧ボタンクリック時：当日レースの出走馬一覧ウィンドウを表示
    /// </summary>
    private async void OnTodayListClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // 多重起動防止: 既に開いていれば前面に出して終了
            if (_todayListWindow.TryActivate())
            {
                return;
            }

            var vm = GetViewModel();
            if (vm == null)
            {
                Serilog.Log.Warning("出走馬一覧: ViewModelが取得できません");
                return;
            }

            // スナップショットを構築してから表示する
            var snapshot = await vm.BuildTodayListAsync();

            // An empty snapshot shows an information message and opens no window.
            if (snapshot.Items.Count == 0)
            {
                DialogService.ShowMessage(
                    "表示するレースデータがありません。",
                    "出走馬一覧",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var windowFactory = vm.WindowFactory;
            // 構築中に別のクリックで開かれていれば、新規表示として扱わない
            var isNewWindow = _todayListWindow.Current == null;

            // The refresh callback given to the window rebuilds the list through the view model on
            // demand, reporting progress.
            _todayListWindow.ShowOrActivate(() =>
            {
                var window = windowFactory.CreateTodayListWindow(
                    snapshot,
                    progress => vm.RefreshAndBuildTodayListAsync(progress));
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return window;
            }, Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);

            if (isNewWindow)
            {
                Serilog.Log.Information(
                    "出走馬一覧ウインドウを表示: 開催日={RaceDate} {Count}頭",
                    snapshot.RaceDate,
                    snapshot.Items.Count);
            }
            else
            {
                Serilog.Log.Information("出走馬一覧ウインドウは一覧の準備中に開かれていたため、前面に出しました");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "出走馬一覧ウインドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(
                $"出走馬一覧の表示中にエラーが発生しました:\n{ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// ログボタンクリック時：当日イベントログウィンドウを表示
    /// </summary>
    private void OnEventLogClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // 多重起動防止: 既に開いていれば前面に出して終了
            if (_eventLogWindow.TryActivate())
            {
                return;
            }

            var vm = GetViewModel();
            if (vm == null)
            {
                Serilog.Log.Warning("イベントログ: ViewModelが取得できません");
                return;
            }

            // The window is created with the view model itself, not with a snapshot as the runner
            // list is.
            _eventLogWindow.ShowOrActivate(() =>
            {
                var window = vm.WindowFactory.CreateEventLogWindow(vm);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return window;
            }, Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);

            Serilog.Log.Information("当日イベントログウィンドウを表示");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "当日イベントログウィンドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(
                "当日イベントログウィンドウの表示に失敗しました。",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 発走順ボタンクリック時：発走順一覧ウィンドウを表示
    /// </summary>
    private void OnRaceScheduleClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // 多重起動防止: 既に開いていれば前面に出して終了
            if (_raceScheduleWindow.TryActivate())
            {
                return;
            }

            var vm = GetViewModel();
            if (vm == null)
            {
                Serilog.Log.Warning("発走順一覧: ViewModelが取得できません");
                return;
            }

            _raceScheduleWindow.ShowOrActivate(() =>
            {
                // After creation this window is updated by RefreshRaceScheduleWindowIfOpen
                // whenever odds, results, races or staking settings change.
                var window = vm.WindowFactory.CreateRaceScheduleWindow(vm);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return window;
            }, Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);

            Serilog.Log.Information("発走順一覧ウィンドウを表示");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "発走順一覧ウィンドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(
                "発走順一覧ウィンドウの表示に失敗しました。",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 妙味ファインダーボタンクリック時：指定開催日の期待値プラスレースを
    /// 抽出して集計ウィンドウを表示
    /// </summary>
    private async void OnFindTodayEdgeBetsClick(object sender, RoutedEventArgs e)
    {
        // Retrieved before the try block because the finally block needs vm to clear the busy
        // flag.
        var vm = GetViewModel();
        if (vm == null)
        {
            Serilog.Log.Warning("妙味ファインダー: ViewModelが取得できません");
            return;
        }

        // The view model flag is a reentrancy guard: it is set before the first await and cleared
        // in finally, so a click during the search is dropped.
        if (vm.IsOpeningEdgeFinder)
        {
            Serilog.Log.Information("[FindTodayEdgeBets] 妙味ファインダーを準備中のため、要求を無視しました");
            return;
        }

        vm.IsOpeningEdgeFinder = true;
        try
        {
            var model = vm.ModelSelector.SelectedModel;
            // The key is captured before the await, so the window is filed under the date and
            // model selected at click time even if the selection changes during the search.
            var key = new EdgeFinderKey(vm.RaceList.SelectedDateAsYyyyMmdd, model?.Name);
            var predictionResults = await vm.FindTodayEdgeBetsAsync();

            // A null or empty result opens no window. The finally block still clears the busy
            // flag.
            if (predictionResults == null || predictionResults.Count == 0)
            {
                return;
            }

            // Checked before ShowOrActivateFor, because the creation lambda runs only for a new
            // window and so cannot tell the two cases apart.
            var windowWasOpen = _edgeFinderWindows.TryGet(key, out _);
            var edgeFinderWindow = _edgeFinderWindows.ShowOrActivateFor(
                key,
                () =>
                {
                    var window = vm.WindowFactory.CreateEdgeFinderWindow(
                        model,
                        (raceId, fallbackResult) => vm.GetRaceStartTime(raceId, fallbackResult),
                        model?.Name);
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    return window;
                },
                Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);

            // A reused window gets the current model and voting callbacks re-applied; a new window
            // received them through the factory.
            if (windowWasOpen)
            {
                edgeFinderWindow.SetModel(model);
                edgeFinderWindow.ConfigureVoting(
                    (raceId, fallbackResult) => vm.GetRaceStartTime(raceId, fallbackResult),
                    model?.Name);
            }

            // From here on, realtime odds refreshes re-aggregate this window.
            _followedEdgeFinderKey = key;

            Serilog.Log.Information("妙味ファインダーウィンドウを表示: 対象レース {Count}件", predictionResults.Count);

            // Aggregation runs on every click, whether the window is new or reused.
            await edgeFinderWindow.AggregateAsync(predictionResults);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "妙味ファインダーウィンドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(
                $"妙味ファインダーウィンドウの表示中にエラーが発生しました:\n{ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            vm.IsOpeningEdgeFinder = false;
        }
    }

    /// <summary>当日変更通知の「×」: 通知を消去する</summary>
    private void OnDismissEventNotificationClick(object sender, RoutedEventArgs e) =>
        GetViewModel()?.Notifications.ClearPendingEvents();

    private void OnChangeModelRequested(object sender, RoutedEventArgs e)
    {
        var vm = GetViewModel();
        if (vm == null)
        {
            return;
        }

        var selector = vm.ModelSelector;
        // Shows the model picker with the saved models and the current selection. Refresh and
        // full-list callbacks let the picker reload models.
        var selected = ModelPickerLauncher.Pick(
            this,
            vm.WindowFactory,
            "予測モデルを選択",
            "予測ページで使うモデルです。",
            selector.SavedModels,
            selector.SelectedModel,
            vm.GetAllSavedModels,
            () => vm.RefreshModelsCommand.Execute(null),
            null);

        // 選択結果を予測ページで使えるモデルに解決して反映する
        var applicable = ModelPickerLauncher.ResolveApplicable(this, selector.SavedModels, selected);
        // A null resolution leaves the current selection unchanged.
        if (applicable != null)
        {
            selector.SelectedModel = applicable;
        }
    }

    private async void OnExpectedValueDetailClick(object sender, RoutedEventArgs e)
    {
        // A second click during an open or calculation brings that window forward instead of
        // starting another calculation.
        if (_openingExpectedValueWindow != null)
        {
            Serilog.Log.Information("賭式別期待値ウィンドウを準備中のため、進行中のウィンドウを前面化しました");
            _openingExpectedValueWindow.Activate();
            return;
        }

        // unchecked lets the counter wrap from int.MaxValue to int.MinValue. Only equality is
        // compared later, so wrapping is harmless.
        var openGeneration = unchecked(++_expectedValueOpenGeneration);

        try
        {
            var vm = GetViewModel();
            // Returning early still runs finally, which clears the guard for this generation; the
            // guard was never set on this path.
            if (vm?.Results.CurrentResult == null)
            {
                Serilog.Log.Warning("期待値詳細: 予測結果がありません");
                return;
            }

            var result = vm.Results.CurrentResult;

            // 出走馬が読み込まれていることを念のためチェック
            if (result.Horses == null || result.Horses.Count == 0)
            {
                Serilog.Log.Warning("期待値詳細: 出走馬情報がありません");
                return;
            }

            var windowFactory = vm.WindowFactory;
            var dateStr = result.RaceDate.ToString();
            // An eight-character RaceDate is shown as month/day, and int.Parse drops leading
            // zeros, so a month of "03" shows as "3". Any other length is shown unchanged.
            var formattedDate = dateStr.Length == 8
                ? $"{int.Parse(dateStr.Substring(4, 2))}/{int.Parse(dateStr.Substring(6, 2))}"
                : dateStr;
            // A blank race name falls back to the race number, so race 11 with no name gives a
            // context ending in "11R 11R".
            var raceName = !string.IsNullOrWhiteSpace(result.RaceName)
                ? result.RaceName.Trim()
                : $"{result.RaceNum}R";
            var raceContext = $"{formattedDate} {result.CourseName} {result.RaceNum}R {raceName}";
            // Copies the horse list so the calculation uses the horses present at click time.
            var horsePredictions = result.Horses.ToList();

            // 開いた時点のレースIDと結果を固定し、計算中に選択が切り替わっても同じレースで計算する
            var targetRaceId = result.RaceId;
            // Captured together with targetRaceId so start-time lookups use the race that was
            // clicked, not a later CurrentResult.
            var fallbackResult = result;
            var expectedValueWindow = _expectedValueWindows.ShowOrActivateFor(
                targetRaceId,
                () =>
                {
                    var window = windowFactory.CreateExpectedValueWindow();
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    // Clears the guard when the user closes the window mid-calculation, but only
                    // if this window is still the one held, so a newer guard is left alone.
                    window.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_openingExpectedValueWindow, window))
                        {
                            _openingExpectedValueWindow = null;
                        }
                    };
                    return window;
                },
                Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);
            // No await runs between the generation increment and this assignment, so on the UI
            // thread no other click can slip between them.
            _openingExpectedValueWindow = expectedValueWindow;

            Serilog.Log.Information("期待値詳細ウインドウを表示: RaceId={RaceId}", result.RaceId);

            // 発走時刻は呼び出し時点で解決する
            await expectedValueWindow.CalculateAsync(
                targetRaceId,
                raceContext,
                horsePredictions,
                result.CourseName,
                () => vm.GetRaceStartTime(targetRaceId, fallbackResult),
                !string.IsNullOrEmpty(result.ModelName) ? result.ModelName : vm.ModelSelector.SelectedModel?.Name);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "期待値詳細ウインドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(
                $"期待値詳細ウインドウの表示中にエラーが発生しました:\n{ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success, early return or error. The generation check keeps a stale click
            // from clearing a newer click's guard.
            ReleaseExpectedValueOpenGuard(openGeneration);
        }
    }

    private void ReleaseExpectedValueOpenGuard(int generation)
    {
        // For example, click 1 takes generation 1, its window is closed mid-calculation and the
        // guard clears, then click 2 takes generation 2. When click 1 finishes, 1 ≠ 2, so click
        // 2's guard stays in place.
        if (generation == _expectedValueOpenGeneration)
        {
            _openingExpectedValueWindow = null;
        }
    }
}
