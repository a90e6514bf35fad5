/*
 * Shows, for the selected race, the recommended single-win bets built from a prediction, one row
 * per horse, and lets the user untick horses so they are not bought. Show builds the plan with
 * AutoVoteTicketBuilder.Build and rebuilds Rows only when the race or the plan differs from what
 * is shown. It then syncs every row's tick from HorseExclusionMemory and picks the empty-state and
 * notice texts. TrySetIncluded writes to that memory only while editable with a race selected,
 * then raises ExclusionChanged. Clear returns to the no-selection state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Staking;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.ViewModels.Voting;

/// <summary>
/// 自動投票履歴タブの「選択中レースの投票予定」パネル。
/// 選択中のレースについて、買う前に推奨の単勝 ("購入計画") を馬ごとに表示する。
/// </summary>
/// <remarks>
/// 買い目は <see cref="AutoVoteTicketBuilder"/> で作る。
/// </remarks>
public sealed partial class AutoVotePlanDetailViewModel : ObservableObject
{
    private const string NoSelectionMessage = "レース一覧のレースを選ぶと、そのレースの投票予定 (推奨の単勝) が表示されます。";

    private readonly HorseExclusionMemory _exclusionMemory;

    public AutoVotePlanDetailViewModel(HorseExclusionMemory exclusionMemory)
    {
        _exclusionMemory = exclusionMemory ?? throw new ArgumentNullException(nameof(exclusionMemory));
    }

    /// <summary>「買わない馬」のチェックが変わったときに発火する (呼び出し側が永続化する)。</summary>
    public event EventHandler? ExclusionChanged;

    /// <summary>
    /// HasRows is computed from this collection and is not raised by it, so Show and Clear raise
    /// HasRows by hand after changing it.
    /// </summary>
    public ObservableCollection<AutoVotePlanHorseRow> Rows { get; } = new();

    /// <summary>選択中のレースID (未選択なら null)。</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelection))]
    private string? _raceId;

    [ObservableProperty]
    private string _raceLabel = string.Empty;

    [ObservableProperty]
    private bool _isEditable;

    [ObservableProperty]
    private string _emptyMessage = NoSelectionMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _notice = string.Empty;

    public bool HasRows => Rows.Count > 0;

    public bool HasSelection => RaceId != null;

    public bool HasNotice => Notice.Length > 0;

    /// <summary>選択中のレースを表示する (未選択なら <see cref="Clear"/>)。</summary>
    /// <param name="isEditable">
    /// 変更してよいか。編集不可でも情報は表示する。
    /// </param>
    /// <param name="outOfVotingStatus">自動投票の対象外となっている状態 (対象なら null)。</param>
    public void Show(string raceId, string raceLabel, PredictionResult? result,
        IReadOnlyList<HorsePredictionItem>? horses, bool isEditable, string? outOfVotingStatus = null)
    {
        // A null id throws; deselecting goes through Clear instead.
        if (raceId == null) throw new ArgumentNullException(nameof(raceId));
        var plan = AutoVoteTicketBuilder.Build(result, horses);
        // Compared before RaceId is overwritten, so this checks against the previously shown race.
        var sameRace = string.Equals(RaceId, raceId, StringComparison.Ordinal);

        RaceId = raceId;
        RaceLabel = raceLabel ?? string.Empty;
        IsEditable = isEditable;

        // Reselecting the same race with an identical plan keeps the existing row objects, so only
        // their ticks are resynced below.
        if (!sameRace || !IsSamePlan(plan))
        {
            // 別レースへ切り替えた時・予測が更新された時は行を作り直す。
            Rows.Clear();
            foreach (var item in plan)
            {
                // Each row receives this view model, which gives it access to the internal
                // TrySetIncluded.
                Rows.Add(new AutoVotePlanHorseRow(this, item.Ticket.HorseNum, item.HorseName, item.Ticket.Amount, item.Odds));
            }
            OnPropertyChanged(nameof(HasRows));
        }

        // Runs for reused rows too, so ticks always reflect the memory for this race; a horse
        // number in the excluded set shows as unticked.
        var excluded = _exclusionMemory.GetExcludedHorseNumbers(raceId);
        foreach (var row in Rows)
        {
            row.SyncIncluded(!excluded.Contains(row.HorseNum));
        }

        // Three cases: rows exist gives no message; a missing or failed prediction gives the
        // not-yet-predicted text; a successful prediction with no tickets gives the
        // no-recommended-bet text.
        EmptyMessage = Rows.Count > 0
            ? string.Empty
            : result is null or { IsSuccess: false }
                ? "このレースはまだ予測されていません。当日の自動予測が終わると投票予定が表示されます。"
                : "このレースには推奨の買い目がありません (自動投票では購入しません)。";

        var hasStatus = !string.IsNullOrEmpty(outOfVotingStatus);
        // Four cases: not editable, with or without a status named; editable with a status gives
        // the out-of-scope note; editable with no status gives an empty notice, which makes
        // HasNotice false.
        Notice = !isEditable
            ? hasStatus
                ? $"このレースは状態が「{outOfVotingStatus}」のため、変更できません。"
                : "このレースは変更できません。"
            : hasStatus
                ? $"このレースは現在、自動投票の対象外です ({outOfVotingStatus})。チェックの設定は、対象に戻ったときに使われます。"
                : string.Empty;
    }

    public void Clear()
    {
        RaceId = null;
        RaceLabel = string.Empty;
        IsEditable = false;
        Rows.Clear();
        OnPropertyChanged(nameof(HasRows));
        Notice = string.Empty;
        EmptyMessage = NoSelectionMessage;
    }

    /// <summary>編集可能な間だけ「買わない馬」のチェックを切り替える。</summary>
    internal bool TrySetIncluded(AutoVotePlanHorseRow row, bool included)
    {
        // Returns false without touching the memory, so the caller can tell the change was
        // refused.
        if (!IsEditable || RaceId == null)
        {
            return false;
        }
        // The memory stores exclusion, so the included flag is inverted: unticking a horse stores
        // it as excluded.
        _exclusionMemory.SetHorseExcluded(RaceId, row.HorseNum, !included);
        ExclusionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private bool IsSamePlan(IReadOnlyList<TanshoVotePlanItem> plan)
    {
        // Pairs are compared in order, so the same horses in a different order count as a changed
        // plan; odds are compared exactly.
        return Rows.Count == plan.Count
            && Rows.Zip(plan).All(pair =>
                pair.First.HorseNum == pair.Second.Ticket.HorseNum
                && pair.First.Amount == pair.Second.Ticket.Amount
                && pair.First.Odds == pair.Second.Odds
                && string.Equals(pair.First.HorseName, pair.Second.HorseName, StringComparison.Ordinal));
    }
}
