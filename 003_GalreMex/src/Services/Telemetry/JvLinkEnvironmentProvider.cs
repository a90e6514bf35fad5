/*
 * Builds the jvlink_env payload from three injected sources: an installation probe, a reader of
 * the already chosen ComBridge route, and an asynchronous version reader. The public constructor
 * connects these to JvLinkInstallationDetector.Detect and to the core client, and wraps the
 * client's version read in ReadVersionWithDeadlineAsync so a hung read costs at most the
 * three-second limit. The internal constructor takes the delegates directly. GetPayloadAsync
 * probes installation first and returns early when availability reports false; otherwise it reads
 * the version before resolving the route, so a missing route throws only after the version read
 * has finished or timed out.
 */
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.ComBridge;
using JvLinkWrapper.Core.Diagnostics;

namespace GalreMex.Services.Telemetry;

/// <summary>
/// JV-Link の導入状況・版・使用中の ComBridge ルートを集約し、
/// 運用計測ログ jvlink_env のペイロードを組み立てる。
/// JV-Link が利用不可の環境では版を null、used_route を "none" として返す。
/// 版取得は応答しない場合があるため 3 秒で打ち切り、打ち切った場合や
/// 取得に失敗した場合は null (値なし) を送信する。
/// </summary>
public sealed class JvLinkEnvironmentProvider : IJvLinkEnvironmentProvider
{
    /// <summary>JV-Link の版取得を打ち切る上限。</summary>
    internal static readonly TimeSpan VersionReadTimeout = TimeSpan.FromSeconds(3);

    private readonly Func<JvLinkInstallationStatus> _detectInstallation;
    private readonly Func<ComBridgeRouteInfo?> _selectedRoute;
    private readonly Func<CancellationToken, Task<string>> _readJvLinkVersion;
    /// <summary>
    /// Optional; when null the provider acts as if JV-Link were available and always attempts the
    /// version read.
    /// </summary>
    private readonly IJvLinkAvailability? _jvLinkAvailability;

    /// <summary>DI 用: JV-Link クライアントの選択済みルートと版取得を使う。</summary>
    public JvLinkEnvironmentProvider(JvLinkCoreClient coreClient, IJvLinkAvailability? jvLinkAvailability = null)
        : this(JvLinkInstallationDetector.Detect, RequireSelectedRoute(coreClient), CreateVersionReader(coreClient), jvLinkAvailability)
    {
    }

    /// <summary>
    /// Takes the three sources as delegates so each can be replaced; all three are required, while
    /// availability may stay null.
    /// </summary>
    internal JvLinkEnvironmentProvider(
        Func<JvLinkInstallationStatus> detectInstallation,
        Func<ComBridgeRouteInfo?> selectedRoute,
        Func<CancellationToken, Task<string>> readJvLinkVersion,
        IJvLinkAvailability? jvLinkAvailability = null)
    {
        _detectInstallation = detectInstallation ?? throw new ArgumentNullException(nameof(detectInstallation));
        _selectedRoute = selectedRoute ?? throw new ArgumentNullException(nameof(selectedRoute));
        _readJvLinkVersion = readJvLinkVersion ?? throw new ArgumentNullException(nameof(readJvLinkVersion));
        _jvLinkAvailability = jvLinkAvailability;
    }

    /// <summary>
    /// 選択済みの ComBridge ルートを読むデリゲートを返す。
    /// 解決済みの route を読むだけで外部 I/O を伴わない。
    /// </summary>
    private static Func<ComBridgeRouteInfo?> RequireSelectedRoute(JvLinkCoreClient coreClient)
    {
        if (coreClient == null)
        {
            throw new ArgumentNullException(nameof(coreClient));
        }

        // The property is read each time the delegate runs, not at construction, so a route chosen
        // after this provider is created is still seen.
        return () => coreClient.SelectedComBridgeRoute;
    }

    private static Func<CancellationToken, Task<string>> CreateVersionReader(JvLinkCoreClient coreClient)
    {
        if (coreClient == null)
        {
            throw new ArgumentNullException(nameof(coreClient));
        }

        // 版取得は応答しない場合があるため、3 秒で打ち切って読む。
        // 呼び出し元のキャンセルは OperationCanceledException として伝播し、
        // 打ち切りや取得失敗は null (値なし) になる。
        return ct => ReadVersionWithDeadlineAsync(coreClient.GetJvLinkVersionAsync, VersionReadTimeout, ct);
    }

