/*
 * Holds the WIN5 vote input: five legs of horse checkboxes built from a Win5Info, an amount per
 * combination, and a vote command that checks the voting gate again, builds a Win5VoteTicket and
 * passes a confirmation view model to a callback. LoadFromWin5Info rebuilds the legs and
 * subscribes to each horse's PropertyChanged, so checking a box refreshes CombinationCount,
 * TotalAmount and whether the command can run. ApplyOptimizationResult only sets IsChecked on legs
 * that already exist, so a load must come first. RefreshGate fills DisabledReason, and CanVote
 * needs that reason to be empty and at least one combination.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.Voting;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;
using Nordatra.Ipat;
using Serilog;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>WIN5 投票の 1 レグ (対象レース 1 つ) の馬選択。</summary>
public sealed class Win5VoteLeg
{
    /// <summary>
    /// The horses are copied in the order the caller gives them; LoadFromWin5Info passes them
    /// sorted by horse number, and that order is the display order.
    /// </summary>
    public Win5VoteLeg(int raceIndex, string raceLabel, IEnumerable<Win5HorseSelectionItem> horses)
    {
        RaceIndex = raceIndex;
        RaceLabel = raceLabel;
        Horses = new ObservableCollection<Win5HorseSelectionItem>(horses);
    }

    /// <summary>WIN5 の何レース目か (1-5)。</summary>
    public int RaceIndex { get; }

    public string RaceLabel { get; }

    /// <summary>
    /// Scratched horses stay in this list. SelectedUmabans drops unchecked and scratched entries
    /// and sorts what is left, so a checked horse that is scratched is left out of the vote without
    /// being unchecked.
    /// </summary>
    public ObservableCollection<Win5HorseSelectionItem> Horses { get; }

    /// <summary>選んだ馬番 (馬番順)。</summary>
    public IReadOnlyList<int> SelectedUmabans => Horses.Where(h => h.IsChecked && !h.IsScratched).Select(h => h.Umaban).OrderBy(u => u).ToList();
}

/// <summary>
/// WIN5 タブの投票入力 (5 レグの馬選択と 1 点あたりの金額) と投票確認の起動。
/// 投票は有償機能であり、投票ゲート (<see cref="VotingGate"/>) が閉じている間は確認画面を開かない。
/// </summary>
public sealed partial class Win5VotingPanelManager : ObservableObject
{
    /// <summary>
    /// Called again on every RefreshGate, but only when both the voting service and the history
    /// store are present.
    /// </summary>
    private readonly Func<VotingGateResult> _evaluateGate;
    private readonly IIpatVotingService? _votingService;
    private readonly VoteHistoryStore? _historyStore;
    private readonly Func<VotingSettings?> _votingSettingsProvider;
    private readonly Func<bool> _isUnderMaintenance;
    private readonly Action<Win5VoteConfirmationViewModel> _showConfirmation;

    /// <param name="evaluateGate">即時投票スコープの投票ゲート。</param>
    /// <param name="votingService">投票の実行先 (未構成なら null)。</param>
    /// <param name="historyStore">投票履歴 (未構成なら null)。</param>
    /// <param name="votingSettingsProvider">投票設定。</param>
    /// <param name="isUnderMaintenance">JRA-VAN のメンテナンス中か。</param>
    /// <param name="showConfirmation">確認画面を表示する。</param>
    public Win5VotingPanelManager(
        Func<VotingGateResult> evaluateGate,
        IIpatVotingService? votingService,
        VoteHistoryStore? historyStore,
        Func<VotingSettings?> votingSettingsProvider,
        Func<bool> isUnderMaintenance,
        Action<Win5VoteConfirmationViewModel> showConfirmation)
    {
        _evaluateGate = evaluateGate ?? throw new ArgumentNullException(nameof(evaluateGate));
        _votingService = votingService;
        _historyStore = historyStore;
        // A null settings provider becomes one that returns null, and a null maintenance check
        // becomes one that reports no maintenance, so later calls need no null checks.
        _votingSettingsProvider = votingSettingsProvider ?? (() => null);
        _isUnderMaintenance = isUnderMaintenance ?? (() => false);
        _showConfirmation = showConfirmation ?? throw new ArgumentNullException(nameof(showConfirmation));
    }

    /// <summary>入力中の開催日 (yyyyMMdd)。未読込なら null。</summary>
    public string? KaisaiDate { get; private set; }

    public ObservableCollection<Win5VoteLeg> Legs { get; } = new();

    /// <summary>
    /// Raising TotalAmount here is needed because TotalAmount is computed and has no field of its
    /// own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalAmount))]
    private int _amountPerCombination = 100;

    [ObservableProperty]
    private string? _message;

    /// <summary>投票できない理由 (投票できるときは空)。</summary>
    [ObservableProperty]
    private string _disabledReason = string.Empty;

    /// <summary>組み合わせ数 (各レグの選択頭数の積)。</summary>
    public int CombinationCount => Legs.Count == Win5VoteTicket.SegmentCount
        ? Legs.Aggregate(1, (count, leg) => count * leg.SelectedUmabans.Count)
        : 0;

    /// <summary>
    /// Example: legs with 2, 1, 3, 1 and 2 selected horses give 2×1×3×1×2 = 12 combinations, and at
    /// 100 per combination TotalAmount is 1200. A leg with no selection makes the product 0, and
    /// CombinationCount is also 0 unless exactly SegmentCount legs are loaded.
    /// </summary>
    public int TotalAmount => CombinationCount * AmountPerCombination;

    /// <summary>WIN5 情報から 5 レグの選択肢を作り直す (選択は外れる)。</summary>
    public void LoadFromWin5Info(Win5Info info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Handlers come off the old horses before the clear, so discarded items no longer call
        // back into this manager.
        foreach (var horse in Legs.SelectMany(l => l.Horses)) horse.PropertyChanged -= OnHorseChanged;
        Legs.Clear();
        KaisaiDate = info.Date;
        // Legs are added in RaceIndex order, so the per-leg lists passed to the ticket and the
        // confirmation lines follow that same order.
        foreach (var race in info.Races.OrderBy(r => r.RaceIndex))
        {
            var leg = new Win5VoteLeg(
                race.RaceIndex,
                $"{race.JyoName}{race.RaceNumber}",
                race.Horses.OrderBy(h => h.Umaban).Select(h => new Win5HorseSelectionItem(h.Umaban, h.Bamei, Win5ScratchRules.IsScratched(h))));
            foreach (var horse in leg.Horses) horse.PropertyChanged += OnHorseChanged;
            Legs.Add(leg);
        }
        // Clearing and adding legs does not raise CombinationCount or TotalAmount, so one
        // notification follows the rebuild.
        NotifySelectionChanged();
    }

    /// <summary>最適化結果の選択馬を投票入力へ写す。</summary>
    public void ApplyOptimizationResult(Win5OptimizationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        foreach (var leg in Legs)
        {
            // A leg with no prediction for its RaceIndex gets an empty list, so all of its horses
            // are unchecked. Each IsChecked change reaches OnHorseChanged, which keeps the totals
            // current.
            var selected = result.RacePredictions.FirstOrDefault(r => r.RaceIndex == leg.RaceIndex)?.SelectedUmabans ?? new List<int>();
            foreach (var horse in leg.Horses) horse.IsChecked = selected.Contains(horse.Umaban);
        }
    }

    /// <summary>投票ゲートを評価し直す。</summary>
    public void RefreshGate()
    {
        // A missing service or history store gives the not-configured reason without calling the
        // gate at all.
        DisabledReason = _votingService is null || _historyStore is null
            ? VotingGate.NotConfiguredReason
            : _evaluateGate().DisabledReason;
        // Setting DisabledReason does not re-query CanVote by itself, so the command is told here.
        VoteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The amount per combination is not checked here; the ticket constructor in Vote is where it
    /// is validated.
    /// </summary>
    private bool CanVote() => DisabledReason.Length == 0 && CombinationCount > 0;

    [RelayCommand(CanExecute = nameof(CanVote))]
    private void Vote()
    {
        // Clears any message left from an earlier attempt before the new result is shown.
        Message = null;
        // The gate is evaluated again at the moment of the click: a plan change or maintenance
        // may have closed it since the last refresh.
        RefreshGate();
        if (DisabledReason.Length > 0)
        {
            Message = DisabledReason;
            return;
        }
        // These guards come after the gate, so an unloaded date or a missing service ends the
        // click silently and sets no message.
        if (KaisaiDate is null || _votingService is null || _historyStore is null) return;

        Win5VoteTicket ticket;
        // The ticket constructor rejects bad input with ArgumentException. That is logged and
        // turned into a message listing the rules the user should check, so the click fails
        // softly.
        try
        {
            ticket = new Win5VoteTicket(KaisaiDate, Legs.Select(l => l.SelectedUmabans).ToList(), AmountPerCombination);
        }
        catch (ArgumentException ex)
        {
            VotingLog.WarningWithoutDetails(ex, "WIN5 投票券を組み立てられませんでした (KaisaiDate={KaisaiDate})", KaisaiDate);
            Message = "WIN5 の投票内容を確認してください (各レース1頭以上、金額は100円単位、合計100万円まで)。";
            return;
        }

        // One line per leg, in the form "1. <label>: 3,7", with the numbers taken from
        // SelectedUmabans.
        var lines = Legs
            .Select(l => $"{l.RaceIndex}. {l.RaceLabel}: {string.Join(",", l.SelectedUmabans)}")
            .ToList();
        Log.Information("WIN5 投票確認を開きます (KaisaiDate={KaisaiDate}, Combinations={Count})", KaisaiDate, ticket.CombinationCount);
        // The settings are read at click time. The maintenance check is passed as a function, so
        // the confirmation can ask it again later.
        _showConfirmation(new Win5VoteConfirmationViewModel(
            ticket, lines, _votingService, _historyStore, _votingSettingsProvider(), _isUnderMaintenance));
    }

    /// <summary>
    /// Makes the vote button re-query CanVote whenever the amount changes.
    /// </summary>
    partial void OnAmountPerCombinationChanged(int value) => VoteCommand.NotifyCanExecuteChanged();

    private void OnHorseChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsChecked changes matter; every other horse property change is ignored.
        if (e.PropertyName == nameof(Win5HorseSelectionItem.IsChecked)) NotifySelectionChanged();
    }

    /// <summary>
    /// CombinationCount and TotalAmount are computed properties, so their changes are raised by
    /// hand, followed by a re-query of CanVote.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(CombinationCount));
        OnPropertyChanged(nameof(TotalAmount));
        VoteCommand.NotifyCanExecuteChanged();
    }
}
