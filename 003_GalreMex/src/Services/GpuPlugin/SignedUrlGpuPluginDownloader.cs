/*
 * Downloads a GPU runtime zip to a local path, checks it against a SHA-256 value fetched first,
 * and resumes broken transfers. DownloadAsync gets the URLs and the expected hash, then returns
 * early if the final zip already matches. Otherwise PrepareResume picks a start offset from the
 * .part file and its .part.sha256 sidecar, and OpenContentStreamAsync gets fresh URLs, sends a
 * ranged GET if needed and turns the reply into a plan: from the start, resumed, or already
 * complete. ReceiveToPartFileAsync writes the body, and the caller hashes the .part, moves it over
 * the destination and returns the computed and expected hashes together.
 */
using Microsoft.Extensions.Options;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;
using Serilog;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// Supabase 署名 URL 経由で zip をダウンロードし SHA256 検証する実装。
/// <para>
/// ■ 再開可能ダウンロード
/// 受信中のバイトは <c>&lt;dest&gt;.part</c> に保存し、
/// 中断で失われなかったバイトの続きから受け取る (HTTP Range / 206)。
/// 強制終了を跨いでも <c>.part</c> が残っていれば次回はそこから再開できる。
/// </para>
/// <para>
/// 本体は数十 MB〜GB 級のため、先に SHA256 sidecar を取得し、再開のたびに新しい署名 URL を取り直す。
/// サーバーが Range 要求を拒否 (416) し、<c>.part</c> も期待値と一致しない場合は
/// <c>.part</c> を捨てて先頭から取り直す。
/// </para>
/// </summary>
public sealed class SignedUrlGpuPluginDownloader : IGpuPluginDownloader
{
    /// <summary>
    /// 80 KiB, used as the buffer size of both file streams and as the minimum size of the pooled
    /// receive buffer.
    /// </summary>
    private const int BufferSize = 81920;
    /// <summary>
    /// With destination "plugin.zip" the bytes go to "plugin.zip.part" and the sidecar to
    /// "plugin.zip.part.sha256", because the sidecar suffix is added to the part path.
    /// </summary>
    private const string PartSuffix = ".part";
    private const string SidecarSuffix = ".sha256";

    /// <summary>
    /// Applied when the constructor gets a null sidecarTimeout.
    /// </summary>
    private static readonly TimeSpan DefaultSidecarTimeout = TimeSpan.FromSeconds(30);

    /// <summary>既定の本体応答ヘッダー到達タイムアウト。</summary>
    private static readonly TimeSpan DefaultBodyHeaderTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// 受信方式の決定結果。
    /// <see cref="Response"/> が <see langword="null"/> なら <see cref="KnownSha256"/> を確定済みの完了とする。
    /// </summary>
    private readonly record struct ContentPlan(
        HttpResponseMessage? Response,
        long Offset,
        long? TotalLength,
        string? KnownSha256 = null);

    private readonly HttpClient _http;
    private readonly IGpuPluginDownloadUrlProvider _urlProvider;
    /// <summary>
    /// Read only by the overload without a runtime argument, to look up the CUDA runtime
    /// descriptor.
    /// </summary>
    private readonly GpuPluginSettings _gpuPluginSettings;

    /// <summary>SHA256 sidecar の取得に許す時間。</summary>
    private readonly TimeSpan _sidecarTimeout;

    /// <summary>本体ダウンロード応答ヘッダーの到達に許す時間 (<see cref="DefaultBodyHeaderTimeout"/> 参照)。</summary>
    private readonly TimeSpan _bodyHeaderTimeout;

    /// <summary>
    /// Throws on a null client, a null URL provider or a null options value. A null timeout
    /// argument falls back to the defaults of 30 seconds and 2 minutes.
    /// </summary>
    public SignedUrlGpuPluginDownloader(
        HttpClient http,
        IGpuPluginDownloadUrlProvider urlProvider,
        IOptions<AppSettings> appSettings,
        TimeSpan? sidecarTimeout = null,
        TimeSpan? bodyHeaderTimeout = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
        if (appSettings?.Value is null)
        {
            throw new ArgumentNullException(nameof(appSettings));
        }
        _gpuPluginSettings = appSettings.Value.GpuPlugin;
        _sidecarTimeout = sidecarTimeout ?? DefaultSidecarTimeout;
        _bodyHeaderTimeout = bodyHeaderTimeout ?? DefaultBodyHeaderTimeout;
    }

