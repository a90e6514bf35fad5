/*
 * Sends the startup health events once per process run: startup, then jvlink_env, then
 * hardware_env when a hardware provider is present. ReportAsync checks the license service,
 * disposal, a one-shot flag and the ErrorReportingEnabled setting. It then waits for an access
 * token through the license service's EntitlementChanged event before sending. Dispose cancels a
 * shutdown source that is linked into the wait and every send, so disposal cuts off a pending
 * token wait or send. Every failure or cancellation ends inside ReportAsync, where it is logged or
 * ignored rather than thrown.
 */
using GalreMex.Services.License;

namespace GalreMex.Services.Telemetry;

/// <summary>
/// アプリケーション起動時に 1 回だけ呼び出し、利用者の自動送信設定に基づいて計測ヘルスログを送信する。
/// 送信はすべて best-effort: 一切の例外を握りつぶし、アプリ起動を妨げない。
/// アクセストークンが未取得の起動直後は EntitlementChanged の発火を待つ。
/// 送信順は startup、jvlink_env、hardware_env の順。
/// </summary>
public sealed class StartupTelemetryReporter : IDisposable
{
    private readonly ITelemetryClient _telemetry;
    private readonly ILicenseService? _licenseService;
    private readonly AppSettings _settings;
    private readonly IJvLinkEnvironmentProvider _environment;
    private readonly IHardwareEnvironmentProvider? _hardwareEnvironment;

    // 起動 1 回につき送信を 1 度に限定する
    private int _reported;
    /// <summary>
    /// 0 until Dispose runs, then 1; read with Volatile.Read and set with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    // Dispose で送信の待機を打ち切り、終了を送信の完了待ちで塞がない
    private readonly CancellationTokenSource _shutdownCts = new();

