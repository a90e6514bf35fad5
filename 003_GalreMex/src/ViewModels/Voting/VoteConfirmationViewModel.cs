/*
 * Holds the state and logic of a dialog that shows generated tickets and, when confirmed, submits
 * them to IPAT. Both constructors apply the voting amount limits up front, fix the ticket list and
 * precompute any duplicate warning. After that, the host calls Tick once a second to drive the
 * countdown text, the auto-vote countdown, closing at race start and closing the result screen.
 * OkAsync runs a fixed chain of guards: limit block, maintenance, exclusion, duplicate history,
 * balance, and the same checks again after the balance query. Only then does it record the attempt
 * in history, submit, finalise the history entry and raise VoteAttemptCompleted. Every path that
 * stops before submitting reports once through VoteExecutionSkipped, and the _isSubmitting,
 * _isCheckingBalance and _isClosing flags keep Tick, OK and closing from overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Enums;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.Voting;
using Nordatra.Ipat;
using Serilog;

namespace GalreMex.ViewModels.Voting;

/// <summary>
/// 投票確認ダイアログの画面ロジック。<c>VoteConfirmationDialog</c> から切り出し、
/// 単体テストできるようにしている。
/// 生成した買い目の確認表示と、「OK」押下時の残高照会と
/// IPAT 投票送信 (重複投票抑止 → 直前確認 → 送信 → 履歴保存) を担当する。
/// </summary>
public sealed partial class VoteConfirmationViewModel : ObservableObject
{
    /// <summary>投票履歴への記録に失敗したことを画面表示する警告文。</summary>
    public string HistoryWarningText =>
        "投票履歴の記録に失敗したため、二重投票防止が正しく働かない可能性があります。" +
        "再投票の前に IPATサイトで投票状況をご確認ください。";

    /// <summary>ダイアログを閉じる要求。呼出側でウィンドウを閉じる。</summary>
    public event EventHandler? RequestClose;

    /// <summary>
    /// 投票本体に到達した 1 回の試行結果を報告する。成否にかかわらず試行済みとして通知する。
    /// </summary>
    public event EventHandler<VoteAttemptCompletedEventArgs>? VoteAttemptCompleted;

    /// <summary>
    /// 投票本体に到達する前に投票実行を中止したことを 1 回だけ通知する。
    /// </summary>
    public event EventHandler<VoteExecutionSkippedEventArgs>? VoteExecutionSkipped;

    /// <summary>
    /// Used for two calls only: QueryBalanceAsync during the balance check and SubmitAsync for the
    /// actual vote.
    /// </summary>
    private readonly IIpatVotingService _votingService;
    /// <summary>
    /// Read for duplicate detection and the daily total already voted, and written twice per vote:
    /// once before submission (BeginBatchAttemptSafely) and once after it
    /// (CompleteAttempt/CompleteBatchAttempt).
    /// </summary>
    private readonly VoteHistoryStore _historyStore;
    /// <summary>
    /// Every time comparison in this class reads this provider rather than the system clock, so
    /// countdowns, race-start checks and the late-submission hint all agree on one "now".
    /// </summary>
    private readonly Func<DateTime> _nowProvider;
    /// <summary>
    /// Only the single-race constructor sets this; TryDeferForRaceStartChange polls it for a
    /// changed start time, and null turns that polling off.
    /// </summary>
    private readonly Func<DateTime?>? _raceStartTimeProvider;
    /// <summary>
    /// Once true, TryDeferForRaceStartChange keeps returning true, so neither Tick nor OkAsync
    /// proceeds after a deferral.
    /// </summary>
    private bool _raceStartDeferred;
    /// <summary>
    /// Keys are race-prefixed combination keys ("raceId|code:combo"). The single-race constructor
    /// re-keys its input through ScopeOddsToRace, while the batch constructor stores the dictionary
    /// as given, so batch callers must already supply prefixed keys.
    /// </summary>
    private readonly IReadOnlyDictionary<string, OddsSnapshot>? _oddsByCombination;
    private readonly IReadOnlyDictionary<string, OddsSnapshot>? _previousOddsByCombination;
    /// <summary>
    /// BlockRace stops the vote when any attempt exists for a target race; any other policy goes
    /// through the acknowledgement check in OkAsync instead.
    /// </summary>
    private readonly DuplicateVotePolicy _duplicateVotePolicy;
    /// <summary>
    /// Called twice in OkAsync: before the balance query and again after it, because maintenance
    /// can start while the query is awaited.
    /// </summary>
    private readonly Func<bool> _isUnderMaintenance;
    private readonly VotingSettings? _votingSettings;
    /// <summary>
    /// Set by ApplyVotingLimits when limits are missing, span several kaisai dates or fail to
    /// apply; while non-null, OkAsync stops with this reason and code instead of submitting.
    /// </summary>
    private (string Reason, VoteSkipReason ReasonCode)? _limitBlock;
    /// <summary>
    /// Guards NotifyVoteExecutionSkipped so the skip event is raised at most once per dialog, even
    /// if several stop paths run in turn.
    /// </summary>
    private bool _voteExecutionSkippedNotified;

    /// <summary>
    /// 画面に提示して了承を得た重複候補の試行 ID と、試行 ID を持たない旧形式記録の件数。
    /// OK 直前の再照会でこれを超える重複が見つかったときは投票を進めない。
    /// </summary>
    private IReadOnlySet<string> _acknowledgedAttemptIds = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Number of legacy history records (no attempt ID) that were part of the warning last shown; a
    /// later recount above this blocks the vote.
    /// </summary>
    private int _acknowledgedLegacyAttemptCount;
    /// <summary>
    /// Null disables the exclusion check; the batch constructor always leaves it null.
    /// </summary>
    private readonly RaceExclusionMemory? _raceExclusionMemory;

    /// <summary>自動投票モードかどうか。</summary>
    private bool _autoExecute;
    /// <summary>
    /// True from just before the history pre-record until the finally block of OkAsync, covering
    /// submission and history completion.
    /// </summary>
    private bool _isSubmitting;
    /// <summary>
    /// True only while the balance query is awaited; IsSubmitting combines it with _isSubmitting so
    /// OK re-entry and the race-start close are blocked during the await.
    /// </summary>
    private bool _isCheckingBalance;
    /// <summary>
    /// Null until SubmitAsync returns (and reset at the start of each OK), so
    /// PartialAcceptanceNoticeText only appears after a real Success or Unknown submission.
    /// </summary>
    private VoteResultStatus? _submissionResultStatus;
    /// <summary>
    /// Ensures Tick starts OkAsync at most once, even if the countdown value were reset later.
    /// </summary>
    private bool _autoExecuteTriggered;
    /// <summary>
    /// Set when the dialog closes itself at race start, so that path runs only once.
    /// </summary>
    private bool _raceStartClosedTriggered;
    /// <summary>
    /// Set when the dialog is already closing or must not be voted again; it stops the result
    /// auto-close countdown, further close notifications and repeated closing.
    /// </summary>
    private bool _isClosing;

    /// <summary>自動投票モードでの実行タイミング: 発走何秒前に「OK ボタン実行」を起動するか</summary>
    public const int AutoExecuteStartMarginSeconds = 2;

    /// <summary>上限適用後の最小カウントダウン秒数。</summary>
    public const int MinAutoExecuteSeconds = 1;

    /// <summary>
    /// 投票対象レース一覧 (投票額上限の適用後)。単一レース投票も1件のレースとして扱う。
    /// </summary>
    private readonly IReadOnlyList<VoteBatchRace> _races;
    /// <summary>
    /// Normally the same list as _races; when the limits remove every race, it falls back to the
    /// original input so start times, notices and skip events still name the races that were under
    /// review.
    /// </summary>
    private readonly IReadOnlyList<VoteBatchRace> _countdownRaces;
    /// <summary>
    /// True only for the batch constructor; it switches the summary, countdown target and warning
    /// texts to the multi-race forms.
    /// </summary>
    private readonly bool _isBatch;

    /// <summary>
    /// Both comparisons are strict: 50 tickets or a total of exactly 10,000 yen is not "large",
    /// while 51 tickets or 10,100 yen is.
    /// </summary>
    public const int LargeTicketCountThreshold = 50;
    public const int LargeTotalAmountThreshold = 10000;

    /// <summary>投票直前チェックで見つかった重複・結果不明の注意書き。画面は警告のみ表示する。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDuplicateHistoryGuidance))]
    private bool _showDuplicateUnknownGuidance;

    /// <summary>
    /// Raised when history holds a vote for a target race whose ticket combinations were not
    /// recorded, so overlap with the current tickets cannot be checked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDuplicateHistoryGuidance))]
    private bool _showMissingTicketDetailsGuidance;

    /// <summary>
    /// One flag for the view to show the general duplicate-history guidance when either specific
    /// case applies; both source properties notify it on change.
    /// </summary>
    public bool ShowDuplicateHistoryGuidance =>
        ShowDuplicateUnknownGuidance || ShowMissingTicketDetailsGuidance;
    /// <summary>
    /// Null when there are no overlapping tickets and no records without ticket details; otherwise
    /// holds the full text built by UpdateDuplicateTicketWarning.
    /// </summary>
    [ObservableProperty]
    private string? _duplicateTicketWarningText;

    /// <summary>自動投票モードでの実行までの残り秒数 (表示用カウントダウン)</summary>
    [ObservableProperty]
    private int? _autoExecuteRemainingSeconds;

    /// <summary>発走までの残り時間の表示文字列。</summary>
    [ObservableProperty]
    private string _remainingText = string.Empty;

    /// <summary>手動で開いた投票確認かどうか。自動投票の導線と区別する。</summary>
    public bool IsManualVoting { get; }

    /// <summary>投票対象のレースID (一括投票時は先頭レース)。</summary>
    public string RaceId { get; }

    /// <summary>確認対象のレースID一覧。</summary>
    public IReadOnlyList<string> RaceIds => _countdownRaces.Select(r => r.RaceId).ToList();

    /// <summary>ダイアログのタイトル。</summary>
    public string WindowTitle => IsManualVoting ? "IPAT 投票確認" : "IPAT 投票確認 (自動投票)";

    /// <summary>結果画面を表示中かどうか</summary>
    [ObservableProperty]
    private bool _showResult;

    /// <summary>投票結果メッセージ</summary>
    [ObservableProperty]
    private string _resultMessage = string.Empty;

    /// <summary>結果メッセージの下段に添える「結果不明」の案内。投票済みの可能性を添える。</summary>
    [ObservableProperty]
    private bool _showUnknownGuidance;

    /// <summary>投票履歴へ記録できなかったことの警告表示</summary>
    [ObservableProperty]
    private bool _showHistoryWarning;

    /// <summary>
    /// 15 seconds is only the default for the autoExecuteSeconds constructor parameter; the
    /// 5-second value is what OnShowResultChanged loads into the result auto-close countdown.
    /// </summary>
    public const int DefaultAutoExecuteSeconds = 15;
    public const int DefaultResultAutoCloseSeconds = 5;

    /// <summary>結果表示を自動で閉じるまでの残り秒数</summary>
    [ObservableProperty]
    private int? _resultAutoCloseRemainingSeconds;

    /// <summary>結果表示を自動で閉じるまでの残り秒数テキスト。カウントダウンしていないときは null。</summary>
    public string? ResultAutoCloseCountdownText =>
        ShowResult && ResultAutoCloseRemainingSeconds.HasValue
            ? $"{ResultAutoCloseRemainingSeconds}秒後に自動クローズします。"
            : null;

    /// <summary>自動投票で使うモデル名。ダイアログに非焦点のモデルバナーとして出す</summary>
    public string? ModelName { get; }

    /// <summary>モデルバナーの表示文字列。モデル名が無いときは null</summary>
    public string? ModelDisplayText =>
        string.IsNullOrEmpty(ModelName) ? null : $"モデル: {ModelName}";

    /// <summary>購入予定の買い目 (表示・投票実行に使う)</summary>
    public IReadOnlyList<VoteTicket> Tickets { get; }

    /// <summary>対象レースの発走時刻。不明なら null。最も早い発走時刻を表示する。</summary>
    public DateTime? RaceStartTime { get; private set; }

    /// <summary>
    /// 発走時刻を取得できなかったかどうか。
    /// </summary>
    public bool IsRaceStartTimeUnknown => RaceStartTime == null;

    /// <summary>
    /// 発走時刻を取得できなかったときの固定注意文。
    /// </summary>
    public string? RaceStartTimeUnknownNotice
    {
        get
        {
            // Returns null whenever a start time is known, so the view can bind visibility to a
            // non-null value.
            if (!IsRaceStartTimeUnknown)
            {
                return null;
            }
            return "発走時刻が不明なため残り時間を表示できません。発走時刻をご自身で確認のうえ投票してください。";
        }
    }

    /// <summary>
    /// 残り時間表示と「発走時刻まで」の注意文を表示するかどうか。自動投票モードでは隠す。
    /// </summary>
    public bool IsRaceStartCountdownVisible => !_autoExecute;

    /// <summary>全買い目の合計金額</summary>
    public decimal TotalAmount => Tickets.Sum(t => t.Amount);

    /// <summary>買い目の総数</summary>
    public int TicketCount => Tickets.Count;

    /// <summary>確認画面の買い目件数・金額サマリー文字列</summary>
    public string TicketSummaryText
    {
        get
        {
            // Single race example: tickets of 100, 200 and 300 yen give "3点 / 合計 600円"; the batch
            // form prefixes the race count taken from the post-limit race list.
            if (!_isBatch)
            {
                return $"{TicketCount}点 / 合計 {TotalAmount:N0}円";
            }
            return $"{_races.Count}レース / {TicketCount}点 / 合計 {TotalAmount:N0}円";
        }
    }

    /// <summary>一括投票時に残り時間の基準レースを説明する補足文。</summary>
    public string? EarliestRaceNoticeText
    {
        get
        {
            // Only batch dialogs explain which race the countdown refers to.
            if (!_isBatch)
            {
                return null;
            }

            // All counts use _countdownRaces and the same "now", so the notice matches the race
            // UpdateRemainingText counts down to.
            var now = _nowProvider();
            // Races without a start time are counted separately and are never the countdown
            // target.
            var missingRaceTimeCount = _countdownRaces.Count(r => r.RaceStartTime == null);
            // earliest ignores whether the race has started, while next skips started races;
            // comparing the two picks the notice case.
            var earliest = GetEarliestRace();
            var next = GetCountdownRace(now);
            var passedRaceCount = _countdownRaces.Count(r =>
                r.RaceStartTime != null &&
                VotingDeadlineCalculator.IsAtOrPast(r.RaceStartTime.Value, now));
            // Cases are tried in order: no timed race at all, every timed race already started,
            // some started, none started. With races at 10:00 (started) and 10:30 (not yet) at
            // 10:05, the third case names the 10:30 race and reports 1 started race.
            var baseText = (earliest, next) switch
            {
                (null, _) => "対象レースの発走時刻を取得できないため、残り時間を表示できません。",
                (_, null) => "対象レースはすべて発走済みです。",
                _ when passedRaceCount > 0 => $"残り時間はまだ発走していないうち最も早い {next.RaceLabel} " +
                                      $"(発走 {next.RaceStartTime!.Value:HH:mm}) 基準です。発走済みのレースが {passedRaceCount} 件あります。",
                _ => $"残り時間は最も早い {next.RaceLabel} (発走 {next.RaceStartTime!.Value:HH:mm}) 基準です。"
            };
            // The missing-time sentence is added only when at least one race has a time; when none
            // do, the first case already says times are unavailable.
            if (missingRaceTimeCount <= 0 || earliest == null)
            {
                return baseText;
            }
            return baseText + $" 発走時刻を取得できないレースが {missingRaceTimeCount} 件あります " +
                   "(このカウントダウンの対象外です)。";
        }
    }

    /// <summary>
    /// Unlike GetCountdownRace, this also returns races that have already started; it is used only
    /// to tell "no times at all" apart from "all started".
    /// </summary>
    private VoteBatchRace? GetEarliestRace()
    {
        return _countdownRaces
            .Where(r => r.RaceStartTime != null)
            .OrderBy(r => r.RaceStartTime!.Value)
            .FirstOrDefault();
    }

    /// <summary>件数・金額が大きい場合だけ追加注意を出す (誤送信防止)。</summary>
    public bool IsLargeVolumeVote =>
        TicketCount > LargeTicketCountThreshold || TotalAmount > LargeTotalAmountThreshold;

    /// <summary>件数・金額が大きいときの追加注意文</summary>
    public string? LargeVolumeWarningText =>
        IsLargeVolumeVote
            ? $"{TicketCount}点・合計 {TotalAmount:N0}円 の購入です。金額をご確認のうえ実行してください。"
            : null;

    /// <summary>投票額上限などの補足文。</summary>
    public string? NoticeText { get; }

    /// <summary>
    /// 複数レースをまとめて投票した場合に、結果が成功表示でも各レースの成否を判別できない
    /// ことの追加説明。単一レースは null。
    /// </summary>
    public string? PartialAcceptanceNoticeText => _races.Count <= 1 || !ShowResult ||
        _submissionResultStatus is not (VoteResultStatus.Success or VoteResultStatus.Unknown)
            ? null
            : "複数レースをまとめて投票すると、一部のレースが締切などで受け付けられなくても、" +
              "ほかのレースの投票は成立する場合があります。アプリではレースごとの成否を判別できません。" +
              "再投票する前に、IPATサイトで各レースの購入状況をご確認ください。";

    /// <summary>買い目一覧へ表示する買い目行。</summary>
    public IReadOnlyList<string> TicketDisplayLines => _races
        .SelectMany(race => race.Tickets.Select(t => FormatTicketLine(race.RaceId, t)))
        .ToList();

    /// <summary>
    /// 買い目のオッズ照会・重複判定に使う組番キー (券種コード:組番)。
    /// </summary>
    public static string BuildCombinationKey(VoteTicket ticket)
    {
        // For a ticket whose combination is [3, 7], the key is the IPAT go code, a colon, then
        // "3-7"; the same shape is produced by the string overload, so keys from tickets and from
        // history line up.
        if (ticket == null)
        {
            throw new ArgumentNullException(nameof(ticket));
        }
        return $"{VoteTicket.GetIpatGoCode(ticket.TicketType)}:{string.Join("-", ticket.Combination)}";
    }

    /// <summary>券種コードと組番から組番キーを作る。</summary>
    public static string BuildCombinationKey(string ticketTypeCode, IReadOnlyList<int> combination) =>
        $"{ticketTypeCode}:{string.Join("-", combination)}";

    /// <summary>レースIDを前置した組番キーを作る。</summary>
    public static string BuildCombinationKey(string raceId, VoteTicket ticket)
    {
        // Prefixes the race ID with "|", e.g. "raceId|code:3-7"; this prefixed form is the key for
        // the odds dictionaries and every duplicate map, so tickets from different races never
        // collide.
        if (ticket == null)
        {
            throw new ArgumentNullException(nameof(ticket));
        }
        return $"{raceId}|{BuildCombinationKey(ticket)}";
    }

    /// <summary>券種コード・組番とレースIDから合成キーを作る。</summary>
    public static string BuildCombinationKey(string raceId, string ticketTypeCode, IReadOnlyList<int> combination) =>
        $"{raceId}|{BuildCombinationKey(ticketTypeCode, combination)}";

    /// <summary>
    /// Converts an odds map keyed without a race into the race-prefixed form FormatTicketLine looks
    /// up; a null map stays null, so odds are simply not shown.
    /// </summary>
    private static IReadOnlyDictionary<string, OddsSnapshot>? ScopeOddsToRace(
        IReadOnlyDictionary<string, OddsSnapshot>? source,
        string raceId)
    {
        if (source == null)
        {
            return null;
        }
        // A new dictionary is built, so the caller's map is left unchanged.
        var scoped = new Dictionary<string, OddsSnapshot>(source.Count, StringComparer.Ordinal);
        foreach (var entry in source)
        {
            scoped[$"{raceId}|{entry.Key}"] = entry.Value;
        }
        return scoped;
    }

    /// <summary>自動投票までの残り秒数テキスト。カウントダウン未起動時は null。</summary>
    public string? AutoExecuteCountdownText =>
        _autoExecute && AutoExecuteRemainingSeconds.HasValue && !ShowResult
            ? $"あと{AutoExecuteRemainingSeconds}秒で自動投票します"
            : null;

    /// <summary>送信処理中またはOKボタン押下直前の残高照会中 (二重投票防止と多重押下防止の判定に使う)</summary>
    public bool IsSubmitting => _isSubmitting || _isCheckingBalance;

    /// <summary>
    /// 投票確認画面を単一投票用に構築する (NormalVote 用)。
    /// tickets は生成済みの買い目をそのまま使い、内容・順序を変えてはならない。
    /// raceId は重複投票抑止のキーに使う (例: "202608011X01R01")。
    /// </summary>
    /// <param name="tickets">購入する買い目</param>
    /// <param name="raceId">レースの識別子。投票履歴の重複抑止チェックに使う</param>
    /// <param name="raceStartTime">レースの発走時刻。不明なら null</param>
    /// <param name="votingService">投票サービス (OK ボタン押下時の送信先)</param>
    /// <param name="historyStore">投票履歴ストア</param>
    /// <param name="nowProvider">現在時刻プロバイダ。テスト差し替え用 (既定は DateTime.Now)</param>
    /// <param name="autoExecute">自動投票モード。true のとき autoExecuteSeconds 秒でカウントダウンし OK を自動実行する</param>
    /// <param name="autoExecuteSeconds">自動投票モードの残り秒数</param>
    /// <param name="modelName">自動投票で使うモデル名。UI へヘッダーモデルバナーとして表示する。null なら非表示。</param>
    /// <param name="raceExclusionMemory">除外設定。OK 実行直前 (送信の前) に除外されていないか照合する。null は照合しない。</param>
    /// <param name="previousOddsByCombination">追加時のオッズ。現在のオッズと合わせて表示し、どう変わったかを確認できるようにする。</param>
    /// <param name="duplicateVotePolicy">既存投票との重複が見つかったときの判定。</param>
    /// <param name="isUnderMaintenance">投票送信直前に呼び、メンテナンス中なら true を返す。既定値は false。</param>
    /// <param name="votingSettings">投票額上限設定。null なら限度額の照会・適用を行わない。</param>
    public VoteConfirmationViewModel(
        IReadOnlyList<VoteTicket> tickets,
        string raceId,
        DateTime? raceStartTime,
        IIpatVotingService votingService,
        VoteHistoryStore historyStore,
        Func<DateTime>? nowProvider = null,
        IReadOnlyDictionary<string, OddsSnapshot>? oddsByCombination = null,
        bool autoExecute = false,
        int autoExecuteSeconds = DefaultAutoExecuteSeconds,
        string? modelName = null,
        RaceExclusionMemory? raceExclusionMemory = null,
        IReadOnlyDictionary<string, OddsSnapshot>? previousOddsByCombination = null,
        DuplicateVotePolicy duplicateVotePolicy = DuplicateVotePolicy.BlockRace,
        string? noticeText = null,
        Func<bool>? isUnderMaintenance = null,
        VotingSettings? votingSettings = null,
        bool isManualVoting = false,
        Func<DateTime?>? raceStartTimeProvider = null)
    {
        // Null checks come first so no state is assigned from invalid input.
        if (tickets == null) throw new ArgumentNullException(nameof(tickets));
        if (raceId == null) throw new ArgumentNullException(nameof(raceId));

        RaceId = raceId;
        IsManualVoting = isManualVoting;
        RaceStartTime = raceStartTime;
        _isBatch = false;
        _votingService = votingService ?? throw new ArgumentNullException(nameof(votingService));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
        _votingSettings = votingSettings;

        // 単一レースも一括投票と同じく1件のレースとして投票額上限を適用する。
        var singleRace = VoteBatchRace.ForSingleRace(raceId, raceStartTime, tickets);
        // ApplyVotingLimits reads _votingSettings and _historyStore and logs RaceId, so those
        // fields must be assigned before this call; the limited races then replace the caller's
        // tickets.
        var (races, notice) = ApplyVotingLimits([singleRace], noticeText);
        _races = races;
        // If the limits drop the only race, the unreduced single race is kept for countdown and
        // skip reporting, while _races stays empty and OkAsync skips.
        _countdownRaces = _races.Count > 0 ? _races : [singleRace];
        // Tickets, and with them TotalAmount and what is submitted, come from the limited races,
        // not from the original ticket list.
        Tickets = _races.SelectMany(r => r.Tickets).ToList();
        _nowProvider = nowProvider ?? (() => DateTime.Now);
        _raceStartTimeProvider = raceStartTimeProvider;
        // Odds are scoped to this race ID so lookups by BuildCombinationKey(raceId, ticket) match.
        _oddsByCombination = ScopeOddsToRace(oddsByCombination, raceId);
        _previousOddsByCombination = ScopeOddsToRace(previousOddsByCombination, raceId);
        _duplicateVotePolicy = duplicateVotePolicy;
        NoticeText = notice;
        // Without a supplied check, maintenance is treated as never active.
        _isUnderMaintenance = isUnderMaintenance ?? (() => false);

        _autoExecute = autoExecute;
        ModelName = modelName;
        _raceExclusionMemory = raceExclusionMemory;

        // Auto-vote countdown: with a start 10 seconds away and 15 requested seconds, min(15, 10 -
        // 2) = 8 is used; with the start 2 seconds away, min(15, 0) = 0 is raised to the 1-second
        // minimum.
        if (_autoExecute)
        {
            if (raceStartTime != null)
            {
                var secondsUntilStart = (int)(raceStartTime.Value - _nowProvider()).TotalSeconds;
                var adjusted = Math.Min(autoExecuteSeconds, secondsUntilStart - AutoExecuteStartMarginSeconds);
                _autoExecuteRemainingSeconds = Math.Max(MinAutoExecuteSeconds, adjusted);
            }
            else
            {
                // With no known start time the requested seconds are used unchanged, because there
                // is no start to fit before.
                _autoExecuteRemainingSeconds = autoExecuteSeconds;
            }
        }
        else
        {
            // Manual dialogs have no countdown, so AutoExecuteCountdownText stays null.
            _autoExecuteRemainingSeconds = null;
        }
        // The duplicate warning is built after _races and the policy are set, because it
        // enumerates the limited tickets and records the acknowledged baseline.
        InitializeDuplicateTicketWarning();
        UpdateRemainingText();
    }

    /// <summary>
    /// 投票確認画面を1件以上のレースの買い目で構築する (一括投票用)。
    /// </summary>
    public VoteConfirmationViewModel(
        IReadOnlyList<VoteBatchRace> races,
        IIpatVotingService votingService,
        VoteHistoryStore historyStore,
        Func<DateTime>? nowProvider = null,
        IReadOnlyDictionary<string, OddsSnapshot>? oddsByCombination = null,
        string? modelName = null,
        IReadOnlyDictionary<string, OddsSnapshot>? previousOddsByCombination = null,
        DuplicateVotePolicy duplicateVotePolicy = DuplicateVotePolicy.BlockRace,
        string? noticeText = null,
        Func<bool>? isUnderMaintenance = null,
        VotingSettings? votingSettings = null)
    {
        // An empty batch is rejected outright rather than treated as a skip.
        if (races == null)
            throw new ArgumentNullException(nameof(races));
        if (races.Count == 0)
            throw new ArgumentException("投票対象のレースを1件以上指定してください。", nameof(races));

        // 同一レースの買い目は1件にまとめて渡す前提。
        // 同じレースが分割されていたら呼出側の誤りとして扱う。
        var duplicateRaceIds = races
            .GroupBy(r => r.RaceId, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();
        // A race split across two entries is rejected with every repeated ID listed, because
        // duplicate detection, labels and history entries are all keyed per race.
        if (duplicateRaceIds.Count > 0)
        {
            throw new ArgumentException(
                "同一レースの買い目は1件にまとめて指定してください (重複: " +
                string.Join(", ", duplicateRaceIds) + ")。",
                nameof(races));
        }

        _isBatch = true;
        // Batch dialogs always count as manual, which turns off the race-start close, start-time
        // deferral and result auto-close.
        IsManualVoting = true;
        RaceId = races[0].RaceId;
        _votingService = votingService ?? throw new ArgumentNullException(nameof(votingService));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
        _votingSettings = votingSettings;
        // As in the single-race constructor, the settings and history store must already be
        // assigned because the limit step reads them.
        var (limitedRaces, notice) = ApplyVotingLimits(races, noticeText);
        _races = limitedRaces;
        // 制限で全レース除外になった場合は OK 実行時に見送りへ進むが、
        // 画面の発走時刻表示は元の対象レースから取るため元リストを保持しておく。
        _countdownRaces = _races.Count > 0 ? _races : races;

        // The displayed start time is the earliest known start among the countdown races; it stays
        // null only when none of them has a time.
        var raceStarts = _countdownRaces.Where(r => r.RaceStartTime != null)
            .Select(r => r.RaceStartTime!.Value)
            .ToList();
        RaceStartTime = raceStarts.Count > 0 ? raceStarts.Min() : null;

        Tickets = _races.SelectMany(r => r.Tickets).ToList();
        _nowProvider = nowProvider ?? (() => DateTime.Now);
        // Unlike the single-race path, the odds maps are stored without scoping, so their keys
        // must already be race-prefixed.
        _oddsByCombination = oddsByCombination;
        _previousOddsByCombination = previousOddsByCombination;
        _duplicateVotePolicy = duplicateVotePolicy;
        NoticeText = notice;
        _isUnderMaintenance = isUnderMaintenance ?? (() => false);
        // Batch voting never auto-executes and never checks race exclusion.
        _autoExecute = false;
        _autoExecuteRemainingSeconds = null;
        ModelName = modelName;
        _raceExclusionMemory = null;
        InitializeDuplicateTicketWarning();
        UpdateRemainingText();
    }

    /// <summary>投票額上限を適用し、比例縮小された買い目と表示文を返す。無効化時は対象買い目をそのまま使う。</summary>
    private (IReadOnlyList<VoteBatchRace> races, string? notice) ApplyVotingLimits(
        IReadOnlyList<VoteBatchRace> races,
        string? existingNotice)
    {
        // No settings means no limit and no balance checks at all; the races pass through
        // unchanged and no block is set.
        if (_votingSettings == null)
        {
            return (races, existingNotice);
        }
        // Settings without limits block the vote instead of voting without a cap.
        if (_votingSettings.Limits == null)
        {
            _limitBlock = (
                "投票額上限が未設定のため投票できません。設定画面の「投票」で上限を確認して保存してください。",
                VoteSkipReason.LimitsNotConfigured);
            return (races, existingNotice);
        }

        try
        {
            // The daily cap is checked against one kaisai date, so tickets are grouped by date
            // before anything is summed.
            var kaisaiDates = races.SelectMany(r => r.Tickets).Select(t => t.KaisaiDate)
                .Distinct(StringComparer.Ordinal).ToList();
            // Two or more dates block the vote, because a single daily total cannot be compared
            // against two days' caps.
            if (kaisaiDates.Count > 1)
            {
                _limitBlock = (
                    "複数の開催日にまたがる投票は、1日上限を安全に判定できないため実行できません。",
                    VoteSkipReason.MultipleKaisaiDates);
                return (races, existingNotice);
            }
            // 1日上限の投票済み額は買い目の開催日 (KaisaiDate) で集計する。
            var alreadyVotedFromDates = kaisaiDates.Count == 0
                ? 0
                : _historyStore.GetTotalAmountForKaisaiDate(kaisaiDates[0]);
            var currentTotal = races.SelectMany(r => r.Tickets).Sum(t => t.Amount);
            // The policy receives the limits and the amount already voted that day; when it
            // reports no reduction, the existing notice is kept unchanged.
            var result = VotingLimitPolicy.Apply(races, _votingSettings.Limits, alreadyVotedFromDates);
            if (!result.WasReduced)
            {
                return (result.Races, existingNotice);
            }

            var reducedTotal = result.Races.SelectMany(r => r.Tickets).Sum(t => t.Amount);
            var limitNames = string.Join("・",
                result.AppliedLimits.Select(FormatLimitKind).ToList());
            // The notice reports the reduction from the original total; when the reduced total is
            // 0 it instead says the vote will be skipped, and OkAsync skips when no tickets
            // remain.
            var reason = reducedTotal > 0
                ? $"投票額上限（{limitNames}）により、合計 {currentTotal:N0}円" +
                  $"から {reducedTotal:N0}円へ比例縮小しました。"
                : $"投票額上限（{limitNames}）による比例縮小で全買い目が100円未満となったため、" +
                  "この投票は見送ります。";
            return (result.Races, CombineNotices(existingNotice, reason));
        }
        catch (Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "投票額上限の適用に失敗しました (RaceId={RaceId})", RaceId);
            _limitBlock = (
                "投票額上限を確認できないため、安全のため投票を中止しました。設定と投票履歴を確認してください。",
                VoteSkipReason.LimitValidationFailed);
            return (races, existingNotice);
        }
    }

    /// <summary>確認画面・結果メッセージに使う投票額上限名。</summary>
    private static string FormatLimitKind(VotingLimitKind kind) => kind switch
    {
        VotingLimitKind.PerTicket => "1点",
        VotingLimitKind.PerRace => "1レース",
        VotingLimitKind.PerDay => "1日",
        _ => kind.ToString()
    };

    /// <summary>空でない補足文を改行で連結する。</summary>
    private static string CombineNotices(string? first, string second) =>
        string.IsNullOrWhiteSpace(first) ? second : first + "\n" + second;

    /// <summary>画面を開いた時点の重複候補を警告文にする。
    /// 履歴を読めないときは投票を止めないまま警告なしで進む。</summary>
    private void InitializeDuplicateTicketWarning()
    {
        // Only the ticket-level policy shows duplicate candidates when the dialog opens; BlockRace
        // checks history only when OK is pressed.
        if (_duplicateVotePolicy != DuplicateVotePolicy.WarnOnDuplicateTicket)
        {
            return;
        }
        try
        {
            // Besides setting the text, this records the attempt IDs and legacy count shown now as
            // the acknowledged baseline that OkAsync compares against.
            UpdateDuplicateTicketWarning(FindAlreadyVotedTickets(), isRepresentation: false);
        }
        catch (Exception ex)
        {
            // 履歴照会が失敗しても発走直前の投票や自動投票のカウントダウンを止めない。
            // 警告なしのまま進み、OK ボタン側でも再照会して判定する。
            VotingLog.WarningWithoutDetails(ex, "投票履歴の読み取りに失敗したため重複警告を表示できません (RaceId={RaceId})", RaceId);
        }
    }

    /// <summary>
    /// Builds one display line per ticket, such as venue, race number, ticket type, combination and
    /// amount, then appends odds when an odds map was supplied.
    /// </summary>
    private string FormatTicketLine(string raceId, VoteTicket t)
    {
        var venue = RaceCourseCodeExtensions.ParseFromJvData(t.JyoCd).GetName();
        var code = VoteTicket.GetIpatGoCode(t.TicketType);
        var typeName = IpatGoTicketFormatter.GetTicketTypeName(code);
        var comboText = IpatGoTicketFormatter.FormatCombinationText(code, t.Combination);
        var line = $"{venue} {t.RaceNum}R {typeName} {comboText} {t.Amount:N0}円";
        if (_oddsByCombination == null)
        {
            return line;
        }

        var key = BuildCombinationKey(raceId, t);
        // A ticket with no current odds entry is formatted from a default snapshot rather than
        // being left out.
        var current = _oddsByCombination.TryGetValue(key, out var odds) ? odds : default;
        OddsSnapshot previous = default;
        var hasPrevious = _previousOddsByCombination != null &&
                          _previousOddsByCombination.TryGetValue(key, out previous);
        // The range flag comes from the bet tab for this ticket type and controls both formatting
        // and comparison.
        var isRange = BetTabCatalog.TryGetByTicketType(t.TicketType, out var tab) && tab.IsOddsRange;
        // The "at add time → now" form appears only when a previous snapshot exists and differs in
        // display; otherwise only the current odds are shown.
        var changed = hasPrevious && !previous.DisplayEquals(current, isRange);
        line += changed
            ? " / オッズ 追加時 " + previous.Format(isRange) + " → 現在 " + current.Format(isRange)
            : " / オッズ " + current.Format(isRange);
        return line;
    }

    /// <summary>投票履歴から、今回の買い目と重複する投票記録と買い目明細のない投票記録を集める。</summary>
    private DuplicateTicketMatches FindAlreadyVotedTickets()
    {
        // Only history entries for races in this vote are considered.
        var raceIds = new HashSet<string>(_races.Select(r => r.RaceId), StringComparer.Ordinal);
        // 投票件数は試行 (attempt) の単位で数える。同一レース同一組番を別々の試行で
        // 買っていれば、その試行の数を投票済み件数とする。
        var attemptCountByVotedKey = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts, per key, how many matching attempts did not end in Success, so the warning can
        // mark unknown results.
        var unknownCountByVotedKey = new Dictionary<string, int>(StringComparer.Ordinal);
        // 組番キーごとの試行 ID。
        var attemptIdsByVotedKey = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // 試行 ID を持たない旧形式の記録の件数。
        var legacyCountByVotedKey = new Dictionary<string, int>(StringComparer.Ordinal);

        // 読み取れない履歴が判定から黙って抜け落ちないよう厳格読み取りを使う。
        var entriesWithoutTicketDetails = new List<VoteHistoryEntry>();
        // LoadAllStrict is not wrapped here; any exception reaches the caller, which either
        // continues without a warning (on open) or stops the vote (on OK).
        foreach (var entry in _historyStore.LoadAllStrict())
        {
            if (!raceIds.Contains(entry.RaceId)) continue;
            // 買い目の組番が一つも取れていない投票 (旧形式の記録で組番欄が空の行など) は
            // 中身を判定できないが、どのレースの投票かは分かる。重複していない前提で
            // 投票へ進まないよう別に集める。
            if (entry.HasMissingTicketDetails)
            {
                // Such entries are set aside rather than skipped, so a vote with unknown contents
                // still shows up as a possible duplicate.
                entriesWithoutTicketDetails.Add(entry);
                continue;
            }
            // Any status other than Success, including failures, is counted as uncertain for this
            // record.
            var uncertain = entry.Status != VoteResultStatus.Success;
            // Only this entry's race's current tickets are passed in, so a combination voted in
            // another race never counts.
            var tickets = EnumerateRaceTickets()
                .Where(pair => pair.RaceId == entry.RaceId)
                .Select(pair => pair.Ticket);
            // Each current ticket that the entry matches adds one attempt for its key; one entry
            // covering three current tickets adds one to each of the three keys.
            foreach (var ticket in entry.FindMatchingTickets(tickets))
            {
                var key = BuildCombinationKey(entry.RaceId, ticket);
                attemptCountByVotedKey[key] = attemptCountByVotedKey.TryGetValue(key, out var count)
                    ? count + 1
                    : 1;
                // Records without an ID cannot be listed by ID, so they are counted per key
                // instead.
                if (string.IsNullOrEmpty(entry.Id))
                {
                    legacyCountByVotedKey[key] = legacyCountByVotedKey.TryGetValue(key, out var legacy)
                        ? legacy + 1
                        : 1;
                }
                else
                {
                    if (!attemptIdsByVotedKey.TryGetValue(key, out var ids))
                    {
                        ids = new HashSet<string>(StringComparer.Ordinal);
                        attemptIdsByVotedKey[key] = ids;
                    }
                    ids.Add(entry.Id);
                }
                if (uncertain)
                {
                    unknownCountByVotedKey[key] = unknownCountByVotedKey.TryGetValue(key, out var unknown)
                        ? unknown + 1
                        : 1;
                }
            }
        }

        // The set holds each current ticket key that has at least one matching attempt; repeated
        // tickets in the current order collapse into one key.
        var keys = new HashSet<string>(
            EnumerateRaceTickets().Select(pair => BuildCombinationKey(pair.RaceId, pair.Ticket))
                .Where(key => attemptCountByVotedKey.ContainsKey(key)),
            StringComparer.Ordinal);
        var attemptIds = new HashSet<string>(StringComparer.Ordinal);
        var legacyAttemptCount = 0;
        // IDs are merged across keys, so one attempt matching several tickets appears once; legacy
        // counts are summed per key, so a legacy record matching two tickets adds 2.
        foreach (var key in keys)
        {
            if (attemptIdsByVotedKey.TryGetValue(key, out var ids))
            {
                attemptIds.UnionWith(ids);
            }
            if (legacyCountByVotedKey.TryGetValue(key, out var legacy))
            {
                legacyAttemptCount += legacy;
            }
        }
        // Each record without ticket details adds its ID, or one to the legacy count if it has
        // none, so adding such a record also breaks the acknowledged baseline.
        foreach (var entry in entriesWithoutTicketDetails)
        {
            if (string.IsNullOrEmpty(entry.Id))
            {
                legacyAttemptCount++;
            }
            else
            {
                attemptIds.Add(entry.Id);
            }
        }

        // Attempt and unknown counts are restricted to the duplicate keys; unknown counts include
        // only keys that had at least one uncertain attempt.
        return new DuplicateTicketMatches(
            keys,
            keys.ToDictionary(key => key, key => attemptCountByVotedKey[key], StringComparer.Ordinal),
            keys.Where(unknownCountByVotedKey.ContainsKey)
                .ToDictionary(key => key, key => unknownCountByVotedKey[key], StringComparer.Ordinal),
            attemptIds,
            legacyAttemptCount,
            entriesWithoutTicketDetails);
    }

    /// <summary>
    /// Snapshot of one history scan: duplicate keys with their attempt and unknown counts, the
    /// attempt IDs and legacy count behind them, and the records that lack ticket details.
    /// </summary>
    private readonly record struct DuplicateTicketMatches(
        IReadOnlySet<string> Keys,
        IReadOnlyDictionary<string, int> AttemptCounts,
        IReadOnlyDictionary<string, int> UnknownAttemptCounts,
        IReadOnlySet<string> AttemptIds,
        int LegacyAttemptCount,
        IReadOnlyList<VoteHistoryEntry> EntriesWithoutTicketDetails)
    {
        /// <summary>
        /// Unknown also covers detail-less records that are pending or did not succeed, not only
        /// uncertain matches on known tickets.
        /// </summary>
        public bool HasUnknown =>
            UnknownAttemptCounts.Count > 0 ||
            EntriesWithoutTicketDetails.Any(entry => entry.IsPending || entry.Status != VoteResultStatus.Success);
    }

    /// <summary>
    /// Pairs every limited ticket with its race ID; duplicate scans and warning lines use this
    /// order.
    /// </summary>
    private IEnumerable<(string RaceId, VoteTicket Ticket)> EnumerateRaceTickets() =>
        _races.SelectMany(race => race.Tickets.Select(ticket => (race.RaceId, ticket)));

    /// <summary>レースIDから表示用のレースラベルを引く。見つからなければレースIDを返す。</summary>
    private string FindRaceLabel(string raceId) =>
        _races.FirstOrDefault(r => r.RaceId == raceId)?.RaceLabel ?? raceId;

    /// <summary>
    /// OK の前に提示した重複候補に、現在の重複記録の試行 ID がすべて含まれ、
    /// 旧形式記録の件数も超えていないかを検査する。
    /// 一致しないときは警告表示を最新にし、続行しない。
    /// </summary>
    private bool TryConfirmDuplicateTicketsAcknowledged()
    {
        // The history is scanned again at OK time; acknowledged {A, B} with current {A, B} passes,
        // while current {A, B, C} or one more legacy record than shown fails.
        var current = FindAlreadyVotedTickets();
        var matches = current.AttemptIds.All(_acknowledgedAttemptIds.Contains)
            && current.LegacyAttemptCount <= _acknowledgedLegacyAttemptCount;
        if (matches)
        {
            return true;
        }

        // Rebuilding the warning also replaces the acknowledged baseline, so the next OK with no
        // further history changes goes ahead.
        UpdateDuplicateTicketWarning(current, isRepresentation: true);
        return false;
    }

    /// <summary>重複候補の警告表現を構築して画面へ反映する。</summary>
    private void UpdateDuplicateTicketWarning(
        DuplicateTicketMatches matches,
        bool isRepresentation)
    {
        var (duplicateKeys, _, _, attemptIds, legacyAttemptCount, _) = matches;
        // The baseline is whatever the user is being shown now, whether on open or after a
        // refresh.
        _acknowledgedAttemptIds = attemptIds;
        _acknowledgedLegacyAttemptCount = legacyAttemptCount;
        ShowDuplicateUnknownGuidance = matches.HasUnknown;
        ShowMissingTicketDetailsGuidance = matches.EntriesWithoutTicketDetails.Count > 0;
        // With neither overlaps nor detail-less records, the warning is cleared even if an earlier
        // one was shown.
        if (duplicateKeys.Count == 0 && !ShowMissingTicketDetailsGuidance)
        {
            DuplicateTicketWarningText = null;
            return;
        }

        // One line per overlapping current ticket; count 1 with an unknown attempt gives "(結果不明)",
        // while count 3 with 1 unknown gives "(投票済み 3件・うち結果不明 1件)".
        var duplicateLines = EnumerateRaceTickets()
            .Where(pair => duplicateKeys.Contains(BuildCombinationKey(pair.RaceId, pair.Ticket)))
            .Select(pair =>
            {
                var t = pair.Ticket;
                var code = VoteTicket.GetIpatGoCode(t.TicketType);
                var typeName = IpatGoTicketFormatter.GetTicketTypeName(code);
                var comboText = IpatGoTicketFormatter.FormatCombinationText(code, t.Combination);
                var line = $"{typeName} {comboText}";
                // Batch lines carry the race label, because the same combination can appear in
                // several races.
                if (_isBatch)
                {
                    line = $"{FindRaceLabel(pair.RaceId)} {line}";
                }
                var key = BuildCombinationKey(pair.RaceId, t);
                matches.UnknownAttemptCounts.TryGetValue(key, out var unknownCount);
                matches.AttemptCounts.TryGetValue(key, out var count);
                if (count <= 1)
                {
                    return unknownCount > 0 ? $"{line} (結果不明)" : line;
                }
                return unknownCount > 0
                    ? $"{line} (投票済み {count}件・うち結果不明 {unknownCount}件)"
                    : $"{line} (投票済み {count}件)";
            })
            .ToList();

        // When only detail-less records exist, the overlap sentence is empty and only the records
        // paragraph below is added.
        var warning = duplicateKeys.Count == 0
            ? string.Empty
            : _isBatch
                ? $"選択したレースには既に同じ買い目の投票記録があります ({string.Join("、", duplicateLines)})。" +
                  "このまま実行すると同じ買い目を重ねて購入します。"
                : $"このレースには既に同じ買い目の投票記録があります ({string.Join("、", duplicateLines)})。" +
                  "このまま実行すると同じ買い目を重ねて購入します。";
        if (matches.UnknownAttemptCounts.Count > 0)
        {
            warning += "(結果不明) と付いた買い目は前の投票の結果が不明です。" +
                       "重ねて購入する前に、IPAT サイトで購入状況を確認してください。";
        }
        if (ShowMissingTicketDetailsGuidance)
        {
            // Detail-less records are summarised per race as a count and the summed recorded
            // amount, e.g. two records of 1,000 and 500 yen give "2件・記録金額 1,500円".
            var unknownRaceLines = matches.EntriesWithoutTicketDetails
                .GroupBy(entry => entry.RaceId)
                .Select(group =>
                {
                    return $"{FindRaceLabel(group.Key)} {group.Count()}件・記録金額 {group.Sum(entry => entry.TotalAmount):N0}円";
                });
            warning += "買い目の明細がない投票記録があります (" + string.Join("、", unknownRaceLines) + ")。" +
                       "今回の買い目との重複を確認できません。";
            if (matches.EntriesWithoutTicketDetails.Any(entry => entry.IsPending || entry.Status != VoteResultStatus.Success))
            {
                warning += "前の投票の結果が不明な記録を含みます。";
            }
            warning += "IPAT サイトで購入状況と記録金額を確認し、" +
                       "了承して投票する場合は OK を押してください。";
        }
        // A refresh after OK is prefixed with the notice that history changed and OK must be
        // pressed again.
        DuplicateTicketWarningText = isRepresentation
            ? "確認中に投票記録が追加されたため、警告を更新しました。" +
              "内容をご確認のうえ、もう一度 OK を押してください。" + warning
            : warning;
    }

    /// <summary>
    /// 1 秒ごとに呼ぶ。残り時間表示を更新し、発走時刻到達・結果表示の自動クローズを処理する。
    /// 自動投票モードでは残り秒数を 1 秒減らし、0 になったら OK 実行 (IPAT 送信) を起動する。
    /// </summary>
    public void Tick()
    {
        // Order matters: the text is refreshed first, the race-start close can end the tick,
        // result auto-close runs next, and the auto-vote countdown only runs when neither applies.
        UpdateRemainingText();
        if (TryCloseAtRaceStart())
        {
            return;
        }

        // While the result is shown, the tick counts the 5-second auto-close down instead;
        // _isClosing makes RequestClose fire only once.
        if (ShowResult && ResultAutoCloseRemainingSeconds.HasValue && !_isClosing)
        {
            // 結果表示中は残り秒数が尽きたら閉じる。送信は走らない。
            var closeRemaining = ResultAutoCloseRemainingSeconds.Value - 1;
            if (closeRemaining > 0)
            {
                ResultAutoCloseRemainingSeconds = closeRemaining;
                OnPropertyChanged(nameof(ResultAutoCloseCountdownText));
                return;
            }
            ResultAutoCloseRemainingSeconds = 0;
            OnPropertyChanged(nameof(ResultAutoCloseCountdownText));
            _isClosing = true;
            Log.Information("投票結果画面を自動的に閉じます (RaceId={RaceId})", RaceId);
            RequestClose?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The countdown stops once OK has been triggered, while submitting, or once a result is
        // shown.
        if (!_autoExecute || _autoExecuteTriggered || _isSubmitting || ShowResult)
        {
            return;
        }
        if (AutoExecuteRemainingSeconds == null)
        {
            return;
        }

        // The count drops by one per tick; starting at 3 it shows 2, then 1, and the third tick
        // sets 0 and starts OkAsync.
        var remaining = AutoExecuteRemainingSeconds.Value - 1;
        if (remaining > 0)
        {
            AutoExecuteRemainingSeconds = remaining;
            OnPropertyChanged(nameof(AutoExecuteCountdownText));
            return;
        }

        AutoExecuteRemainingSeconds = 0;
        OnPropertyChanged(nameof(AutoExecuteCountdownText));
        _autoExecuteTriggered = true;
        // The task is not awaited; storing it lets tests wait for the auto vote to finish.
        AutoExecuteTask = OkAsync();
    }

    /// <summary>Tick 起動で走らせた自動投票タスク (テストで完了を待つためのしかけ)。</summary>
    internal Task? AutoExecuteTask { get; private set; }

    /// <summary>
    /// 発走時刻が変更され、まだ確認表示の時刻より前であれば投票せずに閉じて再表示を待つ。
    /// 確認表示の時刻を過ぎていれば、自動投票のカウントダウンを新しい発走時刻に合わせる。
    /// </summary>
    private bool TryDeferForRaceStartChange()
    {
        // A deferral already made keeps every caller stopped.
        if (_raceStartDeferred)
        {
            return true;
        }
        // Only auto-vote dialogs with a start-time provider follow changes, and never once closing
        // or showing a result.
        if (IsManualVoting || _raceStartTimeProvider == null || _isClosing || ShowResult)
        {
            return false;
        }

        DateTime? latestStart;
        try
        {
            // A provider failure is logged and treated as "no change", so the countdown continues
            // with the known time.
            latestStart = _raceStartTimeProvider();
        }
        catch (Exception ex)
        {
            VotingLog.WarningWithoutDetails(
                ex,
                "確認画面の発走時刻を更新できませんでした (RaceId={RaceId})",
                RaceId);
            return false;
        }
        // A null or unchanged time does nothing, so a provider that loses the time does not clear
        // the known one.
        if (latestStart == null || latestStart == RaceStartTime)
        {
            return false;
        }

        RaceStartTime = latestStart;
        OnPropertyChanged(nameof(RaceStartTime));
        OnPropertyChanged(nameof(IsRaceStartTimeUnknown));
        OnPropertyChanged(nameof(RaceStartTimeUnknownNotice));
        UpdateRemainingText();

        var now = _nowProvider();
        // If the new start is still earlier than the confirmation lead time away, the dialog gives
        // up this vote and shows a result, which starts the result auto-close.
        if (now < latestStart.Value - VotingDeadlineCalculator.ConfirmationLeadTime)
        {
            _raceStartDeferred = true;
            ResultMessage =
                "発走時刻が変更されたため、投票せずにこの画面を閉じます。" +
                "発走2分前に改めて確認画面を表示します。";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.RaceStartChanged);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return true;
        }

        // The countdown is only ever shortened: with 15 seconds left and the new start 20 seconds
        // away, min(15, 18) keeps 15; with the start 5 seconds away it becomes 3.
        if (_autoExecute && AutoExecuteRemainingSeconds != null)
        {
            var adjusted = (int)(latestStart.Value - now).TotalSeconds - AutoExecuteStartMarginSeconds;
            AutoExecuteRemainingSeconds = Math.Max(
                MinAutoExecuteSeconds,
                Math.Min(AutoExecuteRemainingSeconds.Value, adjusted));
            OnPropertyChanged(nameof(AutoExecuteCountdownText));
        }
        return false;
    }

    /// <summary>発走時刻に到達したら投票せずに確認画面を閉じる。</summary>
    private bool TryCloseAtRaceStart()
    {
        // Manual dialogs are never closed at race start, and IsSubmitting covers the balance query
        // so a vote in progress is not cut off.
        if (IsManualVoting || _raceStartClosedTriggered || IsSubmitting || ShowResult || _isClosing)
        {
            return false;
        }
        // A start-time change is checked first, so a later start can defer the dialog before the
        // old start time is compared.
        if (TryDeferForRaceStartChange())
        {
            return true;
        }
        if (RaceStartTime == null || !VotingDeadlineCalculator.IsAtOrPast(RaceStartTime.Value, _nowProvider()))
        {
            return false;
        }

        _raceStartClosedTriggered = true;
        Log.Information(
            "発走時刻に到達したため確認ダイアログを自動的に閉じます (RaceId={RaceId}, レース数={RaceCount})",
            RaceId,
            _races.Count);
        ResultMessage = "発走時刻に到達したため、投票せずにこの画面を閉じます。";
        // This path only logs the skip and does not raise VoteExecutionSkipped; the result then
        // auto-closes through Tick.
        LogSkip(VoteSkipReason.RaceStarted);
        ShowUnknownGuidance = false;
        ShowResult = true;
        return true;
    }

    /// <summary>
    /// With no start time a fixed message is shown instead of a countdown.
    /// </summary>
    private void UpdateRemainingText()
    {
        if (RaceStartTime == null)
        {
            RemainingText = "不明 (発走時刻を確認してください)";
            return;
        }

        var now = _nowProvider();
        // Batch dialogs count down to the next race that has not started, and fall back to the
        // earliest start once all have started, which then reads as "発走済み".
        var displayTarget = _isBatch
            ? GetCountdownRace(now)?.RaceStartTime ?? RaceStartTime.Value
            : RaceStartTime.Value;
        RemainingText = VotingDeadlineCalculator.IsAtOrPast(displayTarget, now)
            ? $"発走済み (発走 {displayTarget:HH:mm})"
            : VotingDeadlineCalculator.FormatVoteCountdown(displayTarget, now);

        // The batch notice depends on the current time, so it is re-raised on every refresh.
        if (_isBatch)
        {
            OnPropertyChanged(nameof(EarliestRaceNoticeText));
        }
    }

    /// <summary>
    /// Picks the earliest race with a known start that has not yet started; null when none remain.
    /// </summary>
    private VoteBatchRace? GetCountdownRace(DateTime now)
    {
        return _countdownRaces
            .Where(r => r.RaceStartTime != null &&
                        !VotingDeadlineCalculator.IsAtOrPast(r.RaceStartTime.Value, now))
            .OrderBy(r => r.RaceStartTime!.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// 購入限度額を取得し、投票額合計 (<see cref="TotalAmount"/>) が購入できるかどうかを
    /// 返す。購入限度額 &lt; 投票額合計なら false (残高不足の投票中止)、それ以外は true。
    /// </summary>
    private async Task<bool> EnsureSufficientBalanceAsync()
    {
        // Without settings there is no balance check, and the vote goes ahead.
        if (_votingSettings == null)
        {
            return true;
        }

        // A cached balance avoids a second IPAT query; a query happens only when nothing is
        // cached.
        if (!_votingSettings.TryGetCachedBalance(out var balanceStatus, out var limitVoteAmount,
                out var balanceMessage))
        {
            // The cache generation is taken before the await and handed to TryCacheBalance with
            // the result; when that fails, whatever is cached now is used, and if nothing is, the
            // balance is treated as Unknown so the vote stops.
            var cacheGeneration = _votingSettings.CaptureBalanceCacheGeneration();
            IpatBalanceResult result;
            try
            {
                result = await _votingService.QueryBalanceAsync();
            }
            catch (Exception ex)
            {
                // A query exception stops the vote with the same message as a failed status, but
                // without IPAT's message text.
                VotingLog.BalanceQueryExceptionWithoutDetails(ex, "NormalVoteBalanceQuery");
                ResultMessage = "残高照会に失敗したため、安全のため投票を中止しました。";
                NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.BalanceUnavailable);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return false;
            }
            if (_votingSettings.TryCacheBalance(result, cacheGeneration))
            {
                balanceStatus = result.Status;
                limitVoteAmount = result.LimitVoteAmount;
                balanceMessage = result.Message;
            }
            else if (!_votingSettings.TryGetCachedBalance(out balanceStatus, out limitVoteAmount,
                         out balanceMessage))
            {
                balanceStatus = VoteResultStatus.Unknown;
                limitVoteAmount = null;
                balanceMessage = "残高照会中に投票状態が変わりました。";
            }
        }

        // Every stop below clears the cached balance, so the next attempt queries IPAT again.
        if (balanceStatus != VoteResultStatus.Success)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage = "残高照会に失敗したため、安全のため投票を中止しました。" + balanceMessage;
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.BalanceUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }
        if (!limitVoteAmount.HasValue)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage = "購入限度額を確認できないため、安全のため投票を中止しました。IPATサイトで残高をご確認ください。";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.BalanceUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }
        // Example: a purchase limit of 5,000 yen against a 6,000 yen total stops the vote; an
        // equal amount is allowed.
        if (limitVoteAmount.Value < TotalAmount)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage =
                $"残高不足のため投票を中止しました。購入限度額 {limitVoteAmount.Value:N0}円 / 投票額 {TotalAmount:N0}円";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.InsufficientBalance);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only Unknown results with a known start time can get the late-submission hint; every other
    /// result message passes through unchanged.
    /// </summary>
    private string BuildResultMessage(VoteResult result, DateTime submittedAt)
    {
        if (result.Status != VoteResultStatus.Unknown || RaceStartTime == null)
        {
            return result.Message;
        }

        // With a start at 15:30:00 and the one-minute lead time, a submission at 15:29:10 gets the
        // hint while one at 15:28:50 does not.
        var hintAt = RaceStartTime.Value - LateSubmissionHintLeadTime;
        if (submittedAt < hintAt)
        {
            return result.Message;
        }

        return result.Message + Environment.NewLine +
               "発走直前の投票だったため、IPAT の発売締切を過ぎて受け付けられなかった可能性があります。";
    }

    /// <summary>
    /// 投票しなかったことを理由文と理由コード付きで一度だけ呼出側へ通知する。
    /// </summary>
    private void NotifyVoteExecutionSkipped(string reason, VoteSkipReason reasonCode)
    {
        // Later stop paths still set their messages but are not reported a second time.
        if (_voteExecutionSkippedNotified)
        {
            return;
        }
        _voteExecutionSkippedNotified = true;
        // The skip is logged before the event is raised, using the same race list as the event.
        LogSkip(reasonCode);
        VoteExecutionSkipped?.Invoke(
            this,
            new VoteExecutionSkippedEventArgs(
                // 上限で買い目が空になった場合も含め、確認対象だったレースを通知する。
                _countdownRaces.Select(r => r.RaceId).Distinct(StringComparer.Ordinal).ToList(),
                reason,
                reasonCode));
    }

    /// <summary>投票を見送った理由を投票ログへ残す。</summary>
    private void LogSkip(VoteSkipReason reason) => VotingLog.Skipped(
        "NormalVote",
        _countdownRaces.Select(r => r.RaceId).Distinct(StringComparer.Ordinal).ToList(),
        Tickets.Select(t => t.TicketType.ToString()).Distinct().ToList(),
        Tickets.Count,
        reason);

    /// <summary>確認画面が閉じられる前の未投票終了を呼出側へ通知する。</summary>
    public void NotifyWindowClosing()
    {
        // A dialog that is already closing has reported its outcome.
        if (_isClosing)
        {
            return;
        }

        // For auto-vote dialogs, closing after the start time is not reported as a user cancel.
        var raceStarted = RaceStartTime != null &&
            VotingDeadlineCalculator.IsAtOrPast(RaceStartTime.Value, _nowProvider());
        // No cancel is reported when a result is already shown or a vote is in progress.
        if (!ShowResult && !IsSubmitting && (IsManualVoting || !raceStarted))
        {
            NotifyVoteExecutionSkipped(
                "ユーザーが確認画面を閉じたため、投票を見送りました。",
                VoteSkipReason.UserCanceled);
        }
        _isClosing = true;
    }

    /// <summary>メンテナンス中は、履歴記録を含む投票系操作を開始せずに中止する。</summary>
    private void AbortForMaintenance()
    {
        // Stops before any balance query or history write; manual dialogs stay open on the result,
        // while auto-vote dialogs close at once.
        Log.Information("メンテナンス中のため投票を中止しました (RaceId={RaceId})", RaceId);
        ResultMessage = "JRA-VAN がメンテナンス中のため投票を中止しました。復旧後に再度お試しください。";
        NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.UnderMaintenance);
        ShowUnknownGuidance = false;
        if (IsManualVoting)
        {
            ShowResult = true;
            return;
        }

        // _isClosing is set before ShowResult so OnShowResultChanged does not start the result
        // auto-close countdown for a dialog that is closing now.
        _isClosing = true;
        ShowResult = true;
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Generates the OK command for the view; Tick calls this method directly when the auto-vote
    /// countdown reaches zero.
    /// </summary>
    [RelayCommand]
    private async Task OkAsync()
    {
        // A second press, or an auto trigger during a manual press, does nothing while a balance
        // check or submission is running.
        if (_isSubmitting || _isCheckingBalance)
        {
            return;
        }
        if (TryDeferForRaceStartChange())
        {
            return;
        }

        // The previous submission status is cleared so the partial-acceptance notice from an
        // earlier attempt is hidden.
        _submissionResultStatus = null;
        OnPropertyChanged(nameof(PartialAcceptanceNoticeText));

        // Limit problems found at construction, or no tickets left after limiting, end here before
        // any external call.
        if (_limitBlock != null || Tickets.Count == 0)
        {
            ResultMessage = _limitBlock?.Reason ??
                            "投票額上限の適用後に投票可能な買い目が残らなかったため、この投票は見送ります。";
            NotifyVoteExecutionSkipped(
                ResultMessage,
                _limitBlock?.ReasonCode ?? VoteSkipReason.LimitShrankToZero);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return;
        }

        // 0. メンテナンス・除外設定の検査。残高照会・履歴記録・送信より前に止める。
        if (_isUnderMaintenance())
        {
            // Maintenance is checked before the exclusion and duplicate checks, so neither runs
            // during maintenance.
            AbortForMaintenance();
            return;
        }
        // Exclusion is checked now rather than at construction, so a race excluded while the
        // dialog was open is still stopped.
        if (_raceExclusionMemory != null && _raceExclusionMemory.IsExcluded(RaceId))
        {
            // 除外されたレースは投票履歴に記録せず見送る。自動投票も止めるため、
            // この経路で中止する。
            _isClosing = true; // 除外による中止 = 見送り (この後の再 OK で投票しないように)
            // _isClosing was set first so a later OK and the result auto-close both stay off.
            Log.Information("除外設定により投票実行直前に中止しました (見送り、RaceId={RaceId})", RaceId);
            ResultMessage = "このレースは除外設定により投票を中止しました。";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.RaceExcluded);
            ShowUnknownGuidance = false;
            // 確認画面を閉じて戻る。
            ShowResult = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
            return;
        }

        // 1. 重複投票の防止。BlockRace は同一レースの試行があれば中止する。
        //    WarnOnDuplicateTicket は提示済みの重複候補から変わっていれば
        //    送信せず警告を更新し、もう一度 OK を押してもらう。
        bool duplicateBlocked;
        try
        {
            // BlockRace asks the store whether any target race already has an attempt; other
            // policies re-scan history against the acknowledged baseline, which may also refresh
            // the warning.
            duplicateBlocked = _duplicateVotePolicy switch
            {
                DuplicateVotePolicy.BlockRace => _races.Any(race => _historyStore.HasVoteAttempt(race.RaceId)),
                _ => !TryConfirmDuplicateTicketsAcknowledged()
            };
        }
        catch (Exception ex)
        {
            // Any failure to read history stops the vote, since duplicates cannot be ruled out.
            VotingLog.WarningWithoutDetails(ex, "投票履歴の読み取りに失敗しました (RaceId={RaceId})", RaceId);
            ResultMessage = "投票履歴が確認できないため今回の投票を中止しました。" +
                            "IPATサイトで購入状況を確認し、IPATページの「履歴を保全して再開」を選ぶと続けられます。";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.HistoryUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return;
        }
        if (duplicateBlocked)
        {
            // A changed duplicate set leaves the dialog open on the refreshed warning with no
            // result and no skip event; an auto-vote dialog stays waiting because
            // _autoExecuteTriggered is already set.
            if (_duplicateVotePolicy == DuplicateVotePolicy.WarnOnDuplicateTicket)
            {
                Log.Information("提示後に重複の内容が変わったため、投票を実行せず警告を更新しました (RaceId={RaceId})", RaceId);
                LogSkip(VoteSkipReason.DuplicateChanged);
                return;
            }
            // Under BlockRace any earlier attempt ends this dialog's vote for good.
            ResultMessage = "このレースには既に投票試行の記録があるため中止しました。" +
                            "本アプリからの再投票はできません。追加購入は IPAT サイトから直接行ってください。";
            NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.AlreadyAttempted);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return;
        }

        // Captured before the await; the race-start close below only runs when the race had not
        // started when the balance check began.
        var balanceCheckStartedBeforeRaceStart = RaceStartTime != null &&
            !VotingDeadlineCalculator.IsAtOrPast(RaceStartTime.Value, _nowProvider());
        // Raising IsSubmitting here blocks OK re-entry and the race-start close while the query is
        // awaited; the finally block lowers it on every path.
        _isCheckingBalance = true;
        OnPropertyChanged(nameof(IsSubmitting));
        bool hasSufficientBalance;
        try
        {
            hasSufficientBalance = await EnsureSufficientBalanceAsync();
        }
        finally
        {
            _isCheckingBalance = false;
            OnPropertyChanged(nameof(IsSubmitting));
        }
        if (!hasSufficientBalance)
        {
            return;
        }
        // The start time, maintenance and race start are checked again because they may have
        // changed during the balance query.
        if (TryDeferForRaceStartChange())
        {
            return;
        }
        if (_isUnderMaintenance())
        {
            AbortForMaintenance();
            return;
        }
        if (balanceCheckStartedBeforeRaceStart && TryCloseAtRaceStart())
        {
            return;
        }

        // Taken before the reservation and submission; BuildResultMessage compares it to the start
        // time.
        var submittedAt = _nowProvider();
        var hasBalanceReservation = false;
        var balanceReservationId = Guid.Empty;
        // The amount reserved equals the full total being submitted; a failed reservation reports
        // the limit amount when one is known.
        if (_votingSettings != null)
        {
            hasBalanceReservation = _votingSettings.TryReservePotentialVote(
                Tickets.Sum(t => t.Amount),
                out balanceReservationId,
                out var limitVoteAmount);
            if (!hasBalanceReservation)
            {
                ResultMessage = limitVoteAmount.HasValue
                    ? $"残高不足のため投票を中止しました。購入限度額 {limitVoteAmount.Value:N0}円 / 投票額 {TotalAmount:N0}円"
                    : "購入限度額を確認できないため、安全のため投票を中止しました。IPATサイトで残高をご確認ください。";
                NotifyVoteExecutionSkipped(
                    ResultMessage,
                    VoteSkipReason.BalanceReservationFailed);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return;
            }
        }
        // Stays false unless a submission happened whose result does not rule out execution; the
        // finally block passes it when the reservation is completed.
        var reservationMayHaveExecuted = false;
        try
        {
            // Set inside the try so the finally block always clears it, including on the early
            // history-failure returns.
            _isSubmitting = true;
            OnPropertyChanged(nameof(IsSubmitting));

            // 2. 送信前に投票履歴へ先行記録する。記録できなければ送信しない。
            IReadOnlyList<string> attemptIds;
            try
            {
                // The attempt is recorded before sending, so a crash during submission still
                // leaves a record; the duplicate policy and acknowledged baseline go with it, and
                // the returned IDs identify the records completed later.
                attemptIds = _historyStore.BeginBatchAttemptSafely(
                    _races.Select(r => r.ToHistoryItem()).ToList(),
                    DateTime.UtcNow,
                    ModelName,
                    _votingSettings?.Limits?.MaxPerDay,
                    blockExistingRace: _duplicateVotePolicy == DuplicateVotePolicy.BlockRace,
                    acknowledgedAttemptIds: _duplicateVotePolicy == DuplicateVotePolicy.WarnOnDuplicateTicket
                        ? _acknowledgedAttemptIds
                        : null,
                    acknowledgedLegacyAttemptCount: _duplicateVotePolicy == DuplicateVotePolicy.WarnOnDuplicateTicket
                        ? _acknowledgedLegacyAttemptCount
                        : 0);
            }
            catch (InvalidOperationException ex)
            {
                VotingLog.WarningWithoutDetails(ex, "投票直前の安全確認で投票を中止しました (RaceId={RaceId})", RaceId);
                ResultMessage = "投票を中止しました。" + ex.Message +
                                " 投票予定を開き直して内容をご確認ください。";
                NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.SafetyCheckFailed);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return;
            }
            catch (Exception ex)
            {
                VotingLog.WarningWithoutDetails(ex, "投票履歴の先行記録に失敗しました (RaceId={RaceId})", RaceId);
                ResultMessage = "投票履歴を記録できないため、安全のため投票を中止しました。" +
                                "ディスクの空き容量・アクセス権を確認してください。" +
                                "履歴の復旧についてはヘルプ「IPATページ」の「履歴を確認できない場合」を参照してください。";
                NotifyVoteExecutionSkipped(ResultMessage, VoteSkipReason.HistoryWriteFailed);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return;
            }

            VoteResult result;
            // Submission and history completion run inside one trace scope keyed by the attempt
            // IDs.
            using (var trace = new IpatOperationTrace(attemptIds))
            {
                // 3. IPAT へ投票を送信する。予期しない例外は投票が成立した可能性を
                //    排除できないため「結果不明」として扱う。
                try
                {
                    // The limited tickets of all races are sent in one call.
                    result = await _votingService.SubmitAsync(Tickets);
                }
                catch (Exception ex)
                {
                    VotingLog.ExecutionExceptionWithoutDetails(
                        ex, attemptIds, "投票実行中に予期しない例外が発生しました (RaceId={RaceId})", RaceId);
                    // An exception does not rule out that IPAT accepted the vote, so it becomes
                    // Unknown and the history records it that way.
                    result = new VoteResult(
                        VoteResultStatus.Unknown,
                        "投票処理中に予期しないエラーが発生しました。投票が成立している可能性があるため、IPATサイトで直接ご確認ください。",
                        exitCode: null);
                }

                _submissionResultStatus = result.Status;
                OnPropertyChanged(nameof(PartialAcceptanceNoticeText));
                // Only results known never to have executed release the reservation as unused.
                reservationMayHaveExecuted = !result.IsNeverExecuted;
                try
                {
                    // Batch votes complete every attempt ID; a single race completes only the
                    // first.
                    if (_isBatch)
                    {
                        _historyStore.CompleteBatchAttempt(attemptIds, result);
                    }
                    else
                    {
                        _historyStore.CompleteAttempt(attemptIds[0], result);
                    }
                }
                catch (Exception ex)
                {
                    VotingLog.WarningWithoutDetails(ex, "投票履歴の確定更新に失敗しました (RaceId={RaceId}, AttemptIds={AttemptIds}, HistoryUpdateSucceeded={HistoryUpdateSucceeded})", RaceId, attemptIds, false);
                    ShowHistoryWarning = true;
                }

                // Raised for every result status once submission has been reached, with the
                // limited race IDs.
                VoteAttemptCompleted?.Invoke(this, new VoteAttemptCompletedEventArgs(_races.Select(r => r.RaceId).ToList(), result));

                ResultMessage = BuildResultMessage(result, submittedAt);
                // The "may already be voted" guidance is shown only for Unknown.
                ShowUnknownGuidance = result.Status == VoteResultStatus.Unknown;
                ShowResult = true;
            }
        }
        finally
        {
            // The reservation is completed on every path after it was taken, including early
            // returns and exceptions.
            if (hasBalanceReservation)
            {
                _votingSettings!.CompletePotentialVoteReservation(
                    balanceReservationId,
                    reservationMayHaveExecuted);
            }
            _isSubmitting = false;
            OnPropertyChanged(nameof(IsSubmitting));
        }
    }

    /// <summary>
    /// Runs on every ShowResult change; when a result appears in an auto-vote dialog that is not
    /// already closing, the 5-second auto-close countdown starts.
    /// </summary>
    partial void OnShowResultChanged(bool value)
    {
        OnPropertyChanged(nameof(PartialAcceptanceNoticeText));
        OnPropertyChanged(nameof(AutoExecuteCountdownText));
        if (value && !_isClosing && !IsManualVoting)
        {
            ResultAutoCloseRemainingSeconds = DefaultResultAutoCloseSeconds;
        }
        OnPropertyChanged(nameof(ResultAutoCloseCountdownText));
    }

    /// <summary>送信時刻が発走時刻のこの時間内だったとき、結果メッセージに締切の注意を添える。</summary>
    public static readonly TimeSpan LateSubmissionHintLeadTime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// NotifyWindowClosing runs first so the cancel is reported and _isClosing is set before the
    /// host closes the window.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        NotifyWindowClosing();

        RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
