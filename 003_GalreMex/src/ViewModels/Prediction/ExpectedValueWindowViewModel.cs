/*
 * Drives a standalone window that shows, for one race, expected-value rows per bet type and lets
 * the user select rows and add them to a bet-slip cart. CalculateAsync clones the predictions and
 * runs the calculator for each ticket-bearing tab on a background task. On return it fills the
 * per-tab collections, the top-five lists and a merged all-bets list sorted by expected value.
 * Each tab collection has a default collection view, and only the selected tab's view gets the
 * filter built by BetFilterViewModel. Selection is stored on each row's IsVoteSelected flag, and
 * SelectedItems is rebuilt from the visible rows whenever a flag changes, except during bulk
 * updates. Tab switches, filter changes, a new calculation and an add to the cart all reset the
 * selection and range anchor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using GalreMex.Infrastructure;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.WpfFoundation.Collections;
using Serilog;

namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 賭式別期待値を表示するウィンドウの ViewModel
/// 出馬表の期待値画面から開かれ、単独ウィンドウとして動作する
/// 表示対象のタブは <see cref="BetTabCatalog"/> がウィンドウ内の唯一の正解
/// </summary>
public partial class ExpectedValueWindowViewModel : ObservableObject
{
    /// <summary>
    /// Required; the constructor throws ArgumentNullException without it, and it is handed to the
    /// background task by value so the task reads no fields.
    /// </summary>
    private readonly IExpectedValueCalculator _calculator;
    /// <summary>
    /// Null when the window has no voting support; AddToBetSlip, the tooltip and OpenBetSlip all
    /// check it first.
    /// </summary>
    private readonly ManualVotingContext? _votingContext;
    /// <summary>
    /// Set by SetExportContext; when null, entries use a race label built from the parsed race
    /// number alone and carry no course name.
    /// </summary>
    private PatBetExportContext? _exportContext;
    /// <summary>
    /// Kept from the last CalculateAsync so BuildBetSlipEntries can parse date, place code and race
    /// number from it.
    /// </summary>
    private string? _raceId;
    /// <summary>
    /// Holds clones made in CalculateAsync, so later edits to the caller's list do not change what
    /// was calculated; also fed to the filter and attached to each bet-slip entry.
    /// </summary>
    private List<HorsePrediction> _predictions = new();
    /// <summary>
    /// Called only when entries are built; an exception from it is logged and the start time
    /// becomes null.
    /// </summary>
    private Func<DateTime?>? _raceStartTimeProvider;
    private string? _modelName;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private int _selectedCount;

    [ObservableProperty]
    private bool _isCalculating;

    [ObservableProperty]
    private string _windowTitle = "期待値計算";

    [ObservableProperty]
    private string _raceSummary = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<ExpectedValueItem> _allBetsItems = Array.Empty<ExpectedValueItem>();

    /// <summary>賭式ごとの表示できない理由</summary>
    private readonly Dictionary<BetTabKind, string> _unavailableReasonByTab = new();

    /// <summary>
    /// While true, RecomputeSelection returns at once, so a bulk loop that flips many
    /// IsVoteSelected flags causes one recompute at the end instead of one per row.
    /// </summary>
    private bool _suppressSelectionRecompute;
    /// <summary>
    /// Row where the last click, toggle or anchor call happened; null after a reset, which makes
    /// the next Shift range fall back to a plain toggle.
    /// </summary>
    private ExpectedValueItem? _selectionAnchor;
    /// <summary>
    /// Snapshot of all selected rows taken when the anchor was set; SelectRangeTo restores visible
    /// rows to it before marking the new range, so shrinking a range undoes rows added earlier.
    /// </summary>
    private HashSet<ExpectedValueItem> _rangeBaseSelection = new();

    /// <summary>現在選択中のタブ (SelectedTabIndex と常に整合する)</summary>
    public BetTabKind SelectedTab => BetTabCatalog.FromIndex(SelectedTabIndex);

    /// <summary>現在のタブに表示する行はない場合の理由 (表示できる場合は null)</summary>
    public string? SelectedTabUnavailableReason =>
        _unavailableReasonByTab.GetValueOrDefault(SelectedTab);

    /// <summary>現在のタブで選択操作できない場合の代わりに表示する案内</summary>
    public string SelectionHintText => IsSelectionEnabled
        ? "※ クリック/Space で選択・解除、ドラッグまたは Shift+クリック・Shift+↑↓ で範囲選択、Ctrl+A で表示中を全選択"
        : "※ このタブは各賭式の概要です。買い目への追加は他のタブで行います。";

    /// <summary>現在のタブで行の選択が可能か (概要タブは賭式を混ぜて買い目に追加できないため false)</summary>
    public bool IsSelectionEnabled => BetTabCatalog.Get(SelectedTab).IsBettable;

    /// <summary>選択済み行の確率の和を表示用に整形した文字列</summary>
    public string SelectedProbabilitySumDisplay =>
        SelectedItems.Count == 0 ? "-" : $"{SelectedItems.Sum(x => x.Probability) * 100:F2}%";

    /// <summary>選択済み行の期待値の平均を表示用に整形した文字列 (0.5〜3.0 の区間表示を含む)</summary>
    public string SelectedCompositeExpectedValueDisplay
    {
        get
        {
            // Rows without an expected value are left out of the average, so the result is the
            // mean of only the rows that have one.
            if (SelectedItems.Count == 0) return "-";
            var withResult = SelectedItems.Where(x => x.ExpectedValue != null).ToList();
            if (withResult.Count == 0) return "-";
            // Example: selected values 1.2, 0.8 and one null give (1.2 + 0.8) / 2 = 1.0; showBasis
            // is on if any counted row uses an odds range.
            return ExpectedValueDisplayFormat.Format(
                withResult.Sum(x => x.ExpectedValue!.Value) / withResult.Count,
                showBasis: withResult.Any(x => x.IsOddsRange));
        }
    }

    /// <summary>エラーがあるかどうか</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>フィルター条件</summary>
    public BetFilterViewModel Filter { get; }

    /// <summary>
    /// Default views from CollectionViewSource, so a control bound straight to the matching Items
    /// collection shares this view and its filter.
    /// </summary>
    public ICollectionView TanshoView { get; }
    public ICollectionView FukushoView { get; }
    public ICollectionView WakurenView { get; }
    public ICollectionView UmarenView { get; }
    public ICollectionView WideView { get; }
    public ICollectionView UmatanView { get; }
    public ICollectionView SanrenpukuView { get; }
    public ICollectionView SanrentanView { get; }

    /// <summary>選択済み行 (選択中タブで表示されている行のみ)</summary>
    public List<ExpectedValueItem> SelectedItems { get; } = new();

    /// <summary>
    /// Filled through ReplaceAll in ApplyCalculationResults; the same row objects also appear in
    /// AllBetsItems.
    /// </summary>
    public RangeObservableCollection<ExpectedValueItem> TanshoItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> FukushoItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> WakurenItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> UmarenItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> WideItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> UmatanItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> SanrenpukuItems { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> SanrentanItems { get; } = [];

    /// <summary>賭式ごとの全行</summary>
    private readonly Dictionary<BetTabKind, RangeObservableCollection<ExpectedValueItem>> _itemsByTab;

    /// <summary>
    /// 賭式ごとの表示ビュー。選択状態 (SelectedItems/SelectedCount) は選択中タブのビューで表示中の行だけを対象とする。
    /// </summary>
    private readonly Dictionary<BetTabKind, ICollectionView> _viewsByTab;

    /// <summary>賭式ごとの概要上位行の保持用コレクション</summary>
    private readonly Dictionary<BetTabKind, RangeObservableCollection<ExpectedValueItem>> _top5ByTab;
    /// <summary>
    /// Holds up to five rows per tab from GetTopExpectedValues; emptied when the tab could not be
    /// calculated.
    /// </summary>
    public RangeObservableCollection<ExpectedValueItem> TanshoTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> FukushoTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> WakurenTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> UmarenTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> WideTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> UmatanTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> SanrenpukuTop5 { get; } = [];
    public RangeObservableCollection<ExpectedValueItem> SanrentanTop5 { get; } = [];

    public ExpectedValueWindowViewModel(
        IExpectedValueCalculator calculator,
        ManualVotingContext? votingContext = null,
        BetFilterViewModel? filter = null)
    {
        // The FilterChanged subscription made here is released only by CancelPendingCalculation.
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _votingContext = votingContext;
        Filter = filter ?? new BetFilterViewModel();
        Filter.FilterChanged += ApplyFilter;

        TanshoView = CollectionViewSource.GetDefaultView(TanshoItems);
        FukushoView = CollectionViewSource.GetDefaultView(FukushoItems);
        WakurenView = CollectionViewSource.GetDefaultView(WakurenItems);
        UmarenView = CollectionViewSource.GetDefaultView(UmarenItems);
        WideView = CollectionViewSource.GetDefaultView(WideItems);
        UmatanView = CollectionViewSource.GetDefaultView(UmatanItems);
        SanrenpukuView = CollectionViewSource.GetDefaultView(SanrenpukuItems);
        SanrentanView = CollectionViewSource.GetDefaultView(SanrentanItems);
        // The all-bets tab has no entry in this map or in the top-five map; its view is added to
        // _viewsByTab later by OnAllBetsItemsChanged.
        _itemsByTab = new Dictionary<BetTabKind, RangeObservableCollection<ExpectedValueItem>>
        {
            [BetTabKind.Tansho] = TanshoItems,
            [BetTabKind.Fukusho] = FukushoItems,
            [BetTabKind.Wakuren] = WakurenItems,
            [BetTabKind.Umaren] = UmarenItems,
            [BetTabKind.Wide] = WideItems,
            [BetTabKind.Umatan] = UmatanItems,
            [BetTabKind.Sanrenpuku] = SanrenpukuItems,
            [BetTabKind.Sanrentan] = SanrentanItems,
        };

        _top5ByTab = new Dictionary<BetTabKind, RangeObservableCollection<ExpectedValueItem>>
        {
            [BetTabKind.Tansho] = TanshoTop5,
            [BetTabKind.Fukusho] = FukushoTop5,
            [BetTabKind.Wakuren] = WakurenTop5,
            [BetTabKind.Umaren] = UmarenTop5,
            [BetTabKind.Wide] = WideTop5,
            [BetTabKind.Umatan] = UmatanTop5,
            [BetTabKind.Sanrenpuku] = SanrenpukuTop5,
            [BetTabKind.Sanrentan] = SanrentanTop5,
        };

        // Until the first RebuildAllBets there is no all-bets view, so GetCurrentView returns null
        // on that tab and the visible-row list is empty.
        _viewsByTab = new Dictionary<BetTabKind, ICollectionView>
        {
            [BetTabKind.Tansho] = TanshoView,
            [BetTabKind.Fukusho] = FukushoView,
            [BetTabKind.Wakuren] = WakurenView,
            [BetTabKind.Umaren] = UmarenView,
            [BetTabKind.Wide] = WideView,
            [BetTabKind.Umatan] = UmatanView,
            [BetTabKind.Sanrenpuku] = SanrenpukuView,
            [BetTabKind.Sanrentan] = SanrentanView,
        };
    }

    /// <summary>
    /// Resets the selection before the new filter is applied, so rows picked on the old tab never
    /// count toward SelectedItems on the new one.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedTab));
        NotifyTabAvailabilityChanged();
        RequestSelectionReset();
        // Filter conditions are reshaped for the newly selected tab before ApplyFilter builds the
        // predicate from them.
        Filter.UpdateForTab(BetTabCatalog.FromIndex(value));
        ApplyFilter();
        NotifyAddToBetSlipChanged();
    }

    /// <summary>
    /// The display strings and the add command depend on SelectedCount, so every change of it
    /// refreshes them.
    /// </summary>
    partial void OnSelectedCountChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedProbabilitySumDisplay));
        OnPropertyChanged(nameof(SelectedCompositeExpectedValueDisplay));
        NotifyAddToBetSlipChanged();
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    /// <summary>
    /// The add command is disabled while calculating, so its CanExecute and tooltip must be
    /// re-evaluated when this flips.
    /// </summary>
    partial void OnIsCalculatingChanged(bool value)
    {
        NotifyAddToBetSlipChanged();
    }

    partial void OnAllBetsItemsChanged(IReadOnlyList<ExpectedValueItem> value)
    {
        // Registers the new list's default view under the all-bets tab so GetCurrentView,
        // filtering and selection work on it like on the other tabs.
        _viewsByTab[BetTabKind.AllBets] = CollectionViewSource.GetDefaultView(value);
    }

    /// <summary>
    /// 期待値を計算して表示する
    /// </summary>
    public async Task CalculateAsync(
        string raceId,
        string raceSummary,
        List<HorsePrediction> predictions,
        Func<DateTime?>? raceStartTimeProvider = null,
        string? modelName = null)
    {
        WindowTitle = "賭式別期待値 - " + raceSummary;
        RaceSummary = raceSummary;

        ErrorMessage = string.Empty;
        // Both messages are cleared so text from the previous race or add does not stay on screen
        // during a new calculation.
        AddedMessage = string.Empty;
        IsCalculating = true;
        // Clears selection on the old rows before they are replaced, so no stale IsVoteSelected
        // flag survives into the new results.
        RequestSelectionReset();

        _raceId = raceId;
        // A null list becomes empty instead of failing, and each horse is cloned so the
        // calculation and later bet-slip entries work on a fixed copy.
        _predictions = predictions == null
            ? new List<HorsePrediction>()
            : predictions.Select(horse => horse.Clone()).ToList();
        _raceStartTimeProvider = raceStartTimeProvider;
        _modelName = modelName;
        try
        {
            // Locals are captured for the background lambda so it reads neither fields nor UI
            // state while it runs.
            var snapshot = _predictions;
            var calculator = _calculator;
            var token = _lifetimeCts.Token;

            // The token passed to Task.Run cancels the task if it has not started;
            // CalculateAllTabs also checks it between tabs, and either path ends in the
            // OperationCanceledException handler.
            var computed = await Task.Run(() => CalculateAllTabs(calculator, raceId, snapshot, token), token);
            // Even if the task finished, results are not applied once the window has been closed
            // and the token cancelled.
            if (token.IsCancellationRequested) return;

            // Runs after the await on the caller's context, so when CalculateAsync starts on the
            // UI thread the collections are updated there.
            ApplyCalculationResults(computed);
        }
        catch (OperationCanceledException)
        {
            // ウィンドウが閉じられたことによる意図した打ち切り
            Log.Debug("期待値の計算を打ち切りました (ウィンドウが閉じられた)");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "期待値計算中にエラーが発生しました");
            ErrorMessage = "計算中にエラーが発生しました: " + ex.Message;
        }
        finally
        {
            // Always runs, so the add command is re-enabled after success, failure or
            // cancellation.
            IsCalculating = false;
        }
    }

    /// <summary>単勝〜三連単の各賭式 (tabs) の計算結果</summary>
    private sealed class TabCalculation
    {
        /// <summary>
        /// Instances come only from Success or Unavailable, so UnavailableReason is null exactly
        /// when the lists hold real results.
        /// </summary>
        private TabCalculation(BetTabKind kind, List<ExpectedValueItem> items, List<ExpectedValueItem> top5, string? unavailableReason)
        {
            Kind = kind;
            Items = items;
            Top5 = top5;
            UnavailableReason = unavailableReason;
        }

        public BetTabKind Kind { get; }
        public List<ExpectedValueItem> Items { get; }
        public List<ExpectedValueItem> Top5 { get; }
        public string? UnavailableReason { get; }

        public static TabCalculation Success(BetTabKind kind, List<ExpectedValueItem> items, List<ExpectedValueItem> top5)
            => new(kind, items, top5, unavailableReason: null);

        /// <summary>
        /// Empty lists instead of null let ApplyCalculationResults and the all-bets merge treat
        /// failed tabs the same as tabs with no rows.
        /// </summary>
        public static TabCalculation Unavailable(BetTabKind kind, string reason)
            => new(kind, new List<ExpectedValueItem>(), new List<ExpectedValueItem>(), reason);
    }

    /// <summary>
    /// 単勝〜三連単の全賭式の計算を行う
    /// UI オブジェクトに触れない純粋な計算のためバックグラウンドスレッドから呼び出してよい
    /// </summary>
    private static List<TabCalculation> CalculateAllTabs(
        IExpectedValueCalculator calculator, string raceId, List<HorsePrediction> predictions, CancellationToken cancellationToken)
    {
        var results = new List<TabCalculation>();
        foreach (var definition in BetTabCatalog.WithTicketType)
        {
            // Checked before each tab, so cancelling mid-run stops at the next tab boundary rather
            // than inside a calculator call.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(CalculateTabCore(calculator, definition.Kind, raceId, predictions));
        }

        return results;
    }

    /// <summary>
    /// 指定された賭式の計算を行う
    /// UI オブジェクトに触れない純粋な計算のためバックグラウンドスレッドから呼び出してよい
    /// </summary>
    private static TabCalculation CalculateTabCore(
        IExpectedValueCalculator calculator, BetTabKind tab, string raceId, List<HorsePrediction> predictions)
    {
        Result<List<ExpectedValueItem>> result;
        try
        {
            // An exception is turned into an unavailable result for this tab only, so the
            // remaining tabs are still calculated.
            result = calculator.Calculate(tab, raceId, predictions);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{BetType}の期待値計算で例外が発生しました", BetTabCatalog.Get(tab).Label);
            return TabCalculation.Unavailable(tab, "この賭式の期待値を計算できませんでした。ログを確認してください。");
        }

        if (!result.IsSuccess)
        {
            Log.Warning("{BetType}計算失敗: {Error}", BetTabCatalog.Get(tab).Label, result.ErrorMessage);
            // The calculator's own message is shown on the tab when present; otherwise a generic
            // text is used.
            return TabCalculation.Unavailable(tab, result.ErrorMessage ?? "この賭式の期待値を計算できませんでした。");
        }

        var label = BetTabCatalog.Get(tab).Label;
        // Each row is stamped with its tab and label, which is how rows on the all-bets tab later
        // know their own bet type.
        foreach (var item in result.Value!)
        {
            item.BetTypeLabel = label;
            item.BetType = tab;
        }

        // Top five are chosen from the full list before any filter, so the overview does not
        // change when the filter changes.
        return TabCalculation.Success(tab, result.Value!, ExpectedValueCalculator.GetTopExpectedValues(result.Value!, 5).ToList());
    }

    /// <summary>
    /// 賭式ごとの計算結果を UI コレクションへ反映し、ビュー・概要・全買い目一覧を更新する (UI スレッドで呼ぶ)
    /// </summary>
    private void ApplyCalculationResults(IReadOnlyList<TabCalculation> computed)
    {
        foreach (var result in computed)
        {
            // Old rows are unsubscribed before replacement so discarded rows no longer trigger
            // RecomputeSelection.
            var collection = _itemsByTab[result.Kind];
            UnsubscribeItems(collection);

            // A tab that failed last time and succeeds now must lose its old reason, hence the
            // unconditional remove.
            _unavailableReasonByTab.Remove(result.Kind);
            if (result.UnavailableReason != null)
            {
                collection.ReplaceAll(Array.Empty<ExpectedValueItem>());
                _top5ByTab[result.Kind].ReplaceAll(Array.Empty<ExpectedValueItem>());
                _unavailableReasonByTab[result.Kind] = result.UnavailableReason;
                continue;
            }

            // Only successful rows are subscribed; failed tabs end up empty with their reason
            // recorded.
            collection.ReplaceAll(result.Items);
            SubscribeItems(collection);
            _top5ByTab[result.Kind].ReplaceAll(result.Top5);
        }

        // The all-bets list is rebuilt before ApplyFilter so its view exists if the all-bets tab
        // is the selected one.
        RebuildAllBets();
        // Horse choices in the filter come from the cloned predictions, then the current tab's
        // conditions and predicate are refreshed.
        Filter.InitializeHorses(_predictions);
        Filter.UpdateForTab(SelectedTab);
        ApplyFilter();
        NotifyTabAvailabilityChanged();
    }

    /// <summary>
    /// タブの表示可否や案内表示、買い目追加の可否を更新する
    /// </summary>
    private void NotifyTabAvailabilityChanged()
    {
        // These three properties are computed from the selected tab and the reason map, so they
        // have no change events of their own.
        OnPropertyChanged(nameof(SelectedTabUnavailableReason));
        OnPropertyChanged(nameof(SelectionHintText));
        OnPropertyChanged(nameof(IsSelectionEnabled));
        NotifyAddToBetSlipChanged();
    }

    /// <summary>期待値の高い順 (期待値なしは末尾) の全賭式の買い目一覧を再構築する (行は各タブと同じ参照、階層化しない)</summary>
    private void RebuildAllBets()
    {
        // Rows with a value sort before rows without one, then by value and by probability, all
        // descending; e.g. values 1.2, null, 0.8 come out as 1.2, 0.8, null.
        AllBetsItems = BetTabCatalog.WithTicketType
            .SelectMany(definition => _itemsByTab[definition.Kind])
            .OrderByDescending(item => item.ExpectedValue.HasValue)
            .ThenByDescending(item => item.ExpectedValue ?? 0)
            .ThenByDescending(item => item.Probability)
            .ToList();

        // 全買い目は各タブの失敗/該当なしに関わらず他のタブで埋まるため、
        // 全買い目だけ空だった場合のみここで説明を出す (他に置く場所がない)
        _unavailableReasonByTab.Remove(BetTabKind.AllBets);
        // Per-tab reasons are kept in their own entries, so this message appears only when every
        // tab is empty.
        if (AllBetsItems.Count == 0)
        {
            _unavailableReasonByTab[BetTabKind.AllBets] = "どの賭式も期待値を計算できませんでした。理由は賭式ごとのタブで確認できます。";
        }

        NotifyTabAvailabilityChanged();
    }

    /// <summary>
    /// 指定された賭式の計算を呼び出す
    /// </summary>
    private Result<List<ExpectedValueItem>> InvokeCalculator(BetTabKind tab, string raceId, List<HorsePrediction> predictions)
    {
        return _calculator.Calculate(tab, raceId, predictions);
    }


    /// <summary>
    /// 指定した行を選択状態にし、選択リストを再構築する
    /// </summary>
    public void UpdateSelectedItems(IEnumerable<ExpectedValueItem> items)
    {
        // Duplicates in the input collapse here, so SelectedCount counts each row once.
        var selectedSet = new HashSet<ExpectedValueItem>(items);

        _suppressSelectionRecompute = true;
        try
        {
            // 全賭式のフラグを指定された選択にそろえる
            foreach (var item in EnumerateAllItems())
            {
                // Rows in every tab are aligned to the given set, with suppression on so this loop
                // fires no per-row recompute.
                item.IsVoteSelected = selectedSet.Contains(item);
            }

            // Also marks rows that are in the set but not in any tab collection.
            foreach (var item in selectedSet)
            {
                item.IsVoteSelected = true;
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }

        SelectedItems.Clear();
        // Unlike RecomputeSelection, this keeps the given rows whether or not they are visible in
        // the current view.
        SelectedItems.AddRange(selectedSet);
        SelectedCount = SelectedItems.Count;
        NotifySelectionContentChanged();
    }

    /// <summary>選択行ごとの計算 (確率の和・合成期待値) を再評価して表示を更新する</summary>
    private void NotifySelectionContentChanged()
    {
        OnPropertyChanged(nameof(SelectedProbabilitySumDisplay));
        OnPropertyChanged(nameof(SelectedCompositeExpectedValueDisplay));
    }

    /// <summary>全賭式 (非表示の行も含む) の行を列挙する</summary>
    private IEnumerable<ExpectedValueItem> EnumerateAllItems()
        => _itemsByTab.Values.SelectMany(items => items);

    /// <summary>選択中タブで現在表示されている行を列挙する (フィルター適用済みで、ビューのないタブは空)</summary>
    private IEnumerable<ExpectedValueItem> EnumerateVisibleItems()
        => GetCurrentView()?.Cast<ExpectedValueItem>() ?? Enumerable.Empty<ExpectedValueItem>();

    /// <summary>
    /// 賭票状態から表示中の行の選択リストを再構築する。
    /// </summary>
    private void RecomputeSelection()
    {
        if (_suppressSelectionRecompute) return;

        SelectedItems.Clear();
        // Only rows passing the current tab's view filter count, so hidden rows keep their flag
        // but are left out of sums and of what gets added.
        SelectedItems.AddRange(EnumerateVisibleItems().Where(i => i.IsVoteSelected));
        SelectedCount = SelectedItems.Count;
        NotifySelectionContentChanged();
        // IsAllVisibleSelected is computed on read, so it must be announced whenever the selection
        // is rebuilt.
        OnPropertyChanged(nameof(IsAllVisibleSelected));
    }

    /// <summary>表示中の行が全て選択されているか (表示中の行がない場合は false)</summary>
    public bool IsAllVisibleSelected
    {
        get
        {
            var visible = EnumerateVisibleItems().ToList();
            // With no visible rows, e.g. on an empty tab, this is false so a select-all checkbox
            // is not shown as checked.
            return visible.Count > 0 && visible.All(i => i.IsVoteSelected);
        }
    }

    /// <summary>指定した行の選択をトグルし、範囲選択の起点として記録する (Space キー用)</summary>
    /// <returns>トグル後の選択状態</returns>
    public bool ToggleSelection(ExpectedValueItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Flipping the flag raises PropertyChanged, which reaches OnItemPropertyChanged and
        // rebuilds the selection before the anchor is set.
        item.IsVoteSelected = !item.IsVoteSelected;
        SetSelectionAnchor(item);
        return item.IsVoteSelected;
    }

    /// <summary>
    /// 現在の選択状態を範囲選択の基準として保存し、指定した行を起点とする
    /// </summary>
    public void SetSelectionAnchor(ExpectedValueItem? item)
    {
        _selectionAnchor = item;
        // Scans all tabs, not only visible rows, so selections hidden by the filter are part of
        // the base too.
        _rangeBaseSelection = new HashSet<ExpectedValueItem>(
            EnumerateAllItems().Where(i => i.IsVoteSelected));
    }

    /// <summary>行の賭票状態を直接設定する (表示状態の上書きなし)</summary>
    public void SetSelection(ExpectedValueItem item, bool isSelected)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Goes through the same PropertyChanged path as a toggle but does not move the anchor or
        // the range base.
        item.IsVoteSelected = isSelected;
    }

    /// <summary>
    /// 起点から指定した行までの範囲をチェック状態にする
    /// 表示中の行リストから起点と対象の位置を取得し、どちらかが見つからない場合は対象の行をトグルする
    /// </summary>
    /// <param name="item">範囲選択の終点となった行</param>
    public void SelectRangeTo(ExpectedValueItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var visible = EnumerateVisibleItems().ToList();
        // A null anchor, or one filtered out of view, gives -1 and makes this call act as a toggle
        // that starts a new anchor.
        var anchorIndex = _selectionAnchor is { } anchor ? visible.IndexOf(anchor) : -1;
        var itemIndex = visible.IndexOf(item);

        if (anchorIndex < 0 || itemIndex < 0)
        {
            ToggleSelection(item);
            return;
        }

        // Works in either direction: anchor at index 5 and target at 2 give begin 2 and end 5.
        var begin = Math.Min(anchorIndex, itemIndex);
        var end = Math.Max(anchorIndex, itemIndex);

        _suppressSelectionRecompute = true;
        try
        {
            // Visible rows are first put back to the base snapshot, so a later shorter range, say
            // 2..3 after 2..5, clears rows 4 and 5 again.
            foreach (var row in visible)
            {
                row.IsVoteSelected = _rangeBaseSelection.Contains(row);
            }

            for (var i = begin; i <= end; i++)
            {
                visible[i].IsVoteSelected = true;
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }

        // One recompute after the bulk change, replacing the per-row recomputes suppressed above.
        RecomputeSelection();
    }

    /// <summary>表示されている行だけをまとめてチェック/解除する (非表示の行の選択は保持するが、範囲選択の基準は更新する)</summary>
    public void SetAllVisibleSelected(bool isSelected)
    {
        _suppressSelectionRecompute = true;
        try
        {
            foreach (var item in EnumerateVisibleItems())
            {
                item.IsVoteSelected = isSelected;
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }

        // The new base lets a following Shift range extend from this bulk state; the anchor itself
        // is kept.
        _rangeBaseSelection = new HashSet<ExpectedValueItem>(
            EnumerateAllItems().Where(i => i.IsVoteSelected));
        RecomputeSelection();
    }

    /// <summary>全賭式の賭票状態をクリアする</summary>
    private void ClearAllSelections()
    {
        _suppressSelectionRecompute = true;
        try
        {
            foreach (var item in EnumerateAllItems())
            {
                item.IsVoteSelected = false;
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }

        // Brings SelectedItems and SelectedCount back to zero after the suppressed loop.
        RecomputeSelection();
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on a row do not affect selection, so only IsVoteSelected triggers
        // a rebuild.
        if (e.PropertyName == nameof(ExpectedValueItem.IsVoteSelected))
        {
            RecomputeSelection();
        }
    }

    private void SubscribeItems(IEnumerable<ExpectedValueItem> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged += OnItemPropertyChanged;
        }
    }

    private void UnsubscribeItems(IEnumerable<ExpectedValueItem> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
        }
    }

    /// <summary>
    /// 計算を打ち切るための寿命キャンセル (<see cref="CancelPendingCalculation"/> で中断される)
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();

    /// <summary>
    /// フィルター変更の購読を解除し、実行中の計算を打ち切る
    /// 単独ウィンドウとして表示され、起動元 (出馬表) から直接破棄されないため、ウィンドウを閉じる前に呼ぶ
    /// </summary>
    public void CancelPendingCalculation()
    {
        // The filter may be supplied by the caller, so detaching stops its events from reaching
        // this instance after the window closes.
        Filter.FilterChanged -= ApplyFilter;
        // Cancels the token that CalculateAsync hands to its background work; a result that
        // arrives later is not applied.
        _lifetimeCts.Cancel();
    }

    /// <summary>
    /// 買い目カートのアプリ共通インスタンス (VotingWindow 利用可能時のみ)。
    /// </summary>
    public BetSlipCart? BetSlipCart => _votingContext?.BetSlipCart;

    /// <summary>「買い目に追加」ボタンのツールチップ (無効な理由をホバーで示す)</summary>
    public string AddToBetSlipToolTip
    {
        get
        {
            // Checks run in the same order as CanAddToBetSlip, so the first failing condition is
            // the one explained.
            if (_votingContext == null) return "この画面からは買い目に追加できません。";
            if (IsCalculating) return "期待値を計算中です。";
            if (!BetTabCatalog.Get(SelectedTab).IsBettable)
            {
                // Lists the labels of the tabs that carry a ticket type, so the hint names the
                // tabs where adding works.
                var selectable = string.Join("・", BetTabCatalog.WithTicketType.Select(d => d.Label));
                return $"買い目に追加するタブ (全賭式、または {selectable}) を選んでください。";
            }
            if (SelectedCount == 0) return "買い目に追加する行を選択してください。";
            return "選択した買い目を買い目ウィンドウに追加します (金額の決定・投票・PAT 形式のコピーは買い目ウィンドウで行います)。";
        }
    }

    /// <summary>
    /// Requires voting support, no calculation running, at least one visible selected row and a
    /// bettable tab.
    /// </summary>
    private bool CanAddToBetSlip()
        => _votingContext != null && !IsCalculating && SelectedCount > 0
        && BetTabCatalog.Get(SelectedTab).IsBettable;

    /// <summary>
    /// CanAddToBetSlip reads several properties without change events, so every caller that changes
    /// them calls this.
    /// </summary>
    private void NotifyAddToBetSlipChanged()
    {
        AddToBetSlipCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(AddToBetSlipToolTip));
    }

    [ObservableProperty]
    private string _addedMessage = string.Empty;

    /// <summary>現在の行選択を買い目カートに追加する</summary>
    [RelayCommand(CanExecute = nameof(CanAddToBetSlip))]
    private void AddToBetSlip()
    {
        // Repeated here because the command can be invoked without going through CanExecute first.
        if (_votingContext == null || !CanAddToBetSlip()) return;

        ErrorMessage = string.Empty;
        AddedMessage = string.Empty;
        try
        {
            var entries = BuildBetSlipEntries();
            // BuildBetSlipEntries has already set ErrorMessage when it returns null, so the cart
            // stays untouched.
            if (entries == null)
            {
                return;
            }

            var cart = _votingContext.BetSlipCart;
            // Counted before Add so rows already in the cart can be reported; e.g. 5 entries with
            // 2 already present and Add returning 3 shows both counts.
            var alreadyInCart = entries.Count(cart.Contains);
            var added = cart.Add(entries);
            // Clears the selection only after a successful add; the catch path leaves it as it
            // was.
            RequestSelectionReset();
            AddedMessage = (added > 0 ? $"{added}点を買い目に追加しました。" : string.Empty)
                + (alreadyInCart > 0 ? $"{alreadyInCart}点は追加済みです。" : string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "賭式別期待値から買い目に追加できませんでした (RaceId={RaceId})", _raceId);
            ErrorMessage = "買い目に追加できませんでした。ログを確認してください。";
        }
    }

    /// <summary>買い目画面を開く (OpenBetSlip デリゲート経由で VotingWindow を開く)</summary>
    [RelayCommand]
    private void OpenBetSlip()
    {
        // Does nothing when there is no voting context.
        _votingContext?.OpenBetSlip();
    }

    /// <summary>同一カート内で買い目を区別するキー (賭式 + 馬番列)</summary>
    private static string BetSlipKey(BetTabKind kind, ExpectedValueItem item)
        => $"{kind}|{string.Join("-", item.HorseNumbers)}";

    /// <summary>選択中の各行から <see cref="BetSlipEntry"/> を組み立てる。解釈できない行はスキップする</summary>
    /// <remarks>レースIDを解釈できない場合や追加できる行がない場合は null</remarks>
    private IReadOnlyList<BetSlipEntry>? BuildBetSlipEntries()
    {
        // VoteTicket の組み立てに必要な開催日・場コード・レース番号はレースIDから単一のパースで得る
        if (string.IsNullOrEmpty(_raceId) || !TryParseRaceIdForVote(_raceId,
                out var kaisaiDate, out var jyoCd, out var raceNum))
        {
            // Without date, place code and race number no entry can be built, so the whole add is
            // refused.
            Log.Warning("レースIDから投票券を組み立てられませんでした: {RaceId}", _raceId);
            ErrorMessage = "このレースの情報が不足しているため、買い目に追加できません。";
            return null;
        }

        var raceLabel = _exportContext is { } ctx ? $"{ctx.CourseName}{ctx.RaceNum}R" : $"{raceNum}R";
        DateTime? raceStartTime;
        try
        {
            // A failing provider only loses the start time; the entries are still created.
            raceStartTime = _raceStartTimeProvider?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "発走時刻を取得できませんでした (RaceId={RaceId})", _raceId);
            raceStartTime = null;
        }

        var entries = new List<BetSlipEntry>(SelectedItems.Count);
        var seenInBatch = new HashSet<string>(StringComparer.Ordinal);
        var skipped = 0;

        foreach (var item in SelectedItems)
        {
            // A row whose bet type cannot be decided, or that has no ticket type, is skipped and
            // counted.
            var kind = TryGetBetKindForItem(item);
            if (kind == null || !BetTabCatalog.TryGetTicketType(kind.Value, out var ticketType))
            {
                Log.Warning("賭式を確定できない買い目をスキップしました");
                skipped++;
                continue;
            }

            var key = BetSlipKey(kind.Value, item);
            // A second row with the same key in this batch is dropped silently and not counted as
            // skipped.
            if (!seenInBatch.Add(key)) continue;

            try
            {
                // Built only as a check with a stake of 100 and then discarded; if the constructor
                // throws, the row is skipped and counted.
                _ = new VoteTicket(
                    kaisaiDate,
                    jyoCd,
                    raceNum,
                    ticketType,
                    item.HorseNumbers,
                    100);
            }
            catch (Exception ex)
            {
                VotingLog.WarningWithoutDetails(ex, "投票券を組み立てられない買い目をスキップしました");
                skipped++;
                continue;
            }

            entries.Add(new BetSlipEntry(
                key: key,
                raceId: _raceId,
                raceLabel: raceLabel,
                ticketType: ticketType,
                ticketTypeLabel: BetTabCatalog.Get(kind.Value).Label,
                horseNumbers: item.HorseNumbers,
                combinationLabel: item.UsesWakuban ? $"{item.Combination} (枠)" : item.Combination,
                kaisaiDate: kaisaiDate,
                jyoCd: jyoCd,
                raceNum: raceNum,
                probability: item.Probability,
                odds: item.Odds,
                oddsMax: item.IsOddsRange ? item.OddsMax : null,
                isTentativeOdds: false,
                // 追加時点のオッズを固定する (根拠表示用)
                oddsSnapshot: OddsSnapshot.FromItem(item),
                // 生成時点の予測値を複製して固定する (根拠表示用。後から予測が差し替わっても変わらない)
                horses: _predictions,
                modelName: _modelName,
                raceStartTime: raceStartTime,
                courseName: _exportContext?.CourseName));
        }

        // Every selected row was skipped or duplicated, so nothing is added.
        if (entries.Count == 0)
        {
            Log.Warning("選択された買い目の賭式を確定できませんでした (RaceId={RaceId})", _raceId);
            ErrorMessage = "選択した買い目の賭式を判定できませんでした。選び直してください。";
            return null;
        }

        if (skipped > 0)
        {
            // Set alongside a successful result, so the user sees both the added count and how
            // many rows were left out.
            ErrorMessage = $"投票券を組み立てられない買い目 {skipped} 点は追加しませんでした。";
        }

        return entries;
    }

    /// <summary>行の所属賭式を確定する。全賭式タブの行は <see cref="ExpectedValueItem.BetType"/> から</summary>
    private BetTabKind? TryGetBetKindForItem(ExpectedValueItem item)
    {
        var current = SelectedTab;
        var definition = BetTabCatalog.Get(current);

        // On tabs that represent one bet type, the tab decides the kind for every row, and a tab
        // without a ticket type yields null.
        if (!definition.CarriesTicketTypePerRow)
        {
            return definition.TicketType.HasValue ? current : null;
        }

        // On tabs whose rows carry their own kind, such as all bets, the row's BetType stamped in
        // CalculateTabCore is used when the catalog knows it and gives it a ticket type.
        return BetTabCatalog.TryGet(item.BetType, out var itemDefinition) && itemDefinition.TicketType.HasValue
            ? item.BetType
            : null;
    }

    /// <summary>
    /// レースIDから投票券に必要な (開催日, 場コード, レース番号) を取り出す
    /// </summary>
    /// <remarks>
    /// 先頭 8 ケタが開催日、続く 2 ケタが場コード、15〜16 ケタ目がレース番号。
    /// </remarks>
    private static bool TryParseRaceIdForVote(string? raceId, out string kaisaiDate, out string jyoCd, out int raceNum)
    {
        kaisaiDate = string.Empty;
        jyoCd = string.Empty;
        raceNum = 0;
        // The outputs are set before this check, so callers get empty values and 0 on failure; IDs
        // shorter than 16 characters fail.
        if (string.IsNullOrEmpty(raceId) || raceId.Length < 16) return false;

        kaisaiDate = raceId[..8];
        jyoCd = raceId.Substring(8, 2);
        // Characters 10 to 13 are not read; NumberStyles.None accepts only digits, so "01" parses
        // to 1 but a sign or space fails.
        return int.TryParse(raceId.Substring(14, 2), NumberStyles.None, CultureInfo.InvariantCulture, out raceNum);
    }

    /// <summary>
    /// 選択中の賭式の表示ビューへフィルター述語を再設定し、表示を更新する
    /// </summary>
    /// <remarks>
    /// ICollectionView.Filter は表示する行だけを左右し、元の ItemsSource は変わらない。
    /// </remarks>
    private void ApplyFilter()
    {
        // Only the selected tab's view receives the predicate; other views keep their earlier
        // filter until they are selected.
        var predicate = Filter.BuildFilter(SelectedTab);

        var current = GetCurrentView();
        if (current != null)
        {
            current.Filter = predicate;
        }

        // 表示対象の集合が変わるので、選択リセットと範囲選択の起点ロスト防止を行う
        RequestSelectionReset();
    }

    /// <summary>
    /// 選択状態リセットを一元窓口で要求する
    /// フィルター変更・タブ切り替え・計算開始・買い目追加から呼ばれ、
    /// 範囲選択の起点を破棄して全賭式の選択をクリアする
    /// </summary>
    private void RequestSelectionReset()
    {
        // 起点を破棄することで、次回の範囲選択が必ず単一セル選択からの新規起点 (Shift なし相当) になる
        _selectionAnchor = null;
        // A new empty base means a range right after a reset does not restore rows selected before
        // it.
        _rangeBaseSelection = new HashSet<ExpectedValueItem>();
        // Also brings SelectedCount to zero through RecomputeSelection.
        ClearAllSelections();
    }

    /// <summary>
    /// Returns null for a tab with no registered view, such as the all-bets tab before the first
    /// calculation.
    /// </summary>
    private ICollectionView? GetCurrentView() => _viewsByTab.TryGetValue(SelectedTab, out var view) ? view : null;

    /// <summary>
    /// レースID・コース名からエクスポート文脈を設定する
    /// </summary>
    public void SetExportContext(string raceId, string courseName)
    {
        // A null result is logged and leaves entries using only the parsed race number in their
        // label.
        _exportContext = PatBetExportContext.TryParse(raceId, courseName);
        if (_exportContext == null)
        {
            Log.Warning("RaceIdの形式が不正です: {RaceId}", raceId);
        }

        // 買い目追加の可否表示を更新する
        NotifyAddToBetSlipChanged();
    }
}