    /// <summary>起動時報告を生成する (DI 用)。</summary>
    public StartupTelemetryReporter(
        ITelemetryClient telemetry,
        ILicenseService? licenseService,
        AppSettings settings,
        IJvLinkEnvironmentProvider environment,
        IHardwareEnvironmentProvider? hardwareEnvironment = null)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _licenseService = licenseService;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _hardwareEnvironment = hardwareEnvironment;
    }

    /// <summary>
    /// 設定値を読み、無効な場合またはアクセストークンが得られない場合はスキップして、
    /// 有効な場合は計測ヘルスログを送信する。best-effort: 例外は全て捕捉・ログに記録し、
    /// 呼び出し側にスローしない。一度呼ばれたら以後は何もしない。
    /// </summary>
    public async Task ReportAsync(CancellationToken ct = default)
    {
        // A null license service returns without touching the one-shot flag.
        if (_licenseService == null || Volatile.Read(ref _disposed) == 1)
        {
            return;
        }

        // 並行呼び出しや再呼び出しで重複送信しないよう、Interlocked.Exchange で先着 1 回に限定する。
        if (Interlocked.Exchange(ref _reported, 1) == 1)
        {
            // The flag is already set even when this run later stops on a disabled setting or a
            // missing token, so a later call never retries.
            return;
        }

        try
        {
            // 終了時に送信待ち (EntitlementChanged 待機・送信) を打ち切る
            using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _shutdownCts.Token);
            // Cancelling either the caller's token or the shutdown source cancels this token.
            CancellationToken token = linkedCts.Token;

            // 待機前に設定を確認する
            if (!IsEnabled)
            {
                Serilog.Log.Information("[Telemetry] 利用環境の自動送信はユーザー設定により無効化されています");
                return;
            }

            // アクセストークンがまだ取得できていない起動直後は購読して待つ
            if (!await WaitForAccessTokenAsync(token).ConfigureAwait(false))
            {
                // False means the wait was cancelled; the method returns quietly instead of
                // throwing.
                return;
            }

            // 最終判定は送信直前 (待機中に設定が無効化された場合も送信しない)
            if (!IsEnabled)
            {
                Serilog.Log.Information("[Telemetry] 送信直前に自動送信が無効化されたため送信しません");
                return;
            }

            // OperationCanceledException from SendAllAsync passes through it and is absorbed by
            // the catch below.
            await SendAllAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 送信キャンセル/終了による打ち切りは正常系
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Telemetry] 起動時の計測送信に失敗しました (best-effort)");
        }
    }

    /// <summary>利用環境の自動送信設定 (ErrorReportingEnabled)。</summary>
    private bool IsEnabled => _settings.Telemetry.ErrorReportingEnabled;

    /// <summary>アクセストークン所持判定 (送信可否ゲート・待機完了条件の共通源)。</summary>
    private bool HasAccessToken => !string.IsNullOrEmpty(_licenseService?.GetAccessToken());

    /// <summary>
    /// 起動直後にアクセストークンが未取得でも、
    /// <see cref="ILicenseService.EntitlementChanged"/> の発火でトークンが得られたら true を返す。
    /// キャンセル時は false を返す。
    /// 判定と購読の間の発火を取りこぼさないよう、購読後に再判定する。
    /// </summary>
    private async Task<bool> WaitForAccessTokenAsync(CancellationToken ct)
    {
        if (_licenseService == null)
        {
            return false;
        }

        // Fast path: a token that is already held skips the event subscription.
        if (HasAccessToken)
        {
            return true;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // license service's event raise or inside the cancellation callback.
        TaskCompletionSource<bool> signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnEntitlementChanged(object? sender, GalreMex.Services.License.Models.EntitlementResponse e)
        {
            // トークンがまだ未取得の発火は無視して、次の発火を待つ。
            if (HasAccessToken)
            {
                signal.TrySetResult(true);
            }
        }

        _licenseService.EntitlementChanged += OnEntitlementChanged;
        try
        {
            if (HasAccessToken)
            {
                return true;
            }

            // キャンセル時は待機を打ち切る
            using CancellationTokenRegistration registration = ct.Register(static s => ((TaskCompletionSource<bool>)s!).TrySetResult(false), signal);
            // Cancellation sets the result to false rather than cancelling the task, so this await
            // never throws on cancellation; whichever of the event or the cancellation comes first
            // wins, because TrySetResult ignores later calls.
            return await signal.Task.ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing in finally removes the handler from the license service on every
            // outcome, including cancellation.
            _licenseService.EntitlementChanged -= OnEntitlementChanged;
        }
    }

    /// <summary>計測ヘルスログ (<c>startup</c>)、JV-Link環境情報 (<c>jvlink_env</c>)、ハードウェア環境情報 (<c>hardware_env</c>) の送信本体。</summary>
    private async Task SendAllAsync(CancellationToken ct)
    {
        // The client reports failure through its bool result; the result is not checked, so a
        // failed startup send does not stop the later events.
        await _telemetry.SendAsync("startup", payload: null, ct).ConfigureAwait(false);

        IReadOnlyDictionary<string, object>? environment = null;
        try
        {
            // JV-Link 環境情報は別イベントとして個別に送信する。
            // 収集が例外を投げても startup は上で送信済み。
            environment = await _environment.GetPayloadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // 送信キャンセルはスキップではなくキャンセルとして伝播する
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Telemetry] JV-Link 環境情報を収集できませんでした");
        }

        // Null means collection threw; the jvlink_env send is skipped, but the hardware step still
        // runs.
        if (environment != null)
        {
            await _telemetry.SendAsync("jvlink_env", environment, ct).ConfigureAwait(false);
        }

        if (_hardwareEnvironment == null)
        {
            return;
        }

        IReadOnlyDictionary<string, object>? hardware = null;
        try
        {
            hardware = await _hardwareEnvironment.GetPayloadAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // 送信キャンセルはスキップではなくキャンセルとして伝播する
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Telemetry] ハードウェア環境情報を収集できませんでした");
        }

        if (hardware != null)
        {
            await _telemetry.SendAsync("hardware_env", hardware, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // 送信待ち (EntitlementChanged 待機・送信) を打ち切る
        try
        {
            _shutdownCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 解放済みなら無視する
        }

        // Disposed right after cancelling; a second Dispose call is stopped by the flag above.
        _shutdownCts.Dispose();
    }
}