    /// <summary>
    /// Always downloads the CUDA runtime taken from settings.
    /// </summary>
    public Task<DownloadResult> DownloadAsync(
        string localZipPath,
        IProgress<GpuDownloadProgress>? progress,
        CancellationToken ct) =>
        DownloadAsync(_gpuPluginSettings.GetRuntime(RuntimeKind.Cuda), localZipPath, progress, ct);

    /// <summary>
    /// Throws on a null runtime or a blank path. Caller cancellation and other failures are logged
    /// and rethrown, and in both cases the .part and its sidecar stay in place for a later resume.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(
        GpuRuntimeDescriptor runtime,
        string localZipPath,
        IProgress<GpuDownloadProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        if (string.IsNullOrWhiteSpace(localZipPath))
        {
            throw new ArgumentException("保存先パスが空です", nameof(localZipPath));
        }

        Log.Information(
            "[GpuPluginDownloader] SHA256 取得中: {Plugin} {Version}",
            runtime.PluginName,
            runtime.ExpectedVersion);
        // 本体の受信前に署名 URL を取得し、SHA256 sidecar から期待値を得る。
        PluginDownloadUrls urls = await _urlProvider
            .GetAsync(runtime, ct)
            .ConfigureAwait(false);
        // sidecar 取得には本体受信とは独立したタイムアウトを掛ける。
        string expectedSha256 = await DownloadShaTextAsync(urls.Sha256Url, ct).ConfigureAwait(false);

        // GB 級のファイルなので、受信中バイトは .part に置き、完了時に読み替える。
        string? dir = Path.GetDirectoryName(localZipPath);
        // A bare file name such as "plugin.zip" has an empty directory part, so nothing is created
        // and the current directory is used.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string partPath = localZipPath + PartSuffix;
        string sidecarPath = partPath + SidecarSuffix;

        // 取得済みの zip が期待値と一致すれば、ダウンロードしない。
        string? preStreamSha256 = await TryVerifyCompletedFileAsync(localZipPath, expectedSha256, ct).ConfigureAwait(false);
        // A non-null result means the existing zip hashed to the expected value. Leftover .part
        // files are deleted so that a later run does not resume into them, and progress is
        // reported once with current equal to total.
        if (preStreamSha256 is not null)
        {
            // 対象は取得済みかつ照合済み。再 DL しない。
            long alreadySize = TryGetLength(localZipPath);
            Log.Information(
                "[GpuPluginDownloader] 取得済みの zip ({Bytes:N0} bytes) を照合した。ダウンロードは不要: {Path}",
                alreadySize,
                localZipPath);
            TryDelete(partPath);
            TryDelete(sidecarPath);
            progress?.Report(new GpuDownloadProgress(GpuDownloadPhase.Downloading, alreadySize, alreadySize));
            return new DownloadResult(localZipPath, alreadySize, preStreamSha256, expectedSha256);
        }

