/*
 * Runs one WIN5 ticket submission per event date through a chain of guards and reports the outcome
 * to a confirmation dialog. OkAsync checks the vote history, maintenance and the balance (via
 * EnsureSufficientBalanceAsync), checks maintenance again, and reserves the amount in the voting
 * settings. It then records the attempt before sending, submits, and completes the attempt record.
 * Each failed guard sets ResultMessage, logs a skip reason through LogSkip and shows the result.
 * The _isSubmitting flag blocks re-entry and keeps NotifyWindowClosing from logging a cancel. A
 * reservation, once taken, is settled in the finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using GalreMex.Infrastructure;
using GalreMex.Services.Voting;
using Serilog;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5 投票の確認ダイアログ ViewModel。
///
/// <para>
/// <see cref="ViewModels.Central.CentralVoteConfirmationViewModel"/> と同じ信頼境界を
/// 守る。投票履歴の記録に失敗した場合は実行せず、残高照会不能時も安全側へ倒して中止し、
/// 実行不明時は確実に投票されたと誤表示せずガイダンスを出す。WPF 非依存
/// (<see cref="RequestClose"/> のみ View 層が購読)。
/// </para>
/// </summary>
public sealed partial class Win5VoteConfirmationViewModel : ObservableObject
{
    private readonly IIpatVotingService _votingService;
    private readonly VoteHistoryStore _historyStore;
    private readonly VotingSettings? _votingSettings;
    /// <summary>
    /// Evaluated twice per OkAsync call: once before submission starts, and again after the awaited
    /// balance query, since maintenance may begin while that query runs.
    /// </summary>
    private readonly Func<bool> _isUnderMaintenance;
    /// <summary>
    /// A plain field rather than an observable property, so OkAsync raises the IsSubmitting change
    /// notification by hand each time it sets or clears the flag.
    /// </summary>
    private bool _isSubmitting;

    /// <summary>
    /// 実行ボタンなしで閉じた（中止相当の）場合にスキップ理由「UserCanceled」を選択ログへ
    /// 記録するためのフラグ。<see cref="RequestClose"/> はダイアログの IsOpen 切り替えにより
    /// 実行中／実行後を含む任意のタイミングで発火するため、<see cref="NotifyWindowClosing"/> 側で
    /// 「実行済み・実行中」のケースを除外するのと併せ、このフラグで二重記録を避ける。
    /// </summary>
    private bool _windowClosingNotified;

    public Win5VoteTicket Ticket { get; }
    public string HistoryKey { get; }
    public string KaisaiDateDisplay { get; }
    public IReadOnlyList<string> LegDisplayLines { get; }

    /// <summary>
    /// These amounts are read from the ticket on every access rather than copied, so the checks and
    /// messages always use the ticket's current totals.
    /// </summary>
    public int CombinationCount => Ticket.CombinationCount;
    public int AmountPerCombination => Ticket.AmountPerCombination;
    public int TotalAmount => Ticket.TotalAmount;

    public bool IsSubmitting => _isSubmitting;

    /// <summary>
    /// 投票履歴(中止フラグ)の記録に失敗したときの警告文。
    /// 送信済みだが失敗で中止したケースでは OK 後に自動でページへ戻らないため、
    /// ユーザーがその事実を見逃さないよう画面内のダイアログ内容で明示する。
    /// 文言は Win5View の専用ダイアログにハードコードされていたものを集約した。
    /// <see cref="CentralVoteConfirmationViewModel.HistoryWarningText"/> と同じ扱い。
    /// </summary>
    public string HistoryWarningText =>
        "投票履歴の記録に失敗したため、二重投票防止が正しく働かない可能性があります。" +
        "再投票の前に IPATサイトで投票状況をご確認ください。";

    /// <summary>
    /// Raised only by Cancel; showing a result after OK does not close the dialog by itself.
    /// </summary>
    public event EventHandler? RequestClose;

    [ObservableProperty]
    private bool _showResult;

    [ObservableProperty]
    private string _resultMessage = string.Empty;

    [ObservableProperty]
    private bool _showUnknownGuidance;

    /// <summary>
    /// 投票履歴(中止フラグ)の記録に失敗したことを示す警告の表示フラグ。
    /// 送信済みだが失敗で中止したケースでは OK 後に自動でページへ戻らないため、
    /// ユーザーがその事実を見逃して再投票してしまう事故を防ぐため明示する。
    /// </summary>
    [ObservableProperty]
    private bool _showHistoryWarning;

    /// <param name="votingSettings">
    /// 投票送信直前の予算予約に使う設定。<c>null</c> はテスト用の隔離モードで、
    /// 本番デスクトップ経路では必ず渡す。
    /// </param>
    /// <param name="isUnderMaintenance">
    /// JRA-VAN のメンテナンス中かを返す述語。
    /// メンテナンス中で投票処理が不安定な時間帯に WIN5 を誤って起動しないための安全網。メンテナンス判定を
    /// 挟めないテスト用に、既定値は false（= メンテナンス中ではない）とする。
    /// </param>
    public Win5VoteConfirmationViewModel(
        Win5VoteTicket ticket,
        IReadOnlyList<string> legDisplayLines,
        IIpatVotingService votingService,
        VoteHistoryStore historyStore,
        VotingSettings? votingSettings = null,
        Func<bool>? isUnderMaintenance = null)
    {
        // Ticket, display lines, voting service and history store are required; the settings and
        // the maintenance predicate may be omitted.
        Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        LegDisplayLines = legDisplayLines ?? throw new ArgumentNullException(nameof(legDisplayLines));
        _votingService = votingService ?? throw new ArgumentNullException(nameof(votingService));
        _historyStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
        _votingSettings = votingSettings;
        // Without a predicate, maintenance is never reported and both maintenance checks in
        // OkAsync pass.
        _isUnderMaintenance = isUnderMaintenance ?? (() => false);
        // The key depends only on the event date, so every dialog opened for the same date shares
        // one history entry, which is what lets HasVoteAttempt detect a second vote.
        HistoryKey = BuildHistoryKey(Ticket.KaisaiDate);
        KaisaiDateDisplay = JapaneseDateFormatter.FormatYyyyMMdd(Ticket.KaisaiDate);
    }

    /// <summary>
    /// 開催日から投票履歴キーを組み立てる。
    /// <see cref="CentralVoteConfirmationViewModel"/> のように 1 票に個別の識別子を振らず、
    /// WIN5 は開催回次あたり 1 回きりの投票（1 開催日につき 1 シート）なので
    /// <c>WIN5-{開催日}</c> の形で固定キーを作る。
    /// </summary>
    public static string BuildHistoryKey(string kaisaiDate) => $"WIN5-{kaisaiDate}";

    [RelayCommand]
    private async Task OkAsync()
    {
        // View 側の IsEnabled 切り替えとのレース対策で二重の防御を置く。
        if (_isSubmitting)
        {
            return;
        }

        bool alreadyVoted;
        try
        {
            // This is only a read; the attempt itself is written later by BeginAttemptWin5, after
            // the balance and reservation guards have passed.
            alreadyVoted = _historyStore.HasVoteAttempt(HistoryKey);
        }
        catch (Exception historyEx)
        {
            // 履歴が確認できないまま投票するのは二重投票の防止を守れないので中止する
            // (CentralVoteConfirmationViewModel と同じく安全側へ倒す)。
            VotingLog.WarningWithoutDetails(historyEx, "WIN5投票履歴の読み取りに失敗しました (HistoryKey={HistoryKey})", HistoryKey);
            ResultMessage = "投票履歴が確認できないため今回の投票を中止しました。IPATサイトで購入状況を確認し、IPATページの「履歴を保全して再開」を選ぶと続けられます。";
            LogSkip(VoteSkipReason.HistoryUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return;
        }

        // 留意事項 3 点目: 各開催日につき投票試行が 1 回きり (IPAT への送信が 1 回でも
        // 走った試行がある開催日はすでに消化済み)。
        if (alreadyVoted)
        {
            ResultMessage = "この開催日のWIN5には既に投票試行の記録があるため中止しました。本アプリからの再投票はできません。追加購入は IPAT サイトから直接行ってください。";
            LogSkip(VoteSkipReason.AlreadyAttempted);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return;
        }

        // This first check runs before _isSubmitting is set and before any reservation exists, so
        // returning here needs no cleanup.
        if (_isUnderMaintenance())
        {
            AbortForMaintenance();
            return;
        }

        // From here on, every return passes through the finally block, which clears the flag and
        // settles any reservation.
        _isSubmitting = true;
        OnPropertyChanged(nameof(IsSubmitting));
        // The finally block reads these three locals. The reservation id is meaningful only when
        // hasBalanceReservation is true. reservationMayHaveExecuted stays false on every early
        // return, so an unsent vote settles its reservation as not executed.
        var hasBalanceReservation = false;
        var balanceReservationId = Guid.Empty;
        var reservationMayHaveExecuted = false;
        try
        {
            if (!await EnsureSufficientBalanceAsync())
            {
                return;
            }

            // Checked again because the awaited balance query can take long enough for maintenance
            // to begin.
            if (_isUnderMaintenance())
            {
                AbortForMaintenance();
                return;
            }

            // With no settings, no reservation is taken, and EnsureSufficientBalanceAsync has
            // already returned true without checking anything.
            if (_votingSettings is not null)
            {
                hasBalanceReservation = _votingSettings.TryReservePotentialVote(
                    Ticket.TotalAmount,
                    out balanceReservationId,
                    out var reservedLimitAmount);
                if (!hasBalanceReservation)
                {
                    // A non-null limit means the reservation was refused because the amount
                    // exceeds it; a null limit means no limit was known at all, so a different
                    // message is shown.
                    ResultMessage = reservedLimitAmount is { } limit
                        ? $"残高不足のため投票を中止しました。購入限度額 {limit:N0}円 / 投票額 {TotalAmount:N0}円"
                        : "購入限度額を確認できないため、安全のため投票を中止しました。IPATサイトで残高をご確認ください。";
                    LogSkip(VoteSkipReason.BalanceReservationFailed);
                    ShowUnknownGuidance = false;
                    ShowResult = true;
                    return;
                }
            }

            // 投票試行の記録: IPAT への送信前に先行記録する
            // (CentralVoteConfirmationViewModel と同じ設計、詳細は VoteHistoryStore 参照)。
            // この記録に失敗したときは投票を実行しない安全側へ倒して中止する
            // (記録できない = 同じ開催日へ新しい投票を重ねればすでに記録された
            // 投票試行を上書きしてしまう可能性があるため送信しない)。
            string attemptId;
            try
            {
                // Writing the attempt before sending means that even if the submission never
                // returns, HasVoteAttempt will report this date as used. The returned id ties
                // together the trace, the logs and CompleteAttempt.
                attemptId = _historyStore.BeginAttemptWin5(HistoryKey, Ticket, DateTime.UtcNow);
            }
            catch (Exception recordEx)
            {
                VotingLog.WarningWithoutDetails(recordEx, "WIN5投票履歴の先行記録に失敗しました (HistoryKey={HistoryKey})", HistoryKey);
                ResultMessage = "投票履歴を記録できないため、安全のため投票を中止しました。ディスクの空き容量・アクセス権を確認してください。履歴の復旧についてはヘルプ「IPATページ」の「履歴を確認できない場合」を参照してください。";
                LogSkip(VoteSkipReason.HistoryWriteFailed);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return;
            }

            // 送信中の例外はここで捕捉して記録し、成否不明の結果として扱う。
            using var attemptTrace = new IpatOperationTrace(new[] { attemptId });
            VoteResult result;
            try
            {
                result = await _votingService.SubmitWin5Async(Ticket);
            }
            catch (Exception ex)
            {
                VotingLog.ExecutionExceptionWithoutDetails(ex, new[] { attemptId }, "WIN5投票実行中に予期しない例外が発生しました (HistoryKey={HistoryKey})", HistoryKey);
                // An exception is turned into an Unknown result, so it takes the same completion,
                // message and guidance path as a result that could not be determined.
                result = new VoteResult(
                    VoteResultStatus.Unknown,
                    "投票処理中に予期しないエラーが発生しました。投票が成立している可能性があるため、IPATサイトで直接ご確認ください。",
                    exitCode: null);
            }

            // Only a definite IsNeverExecuted of false marks the reservation as possibly executed;
            // any other value settles it as not executed.
            reservationMayHaveExecuted = result.IsNeverExecuted == false;
            try
            {
                // Runs even for failed or Unknown results, so the attempt record always reflects
                // the outcome the dialog shows.
                _historyStore.CompleteAttempt(attemptId, result);
            }
            catch (Exception recordEx)
            {
                // 投票自体は上で確定しているので、ここで例外を投げ直して VoteResult を
                // 失うより、履歴更新の失敗だけをログに残して続行する。
                VotingLog.WarningWithoutDetails(
                    recordEx,
                    "WIN5投票履歴の確定更新に失敗しました (HistoryKey={HistoryKey}, AttemptIds={AttemptIds}, HistoryUpdateSucceeded={HistoryUpdateSucceeded})",
                    HistoryKey, new[] { attemptId }, false);
                // 画面にも明示する。送信済みだが履歴記録に失敗して
                // 中止したケースでは OK 後に自動でページへ戻らないため、ユーザーが見逃すと
                // 再投票してしまう事故になる。
                ShowHistoryWarning = true;
            }

            ResultMessage = result.Message;
            // 投票が実行された可能性があるが成否判定できなかったとき(VoteResultStatus.Unknown)は、
            // ユーザーが誤って再投票しないよう IPAT サイトでの確認ガイダンスを表示する。
            ShowUnknownGuidance = result.Status == VoteResultStatus.Unknown;
            ShowResult = true;
        }
        finally
        {
            // hasBalanceReservation is set only inside the non-null settings branch, which is what
            // the null-forgiving access below relies on.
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
    /// 投票実行の直前にメンテナンス中を検出した場合の中止処理。
    /// 残高不足時の中止(選択ログ)と同じ経路で記録し、ユーザーには日本語で明示する。
    /// </summary>
    private void AbortForMaintenance()
    {
        Log.Information("メンテナンス中のため WIN5 投票を中止しました (HistoryKey={HistoryKey})", HistoryKey);
        ResultMessage = "JRA-VAN がメンテナンス中のため投票を中止しました。復旧後に再度お試しください。";
        LogSkip(VoteSkipReason.UnderMaintenance);
        ShowUnknownGuidance = false;
        ShowResult = true;
    }

    /// <summary>
    /// 投票送信の直前に残高照会し、残高不足時は投票へ進めないようにする
    /// (<c>CentralVoteConfirmationViewModel</c> と同じ扱い)。
    /// <c>false</c> を返したときは結果メッセージを表示済みで、投票電文は送信しない。
    /// </summary>
    private async Task<bool> EnsureSufficientBalanceAsync()
    {
        // Null settings disable the balance guard entirely, matching the missing reservation step
        // in OkAsync.
        if (_votingSettings is null)
        {
            return true;
        }

        // A cached balance is used when available; the service is queried only when the cache is
        // empty.
        if (!_votingSettings.TryGetCachedBalance(out var balanceStatus, out var limitAmount, out var balanceMessage))
        {
            // The generation is captured before the await so that TryCacheBalance can refuse to
            // store a result if the cache changed while the query ran.
            var cacheGeneration = _votingSettings.CaptureBalanceCacheGeneration();
            IpatBalanceResult balance;
            try
            {
                balance = await _votingService.QueryBalanceAsync();
            }
            catch (Exception ex)
            {
                // 残高が分からないまま投票を進めるのは安全側へ倒して止める。
                // 例外 message は機微値を含みうるため詳細は残さない。
                VotingLog.BalanceQueryExceptionWithoutDetails(ex, "Win5VoteBalanceQuery");
                ResultMessage = "残高照会に失敗したため、安全のため投票を中止しました。";
                LogSkip(VoteSkipReason.BalanceUnavailable);
                ShowUnknownGuidance = false;
                ShowResult = true;
                return false;
            }

            // If the fresh result was stored, it is used. Otherwise the code falls back to
            // whatever the cache now holds. If the cache is empty, the status is forced to
            // Unknown, which fails the Success check below.
            if (_votingSettings.TryCacheBalance(balance, cacheGeneration))
            {
                balanceStatus = balance.Status;
                limitAmount = balance.LimitVoteAmount;
                balanceMessage = balance.Message;
            }
            else if (!_votingSettings.TryGetCachedBalance(
                         out balanceStatus,
                         out limitAmount,
                         out balanceMessage))
            {
                // 取得直後に別処理が投票状態を確定した場合は、古い照会結果で継続しない。
                balanceStatus = VoteResultStatus.Unknown;
                limitAmount = null;
                balanceMessage = "残高照会中に投票状態が変わりました。";
            }
        }

        // Each failing branch clears the cache, so the next OK press queries the balance again
        // instead of reusing a rejected value.
        if (balanceStatus != VoteResultStatus.Success)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage = $"残高照会に失敗したため、安全のため投票を中止しました。{balanceMessage}";
            LogSkip(VoteSkipReason.BalanceUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }

        if (limitAmount is null)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage = "購入限度額を確認できないため、安全のため投票を中止しました。IPATサイトで残高をご確認ください。";
            LogSkip(VoteSkipReason.BalanceUnavailable);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }

        // For example, a limit of 1,000 with a total of 1,200 aborts here, while a limit exactly
        // equal to the total passes.
        if (limitAmount.Value < TotalAmount)
        {
            _votingSettings.ClearCachedBalance();
            ResultMessage = $"残高不足のため投票を中止しました。購入限度額 {limitAmount.Value:N0}円 / 投票額 {TotalAmount:N0}円";
            LogSkip(VoteSkipReason.InsufficientBalance);
            ShowUnknownGuidance = false;
            ShowResult = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every skip is logged under the single history key and WIN5 label, together with the ticket's
    /// combination count.
    /// </summary>
    private void LogSkip(VoteSkipReason reason)
    {
        // 組番はログに平文を残さず HistoryKey を識別子とする(「WIN5」は券種ラベル)。
        VotingLog.Skipped(
            "Win5Vote",
            new[] { HistoryKey },
            new[] { "WIN5" },
            Ticket.CombinationCount,
            reason);
    }

    /// <summary>
    /// ダイアログ自身のウィンドウが OS の閉じるボタン等で閉じたとき、投票自体の中止と
    /// この投票確認ダイアログを閉じる操作とを区別して記録する
    /// (<see cref="VoteSkipReason.UserCanceled"/> の定義コメント参照)。
    /// <c>RequestClose</c> はダイアログの IsOpen 切り替えにより実行中／実行後を含む任意の
    /// タイミングで発火するため、実行済み・実行中のケースを除外するのと併せ一度きり記録する。
    /// </summary>
    public void NotifyWindowClosing()
    {
        // Returns early while a submission is running, so closing mid-submission never records a
        // cancel. The flag makes every call after the first a no-op.
        if (_windowClosingNotified || IsSubmitting)
        {
            return;
        }

        _windowClosingNotified = true;
        // Once a result is shown, the outcome has already been logged as a skip or a submission,
        // so only a close before any result counts as a user cancel.
        if (!ShowResult)
        {
            LogSkip(VoteSkipReason.UserCanceled);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Logging happens before the close is requested, and a later NotifyWindowClosing call from
        // the closing window does nothing because the flag is already set.
        NotifyWindowClosing();

        RequestClose?.Invoke(this, EventArgs.Empty);
    }
}
