/*
 * Shows positive expected-value bets for a set of race predictions, lets the user check rows and
 * sends the checked rows to a bet-slip cart without choosing amounts. AggregateAsync snapshots the
 * predictions, and RecomputeAsync aggregates only bet types missing from the per-type cache on a
 * worker thread, always at threshold 0. RebuildSelectedEdges and RefreshEdges merge the cached
 * edges for the checked bet types, filter them by EvThreshold into EdgeBets, and carry check
 * states over. A generation counter discards stale aggregation results, and a single queued
 * snapshot is processed when the running aggregation finishes. Selection state flows from each
 * row's IsVoteSelected through RecomputeSelection into counts, summaries and the add command's
 * enabled state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.EdgeFinder;
using GalreMex.Services.EdgeFinder.Models;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.License;
using GalreMex.Services.Training.Models;
using GalreMex.Services.TrackRecord;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.Ipat;
using Serilog;

namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 妙味ファインダーウィンドウの ViewModel。
/// 一度集約した結果に対して、券種ごとの妙味を表示するビュー。
///
/// 集約（モデル推論を含む重い処理）は <see cref="AggregateAsync"/> で走り、
/// 集約済みの券種としきい値の変更は集約済みデータの絞り込みだけで済む。
/// 買い目に追加する操作は金額を必要としない。
/// </summary>
public partial class EdgeFinderWindowViewModel : ObservableObject
{
    /// <summary>
    /// Shared empty lookup used whenever no rows are shown, so GetResolvedStartTime then returns
    /// null for every race.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DateTime?> EmptyStartTimes =
        new Dictionary<string, DateTime?>(StringComparer.Ordinal);
    /// <summary>
    /// A race start time fetched less than this long ago is reused unless a forced refresh is
    /// requested.
    /// </summary>
    private static readonly TimeSpan RaceStartTimeCacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 推奨賭け金の合成に使う設定の束。
    /// 3 つのどれが変わっても再集約（表示値をその時点の設定で作り直す）を走らせる。
    /// </summary>
    private readonly record struct StakingSettings(decimal Bankroll, int FractionPercent, bool IsLocked);

    private readonly IExpectedValueCalculator _calculator;
    private readonly ITrackRecordStore _trackRecordStore;
    private readonly IFeatureGateService? _featureGate;
    private readonly AppSettings? _appSettings;

    [ObservableProperty] private double _evThreshold = 1.0;
    [ObservableProperty] private bool _includeTansho;
    [ObservableProperty] private bool _includeFukusho;
    [ObservableProperty] private bool _includeWakuren;
    [ObservableProperty] private bool _includeUmaren = true;
    [ObservableProperty] private bool _includeWide;
    [ObservableProperty] private bool _includeUmatan;
    [ObservableProperty] private bool _includeSanrenpuku = true;
    [ObservableProperty] private bool _includeSanrentan;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string _trackRecordBanner = string.Empty;
    // 適用する学習済みモデルに学習期間外の実績があるか。
    [ObservableProperty] private bool _hasTrackRecord;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _addedMessage = string.Empty;
    [ObservableProperty] private string _aggregationErrorMessage = string.Empty;

    /// <summary>
    /// Current prediction snapshot; it is replaced only by BeginAggregation, and start-time lookups
    /// and bet-slip entries read horses and course names from it.
    /// </summary>
    private IReadOnlyList<PredictionResult> _results = new List<PredictionResult>();
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Holds only the latest snapshot requested while a calculation runs; each newer request
    /// overwrites the older one.
    /// </summary>
    private List<PredictionResult>? _queuedResults;
    /// <summary>
    /// Incremented by every RecomputeAsync and BeginAggregation; an aggregation whose captured
    /// value no longer matches is stale and its results, errors and IsCalculating reset are
    /// ignored.
    /// </summary>
    private int _aggregationGeneration;
    /// <summary>
    /// Staking settings the cached edges were built with; null until the first recompute.
    /// </summary>
    private StakingSettings? _cachedEdgesStaking;

    /// <summary>
    /// ウィンドウが集約を中止しない限り、最後に開始した集約を待機可能なタスク。
    /// </summary>
    public Task PendingAggregation { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Per-bet-type edges aggregated at threshold 0, cleared when new results arrive or the staking
    /// settings change.
    /// </summary>
    private readonly Dictionary<EdgeBetType, List<EdgeBet>> _edgesByBetType = new();
    /// <summary>
    /// Sorted but unfiltered edges of the checked bet types; RefreshEdges applies the threshold to
    /// this list.
    /// </summary>
    private List<EdgeBet> _allEdges = new();

    public ObservableCollection<EdgeBet> EdgeBets { get; } = new();
    public ICollectionView EdgeBetsView { get; }

    [ObservableProperty] private bool _isCalculating;

    /// <summary>再計算中は券種チェックボックスを無効化するための補助プロパティ。</summary>
    public bool IsBetTypeSelectionEnabled => !IsCalculating;

    /// <summary>
    /// 画面で選んだ券種の妙味を集める。
    /// 券種単位の集約結果はキャッシュするため、券種を後から足しても、
    /// 一度選んだ券種の再集約は走らない。
    /// </summary>
    private async Task RecomputeAsync()
    {
        // Claiming a new generation here makes any aggregation still running for an earlier
        // request discard its results.
        int generation = ++_aggregationGeneration;
        try
        {
            StakingSettings staking = ReadStakingSettings();
            // Record-struct value equality: a change in bankroll, fraction or lock state
            // invalidates every cached bet type, because stake recommendations are built into the
            // edges.
            if (_cachedEdgesStaking is { } prior && prior != staking)
            {
                _edgesByBetType.Clear();
            }
            _cachedEdgesStaking = staking;

            // For example, with Umaren and Sanrenpuku cached and Wide newly checked, only Wide is
            // aggregated; unchecking a type leaves the list empty and takes the synchronous
            // rebuild path.
            var missing = SelectedBetTypes().Where(betType => !_edgesByBetType.ContainsKey(betType)).ToList();
            if (missing.Count == 0)
            {
                RebuildSelectedEdges();
                return;
            }

            // Fields are captured into locals so the worker thread does not read the view model's
            // state while it runs.
            var results = _results;
            var calculator = _calculator;
            var token = _lifetimeCts.Token;
            // Disables the bet-type checkboxes and the add command until this generation finishes.
            IsCalculating = true;

            // 集約はモデル推論込みで重いため、
            // UI スレッドから切り離して実行する。
            var aggregated = await Task.Run(
                () => missing.ToDictionary(
                    betType => betType,
                    betType => EdgeBetAggregator.Aggregate(
                        results,
                        calculator,
                        // Every edge is cached; EvThreshold filters them when shown (RebuildSelectedEdges).
                        threshold: 0.0,
                        betTypes: new[] { betType },
                        stakingBankroll: staking.Bankroll,
                        stakingFractionPercent: staking.FractionPercent,
                        stakingLocked: staking.IsLocked,
                        cancellationToken: token)),
                token);

            // 集約中にウィンドウ (=ViewModel) が閉じられた場合は、結果を反映しない。
            if (token.IsCancellationRequested || generation != _aggregationGeneration)
            {
                return;
            }

            // Settings are re-read after the await; if they moved meanwhile, the nested call
            // starts a newer generation, so this call's finally leaves IsCalculating and the queue
            // to that nested call.
            if (ReadStakingSettings() != staking)
            {
                Log.Debug("集約中に推奨賭け金の設定が変わったため、計算結果を破棄してやり直します");
                await RecomputeAsync();
                return;
            }

            // Results are merged into the cache only after both staleness checks pass, so a
            // discarded run never populates it.
            foreach (var kvp in aggregated)
            {
                _edgesByBetType[kvp.Key] = kvp.Value;
            }
            // A successful aggregation clears the earlier aggregation error and the last "added"
            // notice.
            AggregationErrorMessage = string.Empty;
            AddedMessage = string.Empty;
            RebuildSelectedEdges();
        }
        catch (OperationCanceledException)
        {
            Log.Debug("妙味の集約を打ち切りました (ウィンドウが閉じられた)");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "妙味の集約中にエラーが発生しました");
            // Only the current generation reports an error; a superseded run failing silently
            // keeps the banner consistent with what is shown.
            if (generation == _aggregationGeneration)
            {
                AggregationErrorMessage = "妙味の集約に失敗しました。表示が最新でない可能性があります。";
            }
        }
        finally
        {
            if (generation == _aggregationGeneration)
            {
                IsCalculating = false;
            }
        }

        // Runs after the finally so IsCalculating is already false; the queued snapshot starts a
        // new generation and is awaited here, so the task returned by AggregateAsync covers the
        // queued run too.
        if (!_lifetimeCts.IsCancellationRequested
            && generation == _aggregationGeneration
            && _queuedResults is { } queued)
        {
            _queuedResults = null;
            BeginAggregation(queued);
            await RecomputeAsync();
        }
    }

    /// <summary>
    /// 選択中の券種の妙味を集約結果から合成し、期待値しきい値で絞り込んで表示する。
    /// しきい値のスライダー操作は、モデル推論を含む再集約を伴わない。
    /// </summary>
    private void RebuildSelectedEdges()
    {
        // Bet types not yet in the cache are skipped rather than shown empty, which happens while
        // their aggregation is still running.
        _allEdges = EdgeBetAggregator.SortForDisplay(
            SelectedBetTypes()
                .Where(betType => _edgesByBetType.ContainsKey(betType))
                .SelectMany(betType => _edgesByBetType[betType]));

        RefreshEdges();
    }

    private void RefreshEdges()
    {
        // Check states of the rows being replaced, keyed by VoteStateKey; when keys repeat, the
        // first row wins.
        var previousStates = EdgeBets.GroupBy(e => e.VoteStateKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Old rows are detached before clearing so their later property changes no longer trigger
        // selection recomputes.
        UnsubscribeEdges(EdgeBets);
        EdgeBets.Clear();

        var now = Now;
        // Filtering happens here, not in the aggregator: with EvThreshold 1.0 an edge of 0.95 is
        // hidden and one of 1.20 is shown, and moving the slider needs no re-aggregation.
        foreach (var edge in _allEdges.Where(e => e.ExpectedValue >= EvThreshold))
        {
            // Cached start times are used here; a provider call happens only when a race's cache
            // entry is absent or older than the TTL.
            ApplyStartedState(edge, ResolveRaceStartTime(edge.RaceId, forceRefresh: false), now);
            if (previousStates.TryGetValue(edge.VoteStateKey, out var previous))
            {
                edge.CarryOverVoteStateFrom(previous);
            }
            EdgeBets.Add(edge);
        }
        // Rows are subscribed only after all are added, and the selection is recomputed once
        // afterwards.
        SubscribeEdges(EdgeBets);
        RecomputeSelection();

        // Counts only successful predictions, so failed races are excluded from the race count in
        // the summary.
        int raceCount = _results.Count(r => r != null && r.IsSuccess);
        Summary = HasAnyBetTypeSelected
            ? $"対象レース {raceCount} / 妙味 {EdgeBets.Count} 件 (期待値 ≧ {EvThreshold:F2})"
            : "券種を1つ以上選択してください";
        OnPropertyChanged(nameof(HasEdges));
    }

    /// <summary>
    /// Order follows the declaration order of the checkboxes; an empty result means nothing is
    /// aggregated or shown.
    /// </summary>
    private IReadOnlyCollection<EdgeBetType> SelectedBetTypes()
    {
        var selectedBetTypes = new List<EdgeBetType>();
        if (IncludeTansho) selectedBetTypes.Add(EdgeBetType.Tansho);
        if (IncludeFukusho) selectedBetTypes.Add(EdgeBetType.Fukusho);
        if (IncludeWakuren) selectedBetTypes.Add(EdgeBetType.Wakuren);
        if (IncludeUmaren) selectedBetTypes.Add(EdgeBetType.Umaren);
        if (IncludeWide) selectedBetTypes.Add(EdgeBetType.Wide);
        if (IncludeUmatan) selectedBetTypes.Add(EdgeBetType.Umatan);
        if (IncludeSanrenpuku) selectedBetTypes.Add(EdgeBetType.Sanrenpuku);
        if (IncludeSanrentan) selectedBetTypes.Add(EdgeBetType.Sanrentan);
        return selectedBetTypes;
    }

    /// <summary>
    /// The voting context's clock, when present, drives every started-race check and start-time
    /// cache age.
    /// </summary>
    private DateTime Now => _votingContext?.NowProvider() ?? DateTime.Now;

    /// <summary>集約または買い目への追加で起きたエラーを表示用に合成する。</summary>
    public bool HasError => !string.IsNullOrEmpty(DisplayedErrorMessage);

    /// <summary>
    /// Joins the aggregation error and the add error with a space, so both can show at once; empty
    /// when neither is set.
    /// </summary>
    public string DisplayedErrorMessage
        => CombineNotices(AggregationErrorMessage, ErrorMessage) ?? string.Empty;

    private void NotifyErrorDisplayChanged()
    {
        OnPropertyChanged(nameof(DisplayedErrorMessage));
        OnPropertyChanged(nameof(HasError));
    }

    /// <summary>リスト上でチェックされた行だけを追跡する。</summary>
    public List<EdgeBet> SelectedItems { get; } = new();

    [ObservableProperty] private int _selectedCount;

    /// <summary>
    /// Set during bulk changes so each row's IsVoteSelected change does not recompute the
    /// selection; callers recompute once afterwards.
    /// </summary>
    private bool _suppressSelectionRecompute;
    private EdgeBet? _selectionAnchor;
    /// <summary>
    /// Rows that were checked when the anchor was set; every Shift range selection starts from this
    /// set.
    /// </summary>
    private HashSet<EdgeBet> _rangeBaseSelection = new();

    // 未設定なら買い目への追加ボタンは無効になる。
    private readonly ManualVotingContext? _votingContext;
    private Func<string, PredictionResult, DateTime?>? _raceStartTimeProvider;
    private string? _modelName;
    private IReadOnlyDictionary<string, DateTime?> _lastResolvedStartTimes = EmptyStartTimes;
    private readonly Dictionary<string, (DateTime? StartTime, DateTime FetchedAt)> _raceStartTimeCache
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts distinct race IDs among checked rows, so three combinations from one race count as
    /// one race.
    /// </summary>
    public int SelectedRaceCount => SelectedItems.Select(e => e.RaceId).Distinct(StringComparer.Ordinal).Count();

    public string SelectedSummaryText => $"{SelectedRaceCount}レース / {SelectedCount}点";

    public BetSlipCart? BetSlipCart => _votingContext?.BetSlipCart;

    public EdgeFinderWindowViewModel(
        IExpectedValueCalculator calculator,
        ITrackRecordStore trackRecordStore,
        IFeatureGateService? featureGate = null,
        AppSettings? appSettings = null,
        ManualVotingContext? votingContext = null)
    {
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _trackRecordStore = trackRecordStore ?? throw new ArgumentNullException(nameof(trackRecordStore));
        _featureGate = featureGate;
        _appSettings = appSettings;
        _votingContext = votingContext;
        // The default view of EdgeBets defines "visible" rows and their order for every selection
        // method.
        EdgeBetsView = CollectionViewSource.GetDefaultView(EdgeBets);
    }

    /// <summary>
    /// 発走時刻の取得元と、買い目に記録するモデル名を設定し、発走済み表示を更新する。
    /// </summary>
    public void ConfigureVoting(Func<string, PredictionResult, DateTime?>? raceStartTimeProvider, string? modelName)
    {
        _raceStartTimeProvider = raceStartTimeProvider;
        _modelName = modelName;
        // Start times are re-resolved at once so the started notices reflect the new provider.
        RefreshStartedStates();
    }

    /// <summary>
    /// 適用する学習済みモデルを設定する。そのモデルの実績を画面表示用に解決し、
    /// 未評価ならその旨の注意文を合成する。
    /// </summary>
    public void SetModel(SavedModelInfo? model)
    {
        if (model == null)
        {
            HasTrackRecord = false;
            TrackRecordBanner = string.Empty;
            return;
        }

        // The store's entries are narrowed to one display entry; null leads to the "no track
        // record yet" banner instead of a summary.
        var entry = TrackRecordSelector.SelectDisplayEntry(_trackRecordStore.GetEntries(model.Name));
        if (entry == null)
        {
            HasTrackRecord = false;
            TrackRecordBanner = $"モデル「{model.Name}」には学習期間外のバックテスト実績がまだありません。"
                                + "バックテストページで学習期間より後の期間を検証すると、ここに実績が表示されます。";
            return;
        }

        HasTrackRecord = true;
        TrackRecordBanner = $"学習期間外の検証実績 ({model.Name}): {TrackRecordFormatter.FormatSummary(entry)}";
    }

    // 一度も集約していなければ券種が選ばれていても false。
    public bool HasEdges => EdgeBets.Count > 0;

    public bool HasAnyBetTypeSelected => SelectedBetTypes().Count > 0;

    /// <summary>
    /// 指定されたレースの予測結果を集約する。
    /// 推論を伴うため計算は別スレッドで実行し、ディープコピーは呼び出し側スレッドで行う。
    /// 進行中の計算がある場合は最後の要求だけをキューし、進行中の計算が完了した後に処理する。
    /// </summary>
    public Task AggregateAsync(IReadOnlyList<PredictionResult> results)
    {
        // Horses are cloned on the caller's thread before any early return, so later changes to
        // the caller's predictions cannot reach the worker thread; null entries are dropped and a
        // null list becomes empty.
        var snapshot = results == null
            ? new List<PredictionResult>()
            : results.Where(r => r != null).Select(r => r.WithClonedHorses()).ToList();

        // After the window has been closed, no aggregation starts and the existing task is
        // returned.
        if (_lifetimeCts.IsCancellationRequested)
        {
            return PendingAggregation;
        }
        // A running calculation is not interrupted; the snapshot waits in the queue until
        // RecomputeAsync finishes it.
        if (IsCalculating)
        {
            _queuedResults = snapshot;
            return PendingAggregation;
        }

        BeginAggregation(snapshot);
        return PendingAggregation = RecomputeAsync();
    }

    /// <summary>表示中のデータを新しい集約結果へ切り替える。完了待ちの集約は世代で読み捨てる。</summary>
    private void BeginAggregation(List<PredictionResult> results)
    {
        _results = results;
        _aggregationGeneration++;
        // Clearing the cache forces every checked bet type to be re-aggregated from the new
        // results.
        _edgesByBetType.Clear();
    }

    /// <summary>
    /// The lifetime token cannot be reset, so after this call AggregateAsync no longer starts work
    /// and the queue is not processed.
    /// </summary>
    public void CancelPendingAggregation() => _lifetimeCts.Cancel();

    /// <summary>
    /// 推奨賭け金の合成に使う設定を読む。値は読む都度正規化する。
    /// </summary>
    private StakingSettings ReadStakingSettings() => new()
    {
        Bankroll = _appSettings != null ? GalreMex.StakingSettings.ClampKellyBankroll(_appSettings.Prediction.KellyBankroll) : 100000,
        FractionPercent = _appSettings != null ? GalreMex.StakingSettings.ClampKellyFractionPercent(_appSettings.Prediction.KellyFractionPercent) : 25,
        IsLocked = _featureGate != null && !_featureGate.CanStakingOptimization,
    };

    /// <summary>
    /// False when no row is visible, so an empty list never shows as "all selected".
    /// </summary>
    public bool IsAllVisibleSelected => EnumerateVisibleEdges().ToList() is { Count: > 0 } visible
                                     && visible.All(e => e.IsVoteSelected);

    /// <summary>
    /// 現在表示中の妙味だけを対象にする。
    /// 未表示行を選択対象へ混ぜない。
    /// </summary>
    private IEnumerable<EdgeBet> EnumerateVisibleEdges() => EdgeBetsView.Cast<EdgeBet>();

    /// <summary>1行選択を反転し、次の Shift 範囲選択の起点にする。</summary>
    public bool ToggleSelection(EdgeBet edge)
    {
        if (edge == null)
        {
            throw new ArgumentNullException(nameof(edge));
        }

        // Flipping the row raises its PropertyChanged, which recomputes the selection through
        // OnEdgePropertyChanged.
        edge.IsVoteSelected = !edge.IsVoteSelected;
        SetSelectionAnchor(edge);
        return edge.IsVoteSelected;
    }

    /// <summary>Shift 範囲選択の開始行と、その時点の選択状態を記録する。</summary>
    public void SetSelectionAnchor(EdgeBet edge)
    {
        _selectionAnchor = edge;
        // The base set is captured after the toggle, so the clicked row's new state is kept by
        // later Shift selections.
        _rangeBaseSelection = new HashSet<EdgeBet>(EnumerateVisibleEdges().Where(e => e.IsVoteSelected));
    }

    /// <summary>Ctrl クリックなど、明示された単一行だけの選択状態を設定する。</summary>
    public void SetSelection(EdgeBet edge, bool isSelected)
    {
        if (edge == null)
        {
            throw new ArgumentNullException(nameof(edge));
        }

        edge.IsVoteSelected = isSelected;
    }

    /// <summary>最後にクリックした行から指定行までを、表示順に選択する。</summary>
    public void SelectRangeTo(EdgeBet edge)
    {
        if (edge == null)
        {
            throw new ArgumentNullException(nameof(edge));
        }

        var visible = EnumerateVisibleEdges().ToList();
        // Falls back to a plain toggle when there is no anchor or when the anchor or target is no
        // longer visible, for example after a threshold change hid it.
        int anchor = _selectionAnchor == null ? -1 : visible.IndexOf(_selectionAnchor);
        int selected = visible.IndexOf(edge);
        if (anchor < 0 || selected < 0)
        {
            ToggleSelection(edge);
            return;
        }

        // Inclusive range regardless of direction: anchor at index 5 and target at index 2 select
        // rows 2 to 5.
        int start = Math.Min(anchor, selected);
        int end = Math.Max(anchor, selected);

        _suppressSelectionRecompute = true;
        try
        {
            // Resetting to the base set first makes a second Shift click shrink the range: anchor
            // 2, then click 5, then click 3 leaves rows 4 and 5 unchecked unless they were in the
            // base set.
            foreach (var visibleEdge in visible)
            {
                SetSelection(visibleEdge, _rangeBaseSelection.Contains(visibleEdge));
            }
            for (int i = start; i <= end; i++)
            {
                SetSelection(visible[i], isSelected: true);
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }

        RecomputeSelection();
    }

    /// <summary>絞り込み後の表示行だけを一括選択する。</summary>
    public void SetAllVisibleSelected(bool isSelected)
    {
        _suppressSelectionRecompute = true;
        try
        {
            foreach (var e in EnumerateVisibleEdges())
            {
                SetSelection(e, isSelected);
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }
        // The bulk result becomes the new base, so a following Shift range adds to it rather than
        // undoing it.
        _rangeBaseSelection = new HashSet<EdgeBet>(EnumerateVisibleEdges().Where(e => e.IsVoteSelected));

        RecomputeSelection();
    }

    /// <summary>チェック行からレース件数・点数を再計算する。</summary>
    private void RecomputeSelection()
    {
        if (_suppressSelectionRecompute)
        {
            return;
        }

        SelectedItems.Clear();
        // Only visible checked rows count; checked rows removed by the threshold filter are not
        // sent to the bet slip.
        SelectedItems.AddRange(EnumerateVisibleEdges().Where(e => e.IsVoteSelected));

        SelectedCount = SelectedItems.Count;

        OnPropertyChanged(nameof(IsAllVisibleSelected));
        OnPropertyChanged(nameof(SelectedRaceCount));
        OnPropertyChanged(nameof(SelectedSummaryText));
        // The add command's enabled state depends on SelectedCount and must follow every selection
        // change.
        NotifyVoteExecutabilityChanged();
    }

    private void OnEdgePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EdgeBet.IsVoteSelected))
        {
            RecomputeSelection();
        }
    }

    private void SubscribeEdges(IEnumerable<EdgeBet> edges)
    {
        foreach (var edge in edges)
        {
            edge.PropertyChanged += OnEdgePropertyChanged;
        }
    }

    private void UnsubscribeEdges(IEnumerable<EdgeBet> edges)
    {
        foreach (var edge in edges)
        {
            edge.PropertyChanged -= OnEdgePropertyChanged;
        }
    }

    /// <summary>
    /// 買い目に送るには左端のチェックが必要。クリックした行を暗黙に送らないため。
    /// </summary>
    private bool CanAddToBetSlip()
        => _votingContext != null && !IsCalculating && SelectedCount > 0;

    /// <summary>
    /// Reasons are checked in the same order as CanAddToBetSlip, so the tooltip names the first
    /// condition blocking the add.
    /// </summary>
    public string AddToBetSlipToolTip
    {
        get
        {
            if (_votingContext == null)
            {
                return "この画面からは買い目に追加できません。";
            }
            if (IsCalculating)
            {
                return "妙味を計算中です。";
            }
            if (SelectedCount == 0)
            {
                return "買い目に追加する行を選択してください。";
            }
            return "選択した買い目を買い目ウィンドウに追加します (金額の決定と投票は買い目ウィンドウで行います)。";
        }
    }

    /// <summary>買い目への追加のツールチップとコマンドの実行可否を更新する。</summary>
    private void NotifyVoteExecutabilityChanged()
    {
        OnPropertyChanged(nameof(AddToBetSlipToolTip));
        AddToBetSlipCommand.NotifyCanExecuteChanged();
    }

    public void RefreshStartedStates() => RefreshStartedStates(forceStartTimeRefresh: false);

    private void RefreshStartedStates(bool forceStartTimeRefresh)
    {
        // With no rows, the last resolved start times are reset so bet-slip entries cannot pick up
        // times from an earlier list.
        if (EdgeBets.Count == 0)
        {
            _lastResolvedStartTimes = EmptyStartTimes;
            return;
        }
        var now = Now;
        var startTimes = new Dictionary<string, DateTime?>(StringComparer.Ordinal);
        // Each race is resolved once per pass even when it has many rows.
        foreach (var edge in EdgeBets)
        {
            if (!startTimes.ContainsKey(edge.RaceId))
            {
                startTimes[edge.RaceId] = ResolveRaceStartTime(edge.RaceId, forceStartTimeRefresh);
            }
        }
        // Stored before notices are applied; GetResolvedStartTime reads it when building bet-slip
        // entries.
        _lastResolvedStartTimes = startTimes;
        foreach (var edge in EdgeBets)
        {
            ApplyStartedState(edge, startTimes[edge.RaceId], now);
        }
    }

    /// <summary>直近に解決したレースの発走時刻。買い目の投票締切の根拠になる。</summary>
    private DateTime? GetResolvedStartTime(string raceId)
        => _lastResolvedStartTimes.TryGetValue(raceId, out var startTime) ? startTime : null;

    private static void ApplyStartedState(EdgeBet edge, DateTime? startTime, DateTime now)
    {
        // An unknown start time never marks a race as started.
        bool isStarted = startTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(startTime.Value, now);
        edge.StartedNotice = isStarted
            ? $"{edge.RaceLabel} は発走時刻を過ぎています。投票すると送信しますが、受け付けられるかどうかは IPAT が判定します。"
            : null;
    }

    private DateTime? ResolveRaceStartTime(string raceId, bool forceRefresh)
    {
        // Without a provider or race ID no start time is known and nothing is cached.
        if (_raceStartTimeProvider == null || string.IsNullOrEmpty(raceId))
        {
            return null;
        }

        var now = Now;
        // Example: fetched at 10:00:00, a request at 10:00:20 returns the cached value, while one
        // at 10:00:31 or any forced refresh calls the provider; null results are cached as well.
        if (!forceRefresh
            && _raceStartTimeCache.TryGetValue(raceId, out var cached)
            && now - cached.FetchedAt < RaceStartTimeCacheTtl)
        {
            return cached.StartTime;
        }

        var result = _results.FirstOrDefault(r => r != null && r.RaceId == raceId);
        var startTime = _raceStartTimeProvider(raceId, result!);
        _raceStartTimeCache[raceId] = (startTime, now);
        return startTime;
    }

    /// <summary>
    /// 現在のチェック選択を、買い目ウィンドウへ追加する。
    /// IPAT への投票はここでは行わない (金額を決めて確認するのは買い目ウィンドウ)。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddToBetSlip))]
    private void AddToBetSlip()
    {
        // Re-checks the command's conditions because the method can be reached while they no
        // longer hold.
        if (_votingContext == null || !CanAddToBetSlip())
        {
            return;
        }

        ErrorMessage = string.Empty;
        AddedMessage = string.Empty;
        try
        {
            // The selection is recomputed before the snapshot so it matches the currently visible
            // checks.
            RecomputeSelection();
            var selectedSnapshot = SelectedItems.ToList();
            if (selectedSnapshot.Count == 0)
            {
                return;
            }

            // Start times are fetched fresh, bypassing the cache, so each entry records a current
            // start time and the started notices are up to date.
            RefreshStartedStates(forceStartTimeRefresh: true);

            var entries = new List<BetSlipEntry>();
            int skipped = 0;
            foreach (var edge in selectedSnapshot)
            {
                if (TryCreateBetSlipEntry(edge, out var entry))
                {
                    entries.Add(entry);
                }
                else
                {
                    skipped++;
                }
            }

            var cart = _votingContext.BetSlipCart;
            // Counted before Add, because afterwards every entry would be in the cart.
            int alreadyAdded = entries.Count(cart.Contains);
            int added = cart.Add(entries);
            // All snapshot rows are unchecked, including those that could not become entries.
            ClearSelectionAfterAdd(selectedSnapshot);
            AddedMessage = BuildAddedMessage(added, alreadyAdded);
            if (skipped > 0)
            {
                ErrorMessage = $"投票券を組み立てられない買い目 {skipped} 点は追加しませんでした。";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "妙味ファインダーから買い目に追加できませんでした");
            ErrorMessage = "買い目に追加できませんでした。ログを確認してください。";
        }
    }

    [RelayCommand]
    private void OpenBetSlip() => _votingContext?.OpenBetSlip();

    private void ClearSelectionAfterAdd(IEnumerable<EdgeBet> added)
    {
        _suppressSelectionRecompute = true;
        try
        {
            foreach (var edge in added)
            {
                edge.IsVoteSelected = false;
            }
        }
        finally
        {
            _suppressSelectionRecompute = false;
        }
        _selectionAnchor = null;
        _rangeBaseSelection = new HashSet<EdgeBet>();
        RecomputeSelection();
    }

    private static string BuildAddedMessage(int added, int alreadyAdded)
    {
        // For example, added 2 and alreadyAdded 1 produce both sentences; 0 and 0 give an empty
        // message.
        string message = added > 0 ? $"{added}点を買い目に追加しました。" : string.Empty;
        if (alreadyAdded > 0)
        {
            message += $"{alreadyAdded}点は追加済みです。";
        }
        return message;
    }

    private bool TryCreateBetSlipEntry(EdgeBet edge, out BetSlipEntry entry)
    {
        entry = null!;
        // Rows whose race ID cannot be split or whose bet type has no ticket type are skipped and
        // counted by the caller.
        if (!TryParseRaceIdForVote(edge.RaceId, out var kaisaiDate, out var jyoCd, out var raceNum)
            || !TryGetTicketType(edge.BetType, out var ticketType))
        {
            return false;
        }
        try
        {
            // The ticket is built only to check that the race, ticket type and horse numbers form
            // a valid ticket, and is then discarded.
            _ = new VoteTicket(kaisaiDate, jyoCd, raceNum, ticketType, edge.HorseNumbers, 100);
        }
        catch (Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "投票券を組み立てられない買い目を除外しました (RaceId={RaceId})", edge.RaceId);
            return false;
        }

        var predictionResult = _results.FirstOrDefault(r => r != null && r.RaceId == edge.RaceId);
        // The odds maximum is passed only for range odds; the edge's own model name wins over the
        // one from ConfigureVoting when it is non-empty.
        entry = new BetSlipEntry(
            edge.VoteStateKey, edge.RaceId, edge.RaceLabel, ticketType, edge.BetTypeLabel,
            edge.HorseNumbers, edge.CombinationDisplay, kaisaiDate, jyoCd, raceNum,
            edge.Probability, edge.Odds, edge.IsOddsRange ? edge.OddsMax : null,
            isTentativeOdds: false,
            oddsSnapshot: new OddsSnapshot(edge.Odds, edge.OddsRaw, edge.OddsMax, edge.OddsMaxRaw),
            horses: predictionResult?.Horses,
            modelName: !string.IsNullOrEmpty(edge.ModelName) ? edge.ModelName : _modelName,
            raceStartTime: GetResolvedStartTime(edge.RaceId),
            courseName: predictionResult?.CourseName);
        return true;
    }

    private static string? CombineNotices(params string?[] notices)
    {
        // Null and empty notices are dropped; the result is null when none remain.
        var present = notices.Where(n => !string.IsNullOrEmpty(n)).ToList();
        return present.Count > 0 ? string.Join(" ", present) : null;
    }

    private static bool TryGetTicketType(EdgeBetType betType, out TicketType ticketType)
        => BetTabCatalog.TryGetTicketType(ToBetTabKind(betType), out ticketType);

    /// <summary>
    /// Values not listed map to Overview, leaving it to the catalog whether a ticket type exists
    /// for it.
    /// </summary>
    private static BetTabKind ToBetTabKind(EdgeBetType betType) => betType switch
    {
        EdgeBetType.Tansho => BetTabKind.Tansho,
        EdgeBetType.Fukusho => BetTabKind.Fukusho,
        EdgeBetType.Wakuren => BetTabKind.Wakuren,
        EdgeBetType.Umaren => BetTabKind.Umaren,
        EdgeBetType.Wide => BetTabKind.Wide,
        EdgeBetType.Umatan => BetTabKind.Umatan,
        EdgeBetType.Sanrenpuku => BetTabKind.Sanrenpuku,
        EdgeBetType.Sanrentan => BetTabKind.Sanrentan,
        _ => BetTabKind.Overview,
    };

    private static bool TryParseRaceIdForVote(string raceId, out string kaisaiDate, out string jyoCd, out int raceNum)
    {
        kaisaiDate = string.Empty;
        jyoCd = string.Empty;
        raceNum = 0;

        // IDs shorter than 16 characters are rejected before any substring is taken.
        if (string.IsNullOrEmpty(raceId) || raceId.Length < 16)
        {
            return false;
        }

        kaisaiDate = raceId.Substring(0, 8);
        jyoCd = raceId.Substring(8, 2);
        // Characters 10 to 13 are not read; NumberStyles.None accepts only digits, so "11" gives
        // 11 while "1a" or " 1" fails.
        return int.TryParse(raceId.Substring(14, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out raceNum);
    }

    private void OnIncludedBetTypeChanged()
    {
        // Each checkbox change replaces PendingAggregation with the newest recompute, so awaiting
        // it covers that change.
        PendingAggregation = RecomputeAsync();
    }

    /// <summary>
    /// The threshold only re-filters cached edges and never triggers aggregation.
    /// </summary>
    partial void OnEvThresholdChanged(double value) => RefreshEdges();

    partial void OnIncludeTanshoChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeFukushoChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeWakurenChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeUmarenChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeWideChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeUmatanChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeSanrenpukuChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIncludeSanrentanChanged(bool value) => OnIncludedBetTypeChanged();

    partial void OnIsCalculatingChanged(bool value)
    {
        // IsBetTypeSelectionEnabled is computed, so its change has to be raised by hand whenever
        // IsCalculating changes.
        OnPropertyChanged(nameof(IsBetTypeSelectionEnabled));
        NotifyVoteExecutabilityChanged();
    }

    partial void OnErrorMessageChanged(string value) => NotifyErrorDisplayChanged();

    partial void OnAggregationErrorMessageChanged(string value) => NotifyErrorDisplayChanged();

    partial void OnSelectedCountChanged(int value)
    {
        // The race count and summary text are computed properties and are refreshed together with
        // the count.
        OnPropertyChanged(nameof(SelectedRaceCount));
        OnPropertyChanged(nameof(SelectedSummaryText));
        NotifyVoteExecutabilityChanged();
    }
}