        // This must come after the early return and before the request, because it also writes the
        // sidecar for this expected hash.
        long resumeFrom = PrepareResume(partPath, sidecarPath, expectedSha256);
        Log.Information(
            "[GpuPluginDownloader] DL 開始: {Plugin} {Version} → {Local} (再開位置={Offset:N0})",
            runtime.PluginName,
            runtime.ExpectedVersion,
            localZipPath,
            resumeFrom);
        try
        {
            // 署名 URL は短命なので、受信を始めるたびに新しく取り直す。
            ContentPlan plan = await OpenContentStreamAsync(
                runtime,
                partPath,
                resumeFrom,
                expectedSha256,
                ct).ConfigureAwait(false);

            long total;
            // A null response comes only from the 416 path where the .part already matched, so
            // Offset equals the file length.
            if (plan.Response is null)
            {
                // 受信済みの .part を照合済み。受信せずに完了扱いにする。
                total = plan.Offset;
                progress?.Report(new GpuDownloadProgress(GpuDownloadPhase.Downloading, total, plan.TotalLength));
            }
            else
            {
                using (plan.Response)
                {
                    total = await ReceiveToPartFileAsync(plan.Response, partPath, sidecarPath, plan.Offset, plan.TotalLength, progress, ct).ConfigureAwait(false);
                }
            }

            // KnownSha256 is set only in the 416 case and saves a second full hash of a file that
            // has just been verified.
            string actualSha256 = plan.KnownSha256
                ?? await ComputeFileSha256Async(partPath, ct).ConfigureAwait(false);

            // File.Move without overwrite throws if the target exists. A zip still present here
            // did not match or could not be hashed.
            if (File.Exists(localZipPath))
            {
                File.Delete(localZipPath);
            }
            File.Move(partPath, localZipPath);
            // The sidecar is removed only after the move succeeds, so a failed move still leaves a
            // resumable .part.
            TryDelete(sidecarPath);
            Log.Information(
                "[GpuPluginDownloader] DL 完了: {Bytes:N0} bytes, SHA256={Sha}",
                total,
                actualSha256);
            return new DownloadResult(localZipPath, total, actualSha256, expectedSha256);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This filter catches only the caller's own cancellation. Header and sidecar timeouts
            // arrive as TimeoutException and go to the general handler.
            long partialSize = TryGetLength(partPath);
            Log.Information(
                "[GpuPluginDownloader] DL を中止した ({Bytes:N0} bytes)。次回は続きから再開する: {Path}",
                partialSize,
                partPath);
            throw;
        }
        catch (Exception ex)
        {
            // 失敗時はサイドカーを残すため、次回は現在の受信量の末尾から再開できる。
            long partial = TryGetLength(partPath);
            // A positive size means some bytes survived and the next PrepareResume can continue
            // from them, as long as the sidecar still holds the same hash.
            if (partial > 0)
            {
                Log.Warning(ex, "[GpuPluginDownloader] DL 中断 ({Bytes:N0} bytes)。次回は続きから再開する: {Path}", partial, partPath);
            }
            else
            {
                Log.Warning(
                    ex,
                    "[GpuPluginDownloader] DL 失敗 (受信前)。次回は先頭から取得する: {Plugin}",
                    runtime.PluginName);
            }
            throw;
        }
    }

    #region 再開状態

    /// <summary>.part とサイドカーから再開位置を決める。</summary>
    /// <returns>続きから受信するバイト数。0 は先頭から。</returns>
    private static long PrepareResume(string partPath, string sidecarPath, string expectedSha256)
    {
        // If there is no .part, any leftover sidecar is deleted and the offset stays 0. In every
        // branch the sidecar is then rewritten with the current expected hash.
        long resumeFrom = 0;
        if (File.Exists(partPath))
        {
            string? recorded = TryReadSidecar(sidecarPath);
            // An empty expected hash never allows a resume, so an unverifiable download always
            // starts from byte 0.
            if (!string.IsNullOrEmpty(expectedSha256)
                && string.Equals(recorded, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // A 52,428,800-byte .part from an earlier run gives offset 52,428,800, which is
                // later sent as "Range: bytes=52428800-".
                resumeFrom = TryGetLength(partPath);
            }
            else
            {
                // 記録が無いか期待値と異なる .part は再開に使えない。
                Log.Information(
                    "[GpuPluginDownloader] 再開に使えない .part を破棄する (記録={Recorded}, 期待={Expected}): {Path}",
                    recorded ?? "(無し)",
                    expectedSha256,
                    partPath);
                TryDelete(partPath);
                TryDelete(sidecarPath);
            }
        }
        else
        {
            // .part は無いのに .part.sha256 だけ残っている状態 (手動削除など) を掃除する。
            TryDelete(sidecarPath);
        }

        // 期待値を記録し、次回の再開判定に使う。
        TryWriteSidecar(sidecarPath, expectedSha256);

        return resumeFrom;
    }
    #endregion

    #region 受信

    /// <summary>
    /// 署名 URL を取り直して本体の受信を開始し、受信方式 (先頭から / 続きから / 受信不要) を決める。
    /// 再開できない応答なら .part を捨て、先頭から取り直す。
    /// </summary>
    private async Task<ContentPlan> OpenContentStreamAsync(
        GpuRuntimeDescriptor runtime,
        string partPath,
        long resumeFrom,
        string expectedSha256,
        CancellationToken ct)
    {
        // The loop ends only by returning a plan or throwing. A first pass with a positive offset
        // can fall back once to offset 0, and a pass at offset 0 always returns or throws, so
        // there are at most two requests.
        long offset = resumeFrom;

        while (true)
        {
            // The provider is called again on every attempt, in addition to the call in
            // DownloadAsync that supplied the hash URL.
            PluginDownloadUrls urls = await _urlProvider.GetAsync(runtime, ct).ConfigureAwait(false);
            HttpResponseMessage response = await SendGetAsync(urls.Url, offset, ct).ConfigureAwait(false);
            // Marks whether ownership of the response passed to the returned plan. If not, the
            // finally block disposes it.
            bool handedOver = false;
            try
            {
                // At offset 0, any error status throws HttpRequestException. ContentLength may be
                // null, and in that case truncation is not detected later.
                if (offset == 0)
                {
                    response.EnsureSuccessStatusCode();
                    handedOver = true;
                    return new ContentPlan(response, 0, response.Content.Headers.ContentLength);
                }

                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    ContentRangeHeaderValue? cr = response.Content.Headers.ContentRange;
                    // The range must start exactly at the requested byte. For "bytes=1000-", a
                    // reply of "bytes 1000-1999/2000" qualifies.
                    if (cr is { HasRange: true } && cr.From == offset)
                    {
                        // Without a total length a short body could not be told apart from a
                        // complete one, so the code falls back instead.
                        if (cr.Length is long total)
                        {
                            Log.Information("[GpuPluginDownloader] {Offset:N0} バイト目から再開する", offset);
                            handedOver = true;
                            return new ContentPlan(response, offset, total);
                        }
                        Log.Warning(
                            "[GpuPluginDownloader] 206 が全長を返さない ({Range})。再開できないので先頭から取り直す",
                            cr.ToString());
                    }
                    else
                    {
                        Log.Warning(
                            "[GpuPluginDownloader] 206 の Content-Range ({Range}) が要求 ({Offset:N0}-) と一致しない。先頭から取り直す",
                            cr?.ToString() ?? "(無し)",
                            offset);
                    }
                }
                else if (response.IsSuccessStatusCode)
                {
                    // A success status other than 206 carries the whole body. Offset 0 makes
                    // ReceiveToPartFileAsync open the .part with FileMode.Create and truncate it.
                    Log.Information(
                        "[GpuPluginDownloader] サーバーが Range 要求に応じない (status={Status})。先頭から取得する",
                        (int)response.StatusCode);
                    handedOver = true;
                    return new ContentPlan(response, 0, response.Content.Headers.ContentLength);
                }
                else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // 416 は .part が既に全量を持つ可能性がある。照合できれば受信不要。
                    string? verified = await TryVerifyCompletedFileAsync(partPath, expectedSha256, ct).ConfigureAwait(false);
                    // A match means the .part is already the complete file, so no bytes need to be
                    // received.
                    if (verified is not null)
                    {
                        long existing = TryGetLength(partPath);
                        Log.Information(
                            "[GpuPluginDownloader] 受信済みの .part ({Bytes:N0} bytes) を照合した。ダウンロードは不要",
                            existing);
                        // A null response with Offset and TotalLength both set to the file length
                        // tells the caller to skip receiving.
                        return new ContentPlan(null, existing, existing, verified);
                    }

                    Log.Warning(
                        "[GpuPluginDownloader] サーバーが Range 要求を拒否し (416)、.part を照合できない / 一致しない。捨てて先頭から取得する");
                }
                else
                {
                    // Any other error status throws here, and the finally block disposes the
                    // response.
                    response.EnsureSuccessStatusCode();
                }
            }
            finally
            {
                // 呼び出し側へ渡さなかった応答はここで解放する。
                if (!handedOver)
                {
                    response.Dispose();
                }
            }

            // Reached only after an unusable partial reply. The sidecar is kept, so the next pass
            // restarts from byte 0 under the same hash.
            TryDelete(partPath);
            offset = 0;
        }
    }

    /// <summary>
    /// <c>response</c> の本文を <c>partPath</c> へ書き込み、受信済みの合計バイト数を返す。
    /// 書き込み途中の失敗時は .part を残し、次回はその続きから再開する。
    /// </summary>
    private static async Task<long> ReceiveToPartFileAsync(
        HttpResponseMessage response,
        string partPath,
        string sidecarPath,
        long offset,
        long? totalLength,
        IProgress<GpuDownloadProgress>? progress,
        CancellationToken ct)
    {
        // Counting starts from the offset, so progress and the length check use absolute positions
        // in the full file.
        long total = offset;
        // Append opens at the end of the existing .part, and Create truncates it for a fresh
        // start.
        FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;
        using Stream httpStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using FileStream fileStream = new(partPath, mode, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

        // オフセットがファイル末尾とずれるなら、書き始めない。
        if (fileStream.Position != offset)
        {
            // Example: offset 1000 but the .part is now 1200 bytes, so Position is 1200. Deleting
            // the sidecar makes the next PrepareResume discard this .part.
            TryDelete(sidecarPath);
            throw new IOException(
                $"再開位置がずれました (期待 {offset:N0} バイト / 実際 {fileStream.Position:N0} バイト)。次回は先頭から取得します。");
        }

        // The pool may hand back an array larger than BufferSize. Reads use its full length, and
        // writes use only the bytes actually read.
        byte[] buf = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int read;
            while ((read = await httpStream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
            {
                await fileStream.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                progress?.Report(new GpuDownloadProgress(GpuDownloadPhase.Downloading, total, totalLength));
            }
            // The flush runs only after the stream ends. If it throws, the bytes written so far
            // remain for a resume.
            await fileStream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The buffer goes back to the pool even if reading or writing throws.
            System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }

        // 途中で途切れて終わったのを成功扱いにしない。
        if (totalLength is long expected && total < expected)
        {
            // For a 206 reply totalLength is the full file size. Offset 1000 plus 500 bytes read
            // gives 1500 < 2000 and throws, leaving .part and sidecar so the next run resumes at
            // 1500.
            throw new IOException(
                $"本体が途中で終わりました ({total:N0} / {expected:N0} バイト)。次回は続きから再開します。");
        }

        return total;
    }
    #endregion

    #region HTTP ヘルパー

    /// <summary>
    /// 本体を GET し、応答ヘッダーの到達まで待つ。<paramref name="offset"/> が正なら Range を付ける。
    /// ヘッダーが <see cref="_bodyHeaderTimeout"/> 内に届かなければ <see cref="TimeoutException"/> にする。
    /// </summary>
    private async Task<HttpResponseMessage> SendGetAsync(string url, long offset, CancellationToken ct)
    {
        // The request is disposed when this method returns. The response stays open for the caller
        // to stream.
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
        {
            // An open-ended range, serialized as "bytes=offset-".
            req.Headers.Range = new RangeHeaderValue(offset, null);
        }

        // With ResponseHeadersRead this timer covers only the wait for headers. Reading the body
        // afterwards is bounded only by the caller's token.
        using var timeoutCts = new CancellationTokenSource(_bodyHeaderTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            return await _http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // 呼び出し元の中止ではないキャンセルはタイムアウトとして扱う。
            throw new TimeoutException(
                $"学習ランタイム本体の応答がタイムアウトしました ({_bodyHeaderTimeout.TotalSeconds:0} 秒)。"
                    + "通信環境を確認してもう一度お試しください。",
                ex);
        }
    }

    /// <summary>SHA256 sidecar を取得し、先頭のハッシュ値を小文字で返す。</summary>
    private async Task<string> DownloadShaTextAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // With ResponseContentRead and the read below, this timer covers the whole sidecar body,
        // not just the headers.
        using var timeoutCts = new CancellationTokenSource(_sidecarTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        string text;
        try
        {
            using HttpResponseMessage resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, linkedCts.Token)
                .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            text = await resp.Content.ReadAsStringAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"照合用データの取得がタイムアウトしました ({_sidecarTimeout.TotalSeconds:0} 秒)。"
                    + "通信環境を確認してもう一度お試しください。",
                ex);
        }

        // A body "ABC123  plugin.zip\n" gives "abc123". An empty body gives an empty string, which
        // turns off both the early-return check and resuming.
        return text.Trim().Split(' ', '\n', '\r')[0].ToLowerInvariant();
    }
    #endregion

    #region ファイル ヘルパー

    /// <summary>ファイルが期待値と一致すればそのハッシュを、一致しないか照合できなければ <see langword="null"/> を返す。</summary>
    private static async Task<string?> TryVerifyCompletedFileAsync(string path, string expectedSha256, CancellationToken ct)
    {
        // Returns null without hashing when there is nothing to compare against or no file to
        // hash.
        if (string.IsNullOrEmpty(expectedSha256) || !File.Exists(path))
        {
            return null;
        }

        try
        {
            string actual = await ComputeFileSha256Async(path, ct).ConfigureAwait(false);
            return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase) ? actual : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "[GpuPluginDownloader] {Path} を照合できなかった (落とし直す)", path);
            return null;
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the same form as DownloadShaTextAsync, although the
    /// comparisons ignore case anyway.
    /// </summary>
    private static async Task<string> ComputeFileSha256Async(string path, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable. PrepareResume then discards the .part.
    /// </summary>
    private static string? TryReadSidecar(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim().ToLowerInvariant() : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginDownloader] {Path} の読み取りに失敗", path);
            return null;
        }
    }

    /// <summary>
    /// A failed write is only logged. The next PrepareResume then finds no matching record and
    /// starts from byte 0.
    /// </summary>
    private static void TryWriteSidecar(string path, string expectedSha256)
    {
        try
        {
            File.WriteAllText(path, expectedSha256);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginDownloader] {Path} の書き込みに失敗", path);
        }
    }

    /// <summary>
    /// Returns 0 for a missing file or on any error, which PrepareResume treats as a start from the
    /// beginning.
    /// </summary>
    private static long TryGetLength(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginDownloader] {Path} のサイズ取得に失敗", path);
            return 0;
        }
    }

    /// <summary>
    /// Failures are only logged and never thrown, so cleanup does not hide the exception that
    /// caused it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginDownloader] {Path} の削除に失敗", path);
        }
    }
    #endregion
}
