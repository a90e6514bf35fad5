/*
 * Each public entry point checks its own arguments first, then runs the shared Refuse check, then
 * calls RunAsync with a command word ("vote", "stat" or "deposit"), and finally maps the RunResult
 * onto its own result type. RunAsync takes a one-slot semaphore, writes a request file for that
 * run, starts the process with the command and the file path as arguments, and waits under a
 * timeout linked to the caller's token. It deletes the request file afterwards. A process whose
 * end could not be confirmed is kept in _unconfirmedProcess, and later runs refuse to start until
 * it has exited.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace Nordatra.Ipat;

/// <summary>
/// ipatgo.exe を起動して投票・残高照会・入金を行う、<see cref="IIpatVotingService"/> と
/// <see cref="IIpatDepositService"/> の共通実装。
///
/// <para>
/// 実行のたびに、実行ゲート (Pro プラン) → 認証情報 → ipatgo.exe の配置の順に確認し、
/// 不備があればプロセスを起動せずに失敗を返す。ipatgo.exe には作業フォルダの tmp に置いた
/// 一時 JSON (認証情報と投票データ CSV 行・入金額) のパスを渡し、終了コード・診断ログ
/// (tmp/d9m2_log.txt)・ロックファイル (d9m2.lck)・stat.ini から結果を作る。
/// 同時に走る ipatgo.exe は 1 つだけ。
/// </para>
/// </summary>
public sealed class IpatGoVotingService : IIpatVotingService, IIpatDepositService
{
    private const string DiagnosticLogRelativePath = "tmp/d9m2_log.txt";
    private const string LockFileName = "d9m2.lck";
    /// <summary>
    /// Only the last 2000 characters of the diagnostic log are passed on, so a long log produces a
    /// bounded result.
    /// </summary>
    private const int DiagnosticTailLength = 2000;

    private readonly string _executablePath;
    private readonly IIpatCredentialStore _credentialStore;
    private readonly Func<bool> _semiAutoVotingGate;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// A count of 1 lets one RunAsync body run at a time across voting, WIN5, balance and deposit.
    /// _unconfirmedProcess is read and written only while this slot is held.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);

    /// <summary>タイムアウト・キャンセル後に終了を確認できなかった前回のプロセス。</summary>
    private Process? _unconfirmedProcess;

    public IpatGoVotingService(
        string? customPath,
        string configDir,
        IIpatCredentialStore credentialStore,
        Func<bool> semiAutoVotingGate,
        TimeSpan? timeout = null)
    {
        // The path is resolved once here. Refuse re-checks File.Exists on every call, so an
        // executable installed later is picked up without recreating the service.
        _executablePath = IpatGoInstallation.Detect(customPath, configDir).ResolvedExecutablePath;
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _semiAutoVotingGate = semiAutoVotingGate ?? throw new ArgumentNullException(nameof(semiAutoVotingGate));
        // Without a timeout argument, the wait for process exit is cut off after three minutes.
        _timeout = timeout ?? TimeSpan.FromMinutes(3);
    }

    public async Task<VoteResult> SubmitAsync(IReadOnlyList<VoteTicket> tickets, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(tickets);
        if (tickets.Count == 0)
            throw new ArgumentException("買い目が空です。", nameof(tickets));

        // The formatted lines are built up front because the duplicate check below compares these
        // exact strings.
        var lines = tickets.Select(t => t.ToIpatGoDataString()).ToList();
        var refusal = Refuse(VoteResult.NotPermitted, VoteResult.MissingCredentials, VoteResult.NotInstalled, out var credentials);
        if (refusal is not null)
            return refusal;
        // Ordinal comparison means two tickets that format to the same CSV line are refused before
        // any process starts.
        if (lines.Distinct(StringComparer.Ordinal).Count() != lines.Count)
            return VoteResult.DuplicateTickets();
        // The amounts are summed as long, so a long list of int amounts cannot overflow before the
        // comparison with MaxTotalAmount.
        if (tickets.Sum(t => (long)t.Amount) > VoteTicket.MaxTotalAmount)
            return VoteResult.AmountLimitExceeded();

        return await RunVoteAsync(credentials!, lines, ct).ConfigureAwait(false);
    }

    public async Task<VoteResult> SubmitWin5Async(Win5VoteTicket ticket, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        var refusal = Refuse(VoteResult.NotPermitted, VoteResult.MissingCredentials, VoteResult.NotInstalled, out var credentials);
        if (refusal is not null)
            return refusal;
        // A WIN5 vote skips the duplicate and total-amount checks and always sends exactly one
        // data line.
        return await RunVoteAsync(credentials!, new[] { ticket.ToIpatGoDataString() }, ct).ConfigureAwait(false);
    }

    public async Task<IpatBalanceResult> QueryBalanceAsync(CancellationToken ct = default)
    {
        // Refuse takes factories, so each caller builds only the refusal it returns, with its own
        // result type and message.
        var refusal = Refuse(
            () => IpatBalanceResult.Failed(IpatGateMessages.VotingNotPermitted),
            () => IpatBalanceResult.Failed("IPAT認証情報が未設定です。設定画面で登録してください。"),
            () => IpatBalanceResult.Failed(IpatGateMessages.IpatGoNotInstalled),
            out var credentials);
        if (refusal is not null)
            return refusal;

        var workDir = WorkingDirectory;
        // The old stat.ini is removed first so that a file left by an earlier query cannot be read
        // as this query's result. If the file cannot be removed, no process is started.
        if (!IpatStatIni.TryDeleteFile(workDir))
            return IpatBalanceResult.Failed("前回の残高情報 (stat.ini) を削除できません。アクセス権を確認してください。");

        var run = await RunAsync("stat", credentials!, null, null, ct).ConfigureAwait(false);
        // Failures before the process starts reuse the VoteResult messages. An unconfirmed earlier
        // process is checked first, then a failure to prepare the request file; anything else is a
        // start failure.
        if (run.Outcome == RunOutcome.NotStarted)
            return IpatBalanceResult.Failed(
                run.NeverStarted == VoteFailureReason.ProcessUnconfirmed ? VoteResult.ProcessUnconfirmed().Message
                : run.PreparationFailed ? VoteResult.PreparationFailed().Message
                : VoteResult.StartFailed().Message);
        // Timeout, cancellation, a fault and a non-zero exit all become Unknown. The exit code is
        // kept only when the process actually exited.
        if (run.Outcome != RunOutcome.Exited || run.ExitCode != 0)
            return new IpatBalanceResult(VoteResultStatus.Unknown, "残高照会の結果を確認できませんでした。IPATサイトで直接ご確認ください。", null, run.ExitCode);

        // Even after exit code 0, a missing or unreadable stat.ini gives Unknown rather than
        // Success.
        var stat = IpatStatIni.TryReadFile(workDir);
        return stat is null
            ? new IpatBalanceResult(VoteResultStatus.Unknown, "残高情報 (stat.ini) を読み取れませんでした。", null, run.ExitCode)
            : IpatBalanceResult.Succeeded(stat);
    }

    public async Task<DepositResult> DepositAsync(int amount, CancellationToken ct = default)
    {
        // The amount must be a positive multiple of 100: 1000 passes, while 150 and 0 throw before
        // any gate check.
        if (amount < 100 || amount % 100 != 0)
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "入金額は100円単位・100円以上で指定してください。");

        var refusal = Refuse(DepositResult.NotPermitted, DepositResult.MissingCredentials, DepositResult.NotInstalled, out var credentials);
        if (refusal is not null)
            return refusal;

        var run = await RunAsync("deposit", credentials!, null, amount, ct).ConfigureAwait(false);
        // The default arm is reached only for Exited, the one outcome for which RunAsync always
        // sets ExitCode.
        return run.Outcome switch
        {
            RunOutcome.NotStarted => run.NeverStarted switch
            {
                VoteFailureReason.ProcessUnconfirmed => DepositResult.ProcessUnconfirmed(),
                VoteFailureReason.StartFailed when run.PreparationFailed => DepositResult.PreparationFailed(),
                _ => DepositResult.StartFailed(),
            },
            RunOutcome.TimedOut => DepositResult.TimedOut(run.LockFileDetected),
            RunOutcome.Canceled => DepositResult.Canceled(run.LockFileDetected),
            RunOutcome.Faulted => DepositResult.PostStartFailure(run.LockFileDetected),
            _ => DepositResult.FromExitCode(run.ExitCode!.Value, run.DiagnosticLogTail, run.LockFileDetected),
        };
    }

    /// <summary>
    /// The process runs in the folder of its executable, and tmp, the diagnostic log, the lock file
    /// and stat.ini are all resolved against it. When there is no parent directory, "." is used.
    /// </summary>
    private string WorkingDirectory => Path.GetDirectoryName(Path.GetFullPath(_executablePath)) ?? ".";

    /// <summary>
    /// ゲート → 認証情報 → 配置の順に確認し、最初に当たった不備の結果を返す。問題が無ければ null。
    /// </summary>
    private T? Refuse<T>(Func<T> notPermitted, Func<T> missingCredentials, Func<T> notInstalled, out IpatCredentials? credentials)
        where T : class
    {
        // credentials is reset first so it is null on the gate-refusal path. Callers dereference
        // it with ! only when Refuse returned null.
        credentials = null;
        if (!_semiAutoVotingGate())
            return notPermitted();
        // Credentials are loaded only after the gate passes, so a caller without permission never
        // causes a load.
        credentials = _credentialStore.Load();
        if (credentials is null || !credentials.IsComplete)
            return missingCredentials();
        if (!File.Exists(_executablePath))
            return notInstalled();
        return null;
    }

    private async Task<VoteResult> RunVoteAsync(IpatCredentials credentials, IReadOnlyList<string> lines, CancellationToken ct)
    {
        var run = await RunAsync("vote", credentials, lines, null, ct).ConfigureAwait(false);
        return run.Outcome switch
        {
            RunOutcome.NotStarted => run.NeverStarted switch
            {
                VoteFailureReason.ProcessUnconfirmed => VoteResult.ProcessUnconfirmed(),
                VoteFailureReason.StartFailed when run.PreparationFailed => VoteResult.PreparationFailed(),
                _ => VoteResult.StartFailed(),
            },
            RunOutcome.TimedOut => VoteResult.TimedOut(run.LockFileDetected),
            RunOutcome.Canceled => VoteResult.Canceled(run.LockFileDetected),
            RunOutcome.Faulted => VoteResult.PostStartFailure(run.LockFileDetected),
            _ => VoteResult.FromExitCode(run.ExitCode!.Value, run.DiagnosticLogTail, run.LockFileDetected),
        };
    }

    private enum RunOutcome { NotStarted, Exited, TimedOut, Canceled, Faulted }

    /// <summary>
    /// NeverStarted and PreparationFailed are set only with NotStarted, and ExitCode and
    /// DiagnosticLogTail only with Exited. LockFileDetected is sampled after every run that
    /// actually started.
    /// </summary>
    private sealed record RunResult(
        RunOutcome Outcome,
        int? ExitCode = null,
        string? DiagnosticLogTail = null,
        bool LockFileDetected = false,
        VoteFailureReason? NeverStarted = null,
        bool PreparationFailed = false);

    /// <summary>
    /// ipatgo.exe を 1 回実行する。起動前の失敗は <see cref="RunOutcome.NotStarted"/>、
    /// 起動後はタイムアウト・キャンセル・例外をそれぞれ結果不明側の種別で返す。
    /// </summary>
    private async Task<RunResult> RunAsync(
        string command,
        IpatCredentials credentials,
        IReadOnlyList<string>? dataLines,
        int? depositAmount,
        CancellationToken ct)
    {
        // The wait honours ct, so a caller that is already canceled throws
        // OperationCanceledException here without touching any files. The try starts after the
        // wait, so Release runs only for a slot that was actually taken.
        await _runLock.WaitAsync(ct).ConfigureAwait(false);
        string? requestPath = null;
        try
        {
            // A process left running by an earlier timeout or cancellation blocks new runs. Once
            // it has exited, it is disposed and cleared, and this run continues.
            if (_unconfirmedProcess is { } previous)
            {
                if (!HasExited(previous))
                    return new RunResult(RunOutcome.NotStarted, NeverStarted: VoteFailureReason.ProcessUnconfirmed);
                previous.Dispose();
                _unconfirmedProcess = null;
            }

            var workDir = WorkingDirectory;
            try
            {
                var tmpDir = Path.Combine(workDir, "tmp");
                Directory.CreateDirectory(tmpDir);
                // A fresh GUID keeps the request files of successive runs apart. requestPath is
                // assigned before the write, so the finally block deletes even a partly written
                // file.
                requestPath = Path.Combine(tmpDir, $"request-{Guid.NewGuid():N}.json");
                // The request carries the credentials plus either the data lines or the deposit
                // amount. The unused one is serialised as null.
                var request = new
                {
                    inetId = credentials.InetId,
                    kanyushaNumber = credentials.KanyushaNumber,
                    anshoNumber = credentials.AnshoNumber,
                    pArsNumber = credentials.PArsNumber,
                    data = dataLines,
                    amount = depositAmount,
                };
                // The file is written as UTF-8 without a byte order mark.
                File.WriteAllText(requestPath, JsonConvert.SerializeObject(request), new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                IpatLog.WarningWithoutDetails(ex, "ipatgo.exe の実行準備に失敗しました (Command={Command})", command);
                return new RunResult(RunOutcome.NotStarted, NeverStarted: VoteFailureReason.StartFailed, PreparationFailed: true);
            }

            var startInfo = new ProcessStartInfo(_executablePath)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add(command);
            // ArgumentList passes the command word and the request path as separate arguments, so
            // a path that contains spaces stays one argument.
            startInfo.ArgumentList.Add(requestPath);

            Process process;
            try
            {
                // A null return from Process.Start is turned into an exception so that it takes
                // the same start-failure path.
                process = Process.Start(startInfo) ?? throw new InvalidOperationException("ipatgo.exe を起動できませんでした。");
            }
            catch (Exception ex)
            {
                IpatLog.WarningWithoutDetails(ex, "ipatgo.exe の起動に失敗しました (Command={Command})", command);
                return new RunResult(RunOutcome.NotStarted, NeverStarted: VoteFailureReason.StartFailed);
            }

            Log.Information("ipatgo.exe を起動しました (Command={Command})", command);
            // The linked source fires on either caller cancellation or the timeout. The catch
            // below tells the two apart by checking ct itself.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(_timeout);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
                // ExitCode is read before Dispose because it is no longer available after the
                // process is disposed.
                var exitCode = process.ExitCode;
                process.Dispose();
                // The log tail and the lock file are read after exit, so they reflect the run that
                // just finished.
                return new RunResult(RunOutcome.Exited, exitCode, ReadDiagnosticTail(workDir), LockFileExists(workDir));
            }
            catch (OperationCanceledException)
            {
                StopProcess(process);
                // If the caller canceled and the timeout also elapsed, Canceled wins because ct is
                // checked first.
                return new RunResult(ct.IsCancellationRequested ? RunOutcome.Canceled : RunOutcome.TimedOut,
                    LockFileDetected: LockFileExists(workDir));
            }
            catch (Exception ex)
            {
                IpatLog.ErrorWithoutDetails(ex, "ipatgo.exe の実行中に予期しないエラーが発生しました (Command={Command})", command);
                StopProcess(process);
                return new RunResult(RunOutcome.Faulted, LockFileDetected: LockFileExists(workDir));
            }
        }
        finally
        {
            // This runs on every path once the slot is held, including the early returns. A failed
            // delete is logged but does not change the result.
            if (requestPath is not null)
            {
                try { File.Delete(requestPath); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    IpatLog.WarningWithoutDetails(ex, "ipatgo.exe の一時ファイルを削除できませんでした");
                }
            }
            _runLock.Release();
        }
    }

    /// <summary>
    /// 打ち切ったプロセスを止める。終了を確認できなければ次回の起動を止めるために保持する。
    /// </summary>
    private void StopProcess(Process process)
    {
        try
        {
            // Kill also ends child processes. The 5-second wait decides whether the end counts as
            // confirmed.
            process.Kill(entireProcessTree: true);
            if (process.WaitForExit(5000))
            {
                process.Dispose();
                return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
        {
            // When Kill throws, the process still counts as stopped if HasExited reports so.
            if (HasExited(process))
            {
                process.Dispose();
                return;
            }
        }
        // This is reached when the wait ran out or Kill failed on a live process. The Process is
        // kept undisposed so that the next RunAsync can poll HasExited on it.
        _unconfirmedProcess = process;
    }

    private static bool HasExited(Process process)
    {
        // When no process is associated, HasExited throws InvalidOperationException. That case is
        // treated as exited, so it cannot block runs forever.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private static bool LockFileExists(string workDir) => File.Exists(Path.Combine(workDir, LockFileName));

    private static string? ReadDiagnosticTail(string workDir)
    {
        try
        {
            var path = Path.Combine(workDir, DiagnosticLogRelativePath);
            if (!File.Exists(path))
                return null;
            var text = File.ReadAllText(path);
            // A log of 5000 characters yields its last 2000 (characters 3000–4999). A shorter log
            // is returned whole.
            return text.Length <= DiagnosticTailLength ? text : text[^DiagnosticTailLength..];
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A missing or unreadable log gives null, and the result is then built without a tail.
            return null;
        }
    }
}