    public async Task<IReadOnlyDictionary<string, object>> GetPayloadAsync(CancellationToken ct = default)
    {
        // Installation flags are probed on every call, including the unavailable branch, so both
        // payload shapes carry HasX86 and HasX64.
        var status = _detectInstallation();

        // JV-Link が利用できない環境では版を取得せず、jvlink_version は null、used_route は "none" で送信する。
        if (_jvLinkAvailability is { IsAvailable: false })
        {
            return JvLinkEnvironmentPayload.Build(status.HasX86, status.HasX64, "none", version: null);
        }

        // The version is read before the route is resolved; the reader yields null on timeout or
        // failure, but caller cancellation propagates as OperationCanceledException.
        string? version = await _readJvLinkVersion(ct).ConfigureAwait(false);

        // ルート未解決は used_route を推定せず fail-fast エラーにする。
        string usedRoute = ResolveUsedRoute(_selectedRoute());

        return JvLinkEnvironmentPayload.Build(status.HasX86, status.HasX64, usedRoute, version);
    }

    /// <summary>
    /// ルートのビットネス (x64 / x86) から used_route を導く。それ以外は例外とする。
    /// </summary>
    private static string ResolveUsedRoute(ComBridgeRouteInfo? route)
    {
        if (route == null)
        {
            throw new InvalidOperationException(
                "ComBridge route has not been resolved yet (SelectedComBridgeRoute is null); jvlink_env cannot report used_route safely (#1936).");
        }

        // Only the exact strings x86 and x64 map through; any other bitness, including a different
        // letter case, throws instead of being guessed.
        return route.Bitness switch
        {
            "x86" => "x86",
            "x64" => "x64",
            _ => throw new InvalidOperationException(
                $"Unknown ComBridge route bitness '{route.Bitness}'; cannot map to used_route (#1936)."),
        };
    }

    /// <summary>
    /// <paramref name="read"/> を <paramref name="deadline"/> で打ち切る。読み取りが
    /// キャンセルトークンを観測しない場合に備え、期限を過ぎたら結果を待たずに戻る
    /// (打ち切った場合も読み取りタスクの例外は観測する)。
    /// <list type="bullet">
    /// <item><description>打ち切り/読み取りタスク失敗: null (値なし) を返す。</description></item>
    /// <item><description><paramref name="ct"/> のキャンセルは
    /// <see cref="OperationCanceledException"/> として伝播する。</description></item>
    /// </list>
    /// </summary>
    internal static async Task<string?> ReadVersionWithDeadlineAsync(
        Func<CancellationToken, Task<string>> read,
        TimeSpan deadline,
        CancellationToken ct)
    {
        // An already-cancelled caller token throws here before read is invoked, so no read starts.
        ct.ThrowIfCancellationRequested();

        // read の開始時に同期的に投げられた例外もここで受け止める。
        using CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<string> readTask;
        try
        {
            // The read gets its own linked token so it can be cancelled on timeout without
            // cancelling the caller's token.
            readTask = read(readCts.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[Telemetry] JV-Link の版取得を開始できませんでした");
            return null;
        }

        using CancellationTokenSource delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The delay uses a separate linked source so it can be stopped once the read wins; if the
        // caller cancels during the wait, the delay completes first and the branch below rethrows.
        // Example: with a three-second deadline and a read that never completes, the delay wins
        // after three seconds and null is returned.
        if (!ReferenceEquals(await Task.WhenAny(readTask, Task.Delay(deadline, delayCts.Token)).ConfigureAwait(false), readTask))
        {
            // 進行中の読み取りにキャンセルを通知し、後から届く失敗は観測済みにする。
            try
            {
                readCts.Cancel();
            }
            catch
            {
                // キャンセル通知の失敗は無視する
            }

            // Runs only when the abandoned read faults; reading t.Exception marks the exception
            // observed so it is not raised later as an unobserved task exception.
            _ = readTask.ContinueWith(
                static t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Separates a caller cancellation, which propagates, from a plain timeout, which
            // yields null.
            ct.ThrowIfCancellationRequested();
            Serilog.Log.Debug("[Telemetry] JV-Link の版取得を {Seconds} 秒で打ち切りました (COM ワーカーが使用中)", deadline.TotalSeconds);
            return null;
        }

        // 読み取りが先に終わったので監視 delay を止める
        delayCts.Cancel();
        try
        {
            // A read that ends cancelled while the caller's token is not cancelled falls to the
            // general catch below and yields null.
            return await readTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[Telemetry] JV-Link の版を取得できませんでした");
            return null;
        }
    }
}
