using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// JWT 署名検証用に Supabase Auth の JWKS 公開鍵セットを取得・キャッシュする <see cref="IJwksProvider"/> 実装です。
/// <para>
/// 走行シーケンス:
/// </para>
/// <list type="number">
/// <item><description><see cref="EnsureInitializedAsync"/> で初期 JWKS を取得</description></item>
/// <item><description>キャッシュ有効時はネットワークに出ない (TTL 既定 1 時間、UTC 時刻ベース)</description></item>
/// <item><description>署名検証で「未知の kid」が出たら <see cref="RefreshAsync"/> を呼んで再取得</description></item>
/// </list>
/// <para>
/// スレッドセーフ性:
/// </para>
/// <list type="bullet">
/// <item><description><see cref="EnsureInitializedAsync"/> 並行呼び出し: セマフォで直列化、内部で重複取得を排除</description></item>
/// <item><description><see cref="RefreshAsync"/> 並行呼び出し: in-flight Task を保持して重複取得を排除 (Refresh ストーム防止)</description></item>
/// <item><description><see cref="GetKey"/>: <see cref="_cache"/> を volatile 参照経由で lock-free 読み取り</description></item>
/// </list>
/// <para>
/// エラー時挙動:
/// </para>
/// <list type="bullet">
/// <item><description>初回取得失敗: <see cref="EnsureInitializedAsync"/> は例外を呼び出し元へ送出し、<see cref="GetKey"/> は null を返す</description></item>
/// <item><description>再取得失敗: 既存キャッシュは保持し、<see cref="RefreshAsync"/> は false を返す (フェイルオープン)</description></item>
/// </list>
/// </summary>
public sealed class JwksProvider : IJwksProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _jwksUrl;
    private readonly TimeSpan _cacheTtl;

    /// <summary>
    /// 取得成功時のみ <see cref="_cache"/> に差し替える。null = 未取得。
    /// </summary>
    private volatile Dictionary<string, Jwk>? _cache;

    /// <summary>
    /// 最終取得日時 (UTC)。
    /// </summary>
    private DateTimeOffset _cacheLoadedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// <see cref="EnsureInitializedAsync"/> の直列化用セマフォ。
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    /// <summary>
    /// <see cref="RefreshAsync"/> の in-flight Task 保護用の lock オブジェクト。
    /// </summary>
    private readonly object _refreshSync = new();

    /// <summary>
    /// 進行中の Refresh Task。同 kid が連続して来ても 1 回の取得を共有する。
    /// </summary>
    private Task<bool>? _inFlightRefresh;

    /// <summary>
    /// <see cref="JwksProvider"/> クラスの新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="httpClient">JWKS 取得用の <see cref="HttpClient"/>。</param>
    /// <param name="supabaseUrl">Supabase プロジェクト URL (`JwksUrl` を組み立てる親)。</param>
    /// <param name="cacheTtl">キャッシュ有効期間。null の場合は 1 時間。</param>
    /// <exception cref="ArgumentNullException"><paramref name="httpClient"/> が null の場合。</exception>
    /// <exception cref="ArgumentException"><paramref name="supabaseUrl"/> が空文字 or null の場合。</exception>
    public JwksProvider(HttpClient httpClient, string supabaseUrl, TimeSpan? cacheTtl = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        var trimmedUrl = supabaseUrl?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedUrl))
        {
            throw new ArgumentException("supabaseUrl は必須です", nameof(supabaseUrl));
        }

        _jwksUrl = trimmedUrl!.TrimEnd('/') + "/auth/v1/.well-known/jwks.json";
        _cacheTtl = cacheTtl ?? TimeSpan.FromHours(1);
    }

    /// <summary>
    /// 未取得またはキャッシュ期限切れの場合のみ JWKS を取得し、キャッシュに載せます。
    /// </summary>
    /// <param name="ct">キャンセル トークン。</param>
    /// <returns>非同期タスク。</returns>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // The wait itself can be cancelled, and so can the fetch below; a cancelled wait never
        // acquires the semaphore, so the finally block only releases what was taken.
        await _initLock.WaitAsync(ct);
        try
        {
            // The TTL is measured from the last successful fetch, so a failed fetch does not
            // extend or reset it; with the default one hour, keys loaded at 10:00 UTC are
            // refetched on the first call after 11:00.
            if (_cache is not null && (DateTimeOffset.UtcNow - _cacheLoadedAt) < _cacheTtl)
            {
                return;
            }

            await FetchAndCacheLocked(ct);
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// キャッシュを破棄して JWKS を再取得します。成功 (取得完了 = キャッシュ更新) なら
    /// true、HTTP/パース失敗時は false を返します。
    /// </summary>
    /// <param name="ct">キャンセル トークン。</param>
    /// <returns>取得完了なら true、失敗なら false。</returns>
    /// <remarks>
    /// 複数 kid が到着しても in-flight 統合により
    /// 1 回の取得しか発生しない。失敗時は既存キャッシュでフェイルオープン継続するため false を返しても
    /// 古い鍵で署名検証が続行される。
    /// </remarks>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        Task<bool> task;
        lock (_refreshSync)
        {
            // A completed task is replaced rather than reused, so each burst of unknown-kid
            // lookups shares one fetch while a later burst still triggers a fresh one.
            if (_inFlightRefresh is null || _inFlightRefresh.IsCompleted)
            {
                _inFlightRefresh = FetchForRefreshAsync();
            }

            task = _inFlightRefresh;
        }

        // WaitAsync lets this caller stop waiting on cancellation without cancelling the shared
        // fetch that other callers are still awaiting.
        return await task.WaitAsync(ct);
    }

    private async Task<bool> FetchForRefreshAsync()
    {
        // Shares the semaphore with EnsureInitializedAsync so an initial fetch and a refresh never
        // write the cache at the same time.
        await _initLock.WaitAsync();
        try
        {
            // CancellationToken.None is used because the task is shared by several callers, and
            // one caller's cancellation must not abort it for the rest.
            return await FetchAndCacheLocked(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Only reached when no cache exists yet, because the filter in FetchAndCacheLocked
            // already returns false when old keys are present.
            Log.Warning(ex, "JWKS の再取得に失敗しました");
            return false;
        }
        finally
        {
            _initLock.Release();
        }
    }

    private async Task<bool> FetchAndCacheLocked(CancellationToken ct)
    {
        try
        {
            var response = await _httpClient.GetStringAsync(_jwksUrl, ct);
            var document = JsonConvert.DeserializeObject<JwksDocument>(response);
            if (document?.Keys is null || document.Keys.Count == 0)
            {
                throw new InvalidOperationException("JWKS レスポンスに keys が含まれていません");
            }

            // Built in full before assignment so readers in GetKey never see a half-filled
            // dictionary; a duplicate kid keeps the last key listed.
            var map = new Dictionary<string, Jwk>();
            foreach (var key in document.Keys)
            {
                if (string.IsNullOrEmpty(key.Kid))
                {
                    continue;
                }

                map[key.Kid] = key;
            }

            if (map.Count == 0)
            {
                throw new InvalidOperationException("JWKS に有効な kid を持つキーがありません");
            }

            // Replacing the reference rather than mutating the dictionary is what lets GetKey read
            // without locking.
            _cache = map;
            _cacheLoadedAt = DateTimeOffset.UtcNow;
            Log.Information("JWKS を取得しました ({KeyCount} 件)", map.Count);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (_cache is not null && _cache.Count > 0)
        {
            Log.Warning(ex, "JWKS 取得失敗。既存キャッシュ ({KeyCount} 件) を使用します", _cache.Count);
            return false;
        }
    }

    /// <summary>
    /// 指定された kid に対応する公開鍵をキャッシュから返します。
    /// 未取得または該当 kid が無い場合は null を返します。
    /// </summary>
    /// <param name="kid">JWT ヘッダーの kid クレーム。</param>
    public Jwk? GetKey(string kid)
    {
        if (string.IsNullOrEmpty(kid))
        {
            return null;
        }

        // Read the volatile field once so the null check and the lookup use the same dictionary
        // even if a refresh swaps it meanwhile.
        var snapshot = _cache;
        return snapshot is not null && snapshot.TryGetValue(kid, out var key) ? key : null;
    }
}
