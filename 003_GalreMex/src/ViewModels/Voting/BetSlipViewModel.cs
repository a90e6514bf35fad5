/*
 * Shows the cart's entries as editable rows and spreads an entered total over the rows that are
 * not scratched. Weights come from BetSlipWeights for the selected mode, and ManualStakeAllocator
 * splits the total text by those weights. Amounts typed by hand are kept until the user agrees to
 * a reallocation. A set of ticket keys records which rows the total was entered for, so a later
 * cart change can keep, re-derive or withdraw that total. Before voting, scratched entries are
 * checked again through the voter. The flags _isPrompting, _isUpdatingTotalAmountText and
 * _isRevertingMode stop the change handlers from re-entering themselves, and every change to
 * amounts ends in NotifyStateChanged so the derived texts and commands refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.Staking;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.WpfFoundation.Threading;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace GalreMex.ViewModels.Voting;

/// <summary>
/// 投票の入口の画面 ([src/GalreMex/Views/BetSlipWindow.xaml](src/GalreMex/Views/BetSlipWindow.xaml)) の ViewModel。
/// カートの内容を買い目の表示行に写して、配分方式で選べる金額の配分を見せます。
/// 買い目の一覧に並ぶのは取消・競走除外を含む全ての買い目ですが、金額の配分と合計金額は出走取消・競走除外を除いた買い目について決めます。
/// 取消・競走除外の買い目には金額を付けず、合計金額にも数えません。
/// </summary>
public sealed partial class BetSlipViewModel : ObservableObject
{
    /// <summary>金額を手で直した後に合計金額・配分方式を変えると確認する文案。</summary>
    public const string ReallocateConfirmationMessage =
        "手で直した金額も含めて、全ての買い目を配分し直します。よろしいですか？";

    /// <summary>投票の直前に出走取消・競走除外を見つけて、買い目から消したときの文案。</summary>
    public const string ScratchedBeforeVoteMessage =
        "出走取消・競走除外の買い目が見つかったため、0円にしました。金額を確かめてから、もう一度「投票する」を押してください。";

    /// <summary>投票できる金額の上限 (円)。</summary>
    private const int MaxVoteAmount = 1000000;

    /// <summary>
    /// The cart decides which rows exist and in what order; Rows follows it through the Changed
    /// event.
    /// </summary>
    private readonly BetSlipCart _cart;
    /// <summary>
    /// Called only after a mode change has been accepted; a failure is logged and the change still
    /// applies.
    /// </summary>
    private readonly Action<BetSlipAllocationMode>? _saveMode;
    /// <summary>
    /// When null, voting stays unavailable and RefreshScratched returns 0 without checking.
    /// </summary>
    private readonly IBetSlipVoter? _voter;
    private readonly Action<string> _setClipboard;
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// Used only to compare with _lastScratchedRefresh, so both values always come from the same
    /// clock.
    /// </summary>
    private readonly Func<DateTime> _nowProvider;

    /// <summary>
    /// 出走取消・競走除外を見つけに行ったときの時刻。たびに出馬表を引き直してしまうので、少し間を空けます。
    /// </summary>
    private DateTime? _lastScratchedRefresh;

    /// <summary>
    /// 確認のダイアログを開いている間。確認から戻ったときに、見つけた顔ぶれを取消・競走除外へ直さないようにするための印です。
    /// </summary>
    private bool _isPrompting;

    /// <summary>
    /// 配分方式の選択を戻した世代。ウィンドウを閉じた後に戻しに来た予約を避けるのにも使います。
    /// </summary>
    private int _modeRevertGeneration;

    /// <summary>
    /// 合計金額への入力に対して、入力欄の値を直しているかどうか。
    /// 直して値が変わる都度に確認を要しないようにするための印です。
    /// </summary>
    private bool _isUpdatingTotalAmountText;

    /// <summary>
    /// 選択を戻しに来ている間。戻したときに、直前の選択へ戻すことに聞き返さないようにするための印です。
    /// </summary>
    private bool _isRevertingMode;

    /// <summary>
    /// 確認して消えずに残った買い目をいじるときの基になる、合計金額へ入力した顔ぶれ。
    /// </summary>
    private HashSet<string>? _totalBasisKeys;

    /// <summary>
    /// 合計金額へ入力した直後で、残り直す買い目がまだない間。出走表を引き直してから顔ぶれを決めます。
    /// </summary>
    private bool _isTotalBasisPending;

    /// <summary>
    /// The last accepted mode, which a refused change is reverted to.
    /// </summary>
    private BetSlipAllocationMode _lastMode;

    /// <summary>
    /// 合計金額を配分できなかったときの説明。
    /// </summary>
    private string? _allocationError;

    /// <summary>配分方式が使えない理由。</summary>
    private string? _modeUnavailableReason;

    /// <summary>
    /// Shown through NoticeText only while the mode is usable.
    /// </summary>
    private string? _modeNotice;

    /// <summary>配分方式の説明文ごとの選択肢 (変わることはありません)。</summary>
    public IReadOnlyList<BetSlipModeOption> ModeOptions { get; }

    /// <summary>買い目の表示行。</summary>
    public ObservableCollection<BetSlipRowViewModel> Rows { get; } = new();

    /// <summary>
    /// The constructor sets the backing field directly, so the first value neither asks for
    /// confirmation nor gets saved.
    /// </summary>
    [ObservableProperty]
    private BetSlipAllocationMode _selectedMode;

    /// <summary>
    /// User edits go through OnTotalAmountTextChanged; code writes it through SetTotalAmountText so
    /// that handler ignores them.
    /// </summary>
    [ObservableProperty]
    private string _totalAmountText = string.Empty;

    [ObservableProperty]
    private bool _showCopySuccess;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// The attribute makes VoteCommand query CanExecuteVote again whenever this flips.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VoteCommand))]
    private bool _isVotingAvailable;

    [ObservableProperty]
    private string? _votingDisabledReason;

    /// <summary>
    /// 合計金額の入力欄に最後に置いた値。確認で断られたときに入力欄を戻すのに使います。
    /// </summary>
    private string _lastTotalAmountText = string.Empty;

    /// <summary>
    /// Builds the rows, subscribes to the cart and the voter, then allocates once so the first
    /// display already has amounts and a summary.
    /// </summary>
    public BetSlipViewModel(
        BetSlipCart cart,
        BetSlipAllocationMode initialMode,
        Action<BetSlipAllocationMode>? saveMode = null,
        Func<string, bool>? confirm = null,
        IBetSlipVoter? voter = null,
        Action<string>? setClipboard = null,
        IDispatcher? dispatcher = null,
        Func<DateTime>? nowProvider = null)
    {
        _cart = cart ?? throw new ArgumentNullException(nameof(cart));
        _saveMode = saveMode;
        // Stored in the public property, so a caller can replace the confirmation later.
        ConfirmReallocation = confirm;
        _voter = voter;
        _dispatcher = dispatcher;
        _nowProvider = nowProvider ?? (() => DateTime.UtcNow);
        // Without an injected setter, text goes to the WPF clipboard.
        _setClipboard = setClipboard ?? (text => System.Windows.Clipboard.SetText(text));

        // One option for each enum value, in declaration order.
        ModeOptions = Enum.GetValues<BetSlipAllocationMode>()
            .Select(m => new BetSlipModeOption(m))
            .ToList();
        // An undefined value, such as a stored number that no longer matches a member, falls back
        // to the enum's zero value.
        _selectedMode = Enum.IsDefined(initialMode) ? initialMode : default;
        _lastMode = _selectedMode;

        foreach (var entry in _cart.Entries)
        {
            // Each row gets the same edit callback, which marks it as edited by hand.
            Rows.Add(new BetSlipRowViewModel(entry, OnRowEditedByUser));
        }
        // SyncRowsWithCart runs synchronously on whatever thread raises Changed.
        _cart.Changed += (_, _) => SyncRowsWithCart();
        if (_voter is not null)
        {
            // 投票の経路の状態が変わったら、投票ボタンの項目を引き直します。
            _voter.GateChanged += (_, _) => RunOnUiThread(RefreshVotingGate);
        }
        // The gate is read before Reallocate, so the first NotifyStateChanged already reflects it.
        RefreshVotingGate();

        // 表示される前に、買い目の金額の配分と要約を決めておきます。
        Reallocate();
    }

    /// <summary>注意事項への同意と妥当性の確認。未設定なら拒否します。</summary>
    public Func<bool>? ConfirmDisclaimer { get; set; }

    /// <summary>購入済みの買い目と重複が見つかったときの確認。未設定なら拒否します。</summary>
    public Func<bool>? ConfirmDuplicate { get; set; }

    /// <summary>
    /// With no ConfirmReallocation set, the result is true and the reallocation goes ahead without
    /// asking.
    /// </summary>
    private bool Confirm(string message) => Prompt(() => ConfirmReallocation?.Invoke(message) ?? true);

    /// <summary>
    /// Saves and restores the previous flag rather than clearing it, so a prompt nested inside
    /// another does not end the outer one's guard early.
    /// </summary>
    private T Prompt<T>(Func<T> prompt)
    {
        var before = _isPrompting;
        _isPrompting = true;
        try
        {
            return prompt();
        }
        finally
        {
            _isPrompting = before;
        }
    }

    /// <summary>手で直した金額を配分し直してよいかを確かめます。未設定なら確かめずに配分し直します。</summary>
    public Func<string, bool>? ConfirmReallocation { get; set; }

    /// <summary>買い目のうち取消・競走除外でない買い目に絞った表示行 (合計金額・配分の対象)。</summary>
    private IReadOnlyList<BetSlipRowViewModel> ActiveRows =>
        Rows.Where(r => !r.IsScratched).ToList();

    /// <summary>手で金額を直した買い目があるか。</summary>
    private bool HasManualEdits => Rows.Any(r => r.IsManuallyEdited);

    /// <summary>
    /// Only active rows count, and a missing amount counts as 0; for example, 300, null and 500
    /// give 800.
    /// </summary>
    public long TotalAmount => ActiveRows.Sum(r => r.Amount ?? 0L);

    public string SummaryText
    {
        get
        {
            var rows = ActiveRows;
            // Races are counted by distinct RaceId using ordinal comparison.
            var races = rows.Select(r => r.Entry.RaceId).Distinct(StringComparer.Ordinal).Count();
            return $"{races}レース / {rows.Count}点 / 合計 {TotalAmount:N0}円";
        }
    }

    /// <summary>金額が決まらない・上限を超えるなどで先へ進めない理由 (進めるときは null)。</summary>
    public string? AmountErrorText
    {
        get
        {
            var rows = ActiveRows;
            if (rows.Count == 0)
            {
                // Tells apart "all rows scratched" from "no rows at all".
                return Rows.Count != 0 ? "買い目はすべて出走取消・競走除外です。" : "買い目がありません。";
            }
            // A mode that cannot be used blocks progress only while nothing was typed by hand,
            // because typed amounts can still make a valid slip.
            if (_modeUnavailableReason is not null && !HasManualEdits)
            {
                return _modeUnavailableReason;
            }
            // Invalid hand-typed amounts are reported before missing ones.
            if (rows.Any(r => r.IsManuallyEdited && !r.IsAmountValid))
            {
                return $"金額は100円単位・100円以上・{MaxVoteAmount:N0}円以下で入力してください。";
            }
            // Reaching here means every typed amount is valid but some row still has no amount.
            if (rows.Any(r => r.Amount is null))
            {
                if (_modeUnavailableReason is not null)
                {
                    return _modeUnavailableReason + " 各買い目の金額を入力するか、配分方式を変えてください。";
                }
                return HasManualEdits
                    ? "金額が決まっていない買い目があります。合計金額か各買い目の金額を入力してください。"
                    : _allocationError ?? "合計金額を入力してください。";
            }
            // The limit is checked only once every row has an amount; for example, eleven rows of
            // 100,000 give 1,100,000 and fail.
            if (TotalAmount > MaxVoteAmount)
            {
                return $"投票の合計金額が上限 ({MaxVoteAmount:N0}円) を超えています (現在 {TotalAmount:N0}円)。";
            }
            return null;
        }
    }

    /// <summary>配分方式からの案内 (配分方式が使えないときは null)。</summary>
    public string? NoticeText => _modeUnavailableReason is null ? _modeNotice : null;

    /// <summary>
    /// Progress is possible only when every check in AmountErrorText passes.
    /// </summary>
    public bool CanProceed => AmountErrorText is null;

    /// <summary>
    /// Scratched rows count here, so a slip holding only scratched rows is not empty.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// 買い目が開催日の違うレースにまたがっているときの案内文。
    /// 投票ボタンを止めて理由を見せます。1 開催の買い目なら null。
    /// </summary>
    public string? MixedKaisaiDateReason
    {
        get
        {
            // Scratched rows do not block voting, and zero active rows give no dates and therefore
            // null.
            var dates = ActiveRows.Select(r => r.Entry.KaisaiDate)
                .Distinct(StringComparer.Ordinal).ToList();
            return dates.Count <= 1
                ? null
                : "開催日の違う買い目は一度に投票できません。不要な買い目を「外す」で外し、開催日ごとに投票してください。";
        }
    }

    /// <summary>投票ボタンに添える理由 (押せるときは null)。</summary>
    public string? VoteToolTip => VotingDisabledReason ?? AmountErrorText ?? MixedKaisaiDateReason;

    /// <summary>PAT へコピーできない理由 (金額が決まっていないときもコピーできないので、それも案内します)。</summary>
    public string? CopyPatBetToolTip =>
        BetSlipPatBetFormatter.GetUnavailableReason(ActiveRows.Select(r => r.Entry).ToList())
        ?? (CanProceed ? null : "金額が決まるとコピーできます。");

    /// <summary>
    /// 取消・競走除外でない買い目に、配分方式と合計金額から金額を配分し直します。
    /// </summary>
    private void Reallocate()
    {
        // Weights are computed in the same order as active, so weight and amount index i belong to
        // active[i].
        var active = ActiveRows;
        var computation = BetSlipWeights.Compute(
            SelectedMode,
            active.Select(r => (r.Entry.Probability, r.Entry.Odds)).ToList());
        // These are read later by AmountErrorText and NoticeText.
        _modeUnavailableReason = computation.UnavailableReason;
        _modeNotice = computation.Notice;
        _allocationError = null;

        IReadOnlyList<int>? amounts = null;
        // When the mode is unusable or there are no rows, amounts stays null and every active row
        // loses its amount.
        if (computation.UnavailableReason is null && active.Count > 0)
        {
            var allocation = ManualStakeAllocator.Allocate(TotalAmountText, computation.Weights);
            _allocationError = allocation.ErrorText;
            if (allocation.IsValid)
            {
                amounts = allocation.Amounts;
            }
        }

        for (var i = 0; i < active.Count; i++)
        {
            // This overwrites hand-typed amounts too, which is why the callers confirm first when
            // HasManualEdits is true.
            var amount = amounts is null ? (int?)null : amounts[i];
            active[i].SetAllocated(amount);
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Runs when the user types an amount into a row.
    /// </summary>
    private void OnRowEditedByUser(BetSlipRowViewModel row)
    {
        ErrorMessage = null;
        row.IsManuallyEdited = true;
        // 内訳が変わったら合計金額の欄もそろえます。
        UpdateTotalFromRowsIfComplete();
        NotifyStateChanged();
    }

    /// <summary>
    /// 全ての買い目の金額が正しく入っていれば、合計金額の欄をその合計にそろえます。
    /// </summary>
    private void UpdateTotalFromRowsIfComplete()
    {
        var active = ActiveRows;
        // If any active row lacks a valid amount, the total field is left as it is.
        if (active.Count <= 0 || !active.All(r => r.IsAmountValid))
        {
            return;
        }
        // Uses invariant formatting with no separators; for example, 300 and 500 become "800".
        // Going through SetTotalAmountText avoids a reallocation.
        SetTotalAmountText(TotalAmount.ToString(CultureInfo.InvariantCulture));
        // 全ての買い目を手で直したときは、その顔ぶれを合計金額の基にします。
        var keys = _totalBasisKeys ?? new HashSet<string>(StringComparer.Ordinal);
        if (active.All(r => r.IsManuallyEdited))
        {
            keys.UnionWith(active.Select(r => r.Entry.TicketKey));
        }
        // The basis becomes non-null even when empty, and an empty basis intersected on the next
        // cart change leads to WithdrawTotal.
        _totalBasisKeys = keys;
        _isTotalBasisPending = false;
    }

    /// <summary>取消・競走除外でない買い目の印を集めます。</summary>
    private HashSet<string> ActiveTicketKeys() =>
        new(ActiveRows.Select(r => r.Entry.TicketKey), StringComparer.Ordinal);

    /// <summary>
    /// ユーザー操作以外のきっかけで買い目の合計金額の入力欄を置くときの操作。
    /// 合計金額・配分方式へ聞き返さないようにして、表示する合計金額の値だけ直します。
    /// </summary>
    private void SetTotalAmountText(string text)
    {
        // The try/finally keeps the flag from staying set if a change handler throws.
        _isUpdatingTotalAmountText = true;
        try
        {
            TotalAmountText = text;
            // Updated together so a refused confirmation reverts to this value.
            _lastTotalAmountText = text;
        }
        finally
        {
            _isUpdatingTotalAmountText = false;
        }
    }

    /// <summary>カートが変わった (見送り・絞り込み) ときに、表示行をカートの並びへそろえます。</summary>
    private void SyncRowsWithCart()
    {
        // Read before rows are removed, because removing edited rows can change the answer. It
        // decides whether to keep typed amounts or reallocate.
        var hasManualEdits = HasManualEdits;

        // Rows are keyed by entry, so each entry must appear only once; ToDictionary throws on a
        // duplicate.
        var existing = Rows.ToDictionary(r => r.Entry);
        // Existing rows are reused so their amounts and edit marks survive; only new entries get
        // new rows.
        var ordered = _cart.Entries
            .Select(e => existing.TryGetValue(e, out var row) ? row : new BetSlipRowViewModel(e, OnRowEditedByUser))
            .ToList();

        // カートからなくなった買い目の行を外します。
        for (var i = Rows.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not shift indices that have not been
            // visited yet.
            if (!ordered.Contains(Rows[i]))
            {
                Rows.RemoveAt(i);
            }
        }
        // カートの並びに合わせて、行を足したり動かしたりします。
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i >= Rows.Count)
            {
                // Past the current end, rows are appended.
                Rows.Add(ordered[i]);
            }
            else if (!ReferenceEquals(Rows[i], ordered[i]))
            {
                // Rows are moved rather than removed and re-added. For example, [A,B,C] with order
                // [C,A,B]: at i=0, C is found at 2, and Move(2,0) gives [C,A,B].
                var from = Rows.IndexOf(ordered[i]);
                if (from >= 0)
                {
                    Rows.Move(from, i);
                }
                else
                {
                    Rows.Insert(i, ordered[i]);
                }
            }
        }
        // Raised here because NotifyStateChanged does not cover IsEmpty.
        OnPropertyChanged(nameof(IsEmpty));

        ErrorMessage = null;
        // With no active rows left, everything starts over.
        if (ActiveRows.Count == 0)
        {
            ResetTotal();
        }
        else if (_isTotalBasisPending)
        {
            // A total typed while no rows were active takes the rows that now exist as its basis.
            _isTotalBasisPending = false;
            _totalBasisKeys = ActiveTicketKeys();
        }
        else if (_totalBasisKeys is not null)
        {
            // Only basis rows that are still active are kept.
            _totalBasisKeys.IntersectWith(ActiveTicketKeys());
            if (_totalBasisKeys.Count == 0)
            {
                // 合計金額の基にした買い目がもうないので、合計金額を取り下げます。
                WithdrawTotal();
                // WithdrawTotal has already notified, so nothing more is needed.
                return;
            }
        }
        // Typed amounts are kept and only the total is re-derived from them; otherwise the total
        // is spread again over the remaining rows.
        if (hasManualEdits)
        {
            // 残した内訳と合計金額の欄とを結び直します。
            UpdateTotalFromRowsIfComplete();
            NotifyStateChanged();
        }
        else
        {
            Reallocate();
        }
    }

    [RelayCommand]
    private void Remove(BetSlipRowViewModel? row)
    {
        // Ignores a null row or one that does not belong to this slip.
        if (row is null || !Rows.Contains(row))
        {
            return;
        }
        _cart.Remove(row.Entry);
        // SyncRowsWithCart は Changed で呼ばれます。
    }

    [RelayCommand]
    private void Clear()
    {
        _cart.Clear();
        // Empties the total and its basis and reallocates over whatever rows remain.
        ResetTotal();
    }

    /// <summary>
    /// 合計金額の基にした買い目がなくなったとき、合計金額の欄を空にして、
    /// 手で直していない買い目の金額を外します。手で直した買い目がなければ最初からやり直します。
    /// </summary>
    private void WithdrawTotal()
    {
        // With nothing typed by hand there is nothing to keep, so it does a full reset.
        if (!HasManualEdits)
        {
            ResetTotal();
            return;
        }
        _totalBasisKeys = null;
        _isTotalBasisPending = false;
        SetTotalAmountText(string.Empty);
        _allocationError = null;
        _modeNotice = null;
        // Only allocated amounts are dropped; typed ones stay, and the next call can rebuild the
        // total if every remaining row was typed and valid.
        foreach (var row in ActiveRows.Where(r => !r.IsManuallyEdited))
        {
            row.SetAllocated(null);
        }
        UpdateTotalFromRowsIfComplete();
        NotifyStateChanged();
    }

    /// <summary>
    /// Clears the basis first, then empties the field through the guarded setter so
    /// OnTotalAmountTextChanged does not run.
    /// </summary>
    private void ResetTotal()
    {
        _totalBasisKeys = null;
        _isTotalBasisPending = false;
        SetTotalAmountText(string.Empty);
        Reallocate();
    }

    /// <summary>
    /// 画面を開いている間に出走取消・競走除外になった買い目を見つけて、カートに印を付けます。
    /// 印を付けた買い目の数を返します。確かめられなかったときは 0 を返します。
    /// </summary>
    public int RefreshScratched()
    {
        if (_voter is null)
        {
            return 0;
        }
        // The time is recorded before the check, so a failed attempt also delays the next check on
        // activation.
        _lastScratchedRefresh = _nowProvider();
        try
        {
            // Only entries not yet scratched are sent; if there are none, the voter is not called.
            var candidates = _cart.Entries.Where(e => !e.IsScratched).ToList();
            if (candidates.Count == 0)
            {
                return 0;
            }
            var found = _voter.FindScratchedTicketKeys(candidates);
            // Returns the count reported by MarkScratched, or 0 without calling it when nothing
            // was found.
            return found.Count == 0 ? 0 : _cart.MarkScratched(found);
        }
        catch (ScratchInformationUnavailableException)
        {
            // 取消・競走除外の顔ぶれが引けないときは判断しません。
            return 0;
        }
        catch (OperationCanceledException)
        {
            // A cancelled check counts as "nothing found".
            return 0;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and treated as "nothing found" so the window keeps
            // working.
            Log.Warning(ex, "買い目ウィンドウの取消の確認に失敗しました");
            return 0;
        }
    }

    /// <summary>
    /// 買い目ウィンドウが手前に来たときの確認。前回から約 15 秒たっていないとき、
    /// また確認のダイアログを開いている間は確かめません。
    /// </summary>
    public void RefreshScratchedOnActivated()
    {
        // Opening or closing a dialog activates the window, so activation checks are skipped while
        // a prompt is open.
        if (_isPrompting)
        {
            return;
        }
        var now = _nowProvider();
        // The first call has no previous time and always checks. For example, a last check at t
        // and now at t+10s gives 10s < 15s, so it is skipped.
        if (_lastScratchedRefresh is { } last && now - last < ScratchedRefreshInterval)
        {
            return;
        }
        RefreshScratched();
    }

    /// <summary>ウィンドウが手前に来たときに取消・競走除外を確かめ直す間隔 (15 秒)。</summary>
    public static readonly TimeSpan ScratchedRefreshInterval = TimeSpan.FromSeconds(15);

    private void RefreshVotingGate()
    {
        if (_voter is null)
        {
            // With no voter there is no reason text, so VoteToolTip falls through to the amount
            // and date reasons.
            IsVotingAvailable = false;
            VotingDisabledReason = null;
            return;
        }
        var result = _voter.EvaluateGate();
        IsVotingAvailable = result.IsAvailable;
        // A reason is kept only while voting is unavailable.
        VotingDisabledReason = result.IsAvailable ? null : result.DisabledReason;
    }

    /// <summary>
    /// UI スレッドで実行します。ディスパッチャーがなければその場で実行します。
    /// </summary>
    private void RunOnUiThread(System.Action action)
    {
        if (_dispatcher is null)
        {
            // Without a dispatcher, the action runs synchronously on the calling thread.
            action();
            return;
        }
        // The action is queued, so it runs after the current call and its change notifications
        // finish.
        _dispatcher.BeginInvoke(action);
    }

    private bool CanExecuteVote() => IsVotingAvailable && CanProceed && MixedKaisaiDateReason is null;

    [RelayCommand(CanExecute = nameof(CanExecuteVote))]
    private void Vote()
    {
        ErrorMessage = null;
        // Checked again because the command can run while its CanExecute state is out of date.
        if (_voter is null || !CanExecuteVote())
        {
            return;
        }
        // 投票の直前に出走取消・競走除外を確かめ直します。
        if (RefreshScratched() > 0)
        {
            // Stops after marking the entries so the user can review the reallocated amounts
            // before pressing again.
            ErrorMessage = ScratchedBeforeVoteMessage;
            return;
        }
        // 確かめ直した後の状態で、もう一度投票できるかを見ます。
        if (!CanExecuteVote())
        {
            // Marking entries changes the rows, so the state may no longer allow voting.
            return;
        }
        // The ! is backed by CanProceed, which is false while any active row lacks an amount.
        var lines = ActiveRows
            .Select(r => new BetSlipAllocatedLine(r.Entry, r.Amount!.Value))
            .ToList();
        try
        {
            // 確認のダイアログを開いている間は、取消の確認をしません。
            ErrorMessage = Prompt(() => _voter.Vote(
                lines,
                () => ConfirmDisclaimer?.Invoke() ?? false,
                () => ConfirmDuplicate?.Invoke() ?? false,
                keys => RunOnUiThread(() => OnVoted(keys))));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "買い目ウィンドウからの投票の準備に失敗しました");
            // Any exception thrown by Vote is logged and shown as a retry message.
            ErrorMessage = "投票の準備に失敗しました。もう一度お試しください。";
        }
    }

    /// <summary>
    /// Runs after a vote: removes the voted keys from the cart, then starts the total over.
    /// </summary>
    private void OnVoted(IReadOnlyCollection<string> ticketKeys)
    {
        _cart.RemoveByTicketKeys(ticketKeys);
        ResetTotal();
    }

    private bool CanCopyPatBet() => CopyPatBetToolTip is null;

    [RelayCommand(CanExecute = nameof(CanCopyPatBet))]
    private void CopyPatBet()
    {
        // Checked again because the command can run while its CanExecute state is out of date.
        if (!CanCopyPatBet())
        {
            return;
        }
        try
        {
            var lines = ActiveRows
                .Select(r => new BetSlipAllocatedLine(r.Entry, r.Amount!.Value))
                .ToList();
            // When the formatted text is empty, nothing is copied and no success is shown.
            var text = BetSlipPatBetFormatter.Format(lines);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            _setClipboard(text);
            // Stays true until the next NotifyStateChanged.
            ShowCopySuccess = true;
            Log.Information("買い目ウィンドウから PAT 形式でコピーしました: {Count}点", lines.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "買い目ウィンドウからの PAT 形式のコピーに失敗しました");
        }
    }

    /// <summary>買い目と金額から導く表示とコマンドの状態を更新します。</summary>
    private void NotifyStateChanged()
    {
        // Any change to rows or amounts hides an earlier copy-success indicator.
        ShowCopySuccess = false;
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(AmountErrorText));
        OnPropertyChanged(nameof(NoticeText));
        OnPropertyChanged(nameof(CanProceed));
        OnPropertyChanged(nameof(CopyPatBetToolTip));
        OnPropertyChanged(nameof(VoteToolTip));
        OnPropertyChanged(nameof(MixedKaisaiDateReason));
        // Both commands query CanExecute again against the new amounts.
        VoteCommand.NotifyCanExecuteChanged();
        CopyPatBetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// 配分方式の変更: 手で直した金額があれば配分し直してよいかを確かめ、断られたら選択を戻します。
    /// 認められたら方式を保存して配分し直します。
    /// </summary>
    partial void OnSelectedModeChanged(BetSlipAllocationMode value)
    {
        // 選択を戻しているときは何もしません。
        if (_isRevertingMode)
        {
            return;
        }
        // 世代を進めて、古い戻しの予約が後から効かないようにします。
        var generation = ++_modeRevertGeneration;
        // If the user refuses, the revert is queued rather than done inline, so it runs after the
        // current SelectedMode change completes.
        if (HasManualEdits && !Confirm(ReallocateConfirmationMessage))
        {
            // 選択の変更の通知が終わってから、直前の方式へ戻します。
            RunOnUiThread(() =>
            {
                // Each change increases the counter; for example, a refused change that queues
                // revert 1 followed by another change (generation 2) makes revert 1 do nothing.
                if (generation != _modeRevertGeneration)
                {
                    return;
                }
                // Prevents the reverted value from asking for confirmation again or being saved.
                _isRevertingMode = true;
                try
                {
                    SelectedMode = _lastMode;
                }
                finally
                {
                    _isRevertingMode = false;
                }
            });
            return;
        }
        ErrorMessage = null;
        // Recorded only after acceptance, so later reverts return to this mode.
        _lastMode = value;
        try
        {
            // A save failure does not stop the reallocation.
            _saveMode?.Invoke(value);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "配分方式の保存に失敗しました");
        }
        Reallocate();
    }

    /// <summary>
    /// 合計金額の入力欄の変更: 手で直した金額があれば配分し直してよいかを確かめ、断られたら入力欄を戻します。
    /// 認められたら合計金額の基にする顔ぶれを決めて配分し直します。
    /// </summary>
    partial void OnTotalAmountTextChanged(string value)
    {
        // Ignores values written by code through SetTotalAmountText.
        if (_isUpdatingTotalAmountText)
        {
            return;
        }
        // Snapshot of the active keys taken before the confirmation dialog.
        var keys = ActiveTicketKeys();
        if (HasManualEdits && !Confirm(ReallocateConfirmationMessage))
        {
            // The property already holds the refused value, so it is written back to the previous
            // text.
            SetTotalAmountText(_lastTotalAmountText);
            return;
        }
        ErrorMessage = null;
        // Null is stored as empty so a later revert always has a string.
        _lastTotalAmountText = value ?? string.Empty;
        // 残す買い目がまだないときは、カートが変わってから顔ぶれを決めます。
        var input = !string.IsNullOrWhiteSpace(value);
        // Keeps only keys that are still active now, so rows that stopped being active after the
        // snapshot are not counted.
        keys.IntersectWith(ActiveTicketKeys());
        // A total typed while no row is active waits for the next cart change to pick its basis.
        _isTotalBasisPending = input && ActiveRows.Count == 0;
        // Input exists and rows exist, but none of the snapshot rows remain, so it starts over.
        if (input && !_isTotalBasisPending && keys.Count == 0)
        {
            // 基にする買い目がもうないので、最初からやり直します。
            ResetTotal();
            return;
        }
        // A blank total has no basis, so later cart changes simply reallocate.
        _totalBasisKeys = input && !_isTotalBasisPending ? keys : null;
        Reallocate();
    }

    /// <summary>
    /// VoteToolTip depends on this value, so its change is raised as well.
    /// </summary>
    partial void OnVotingDisabledReasonChanged(string? value) => OnPropertyChanged(nameof(VoteToolTip));
}
