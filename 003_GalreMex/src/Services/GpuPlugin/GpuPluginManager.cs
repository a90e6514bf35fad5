/*
 * Reports whether a GPU runtime plugin is missing, corrupted, installed or at another version by
 * inspecting its install directory. It installs the plugin by downloading a zip, checking its
 * SHA256 and passing the zip to the installer. The overloads without a runtime forward to the Cuda
 * runtime. Download files share one directory and are named from "libtorch-", the runtime's
 * directory name and the sanitized expected version. Three cleanups delete files by glob over
 * those names: before a download, through RemoveInterruptedDownloadsExcept, and after an uninstall
 * or scheduled uninstall. Audit events go to an optional logger and cannot change the outcome of
 * an install.
 */
using System.IO;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;
using Serilog;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// IGpuPluginManager 実装。バージョン検出 + 既存プラグインの入れ替えを担当する。
/// DL + SHA 検証 + 展開の流れもここに集約する。
///
/// <para>ダウンロード zip は出力ディレクトリ直下の <c>_downloads/</c> に置き、インストール成功後に削除する。
/// DL 元は注入された <see cref="AppSettings"/> の <see cref="AppSettings.GpuPlugin"/> セクションから都度解決する。</para>
/// </summary>
public sealed class GpuPluginManager : IGpuPluginManager
{
    private readonly IGpuPluginDownloader _downloader;
    private readonly IGpuPluginInstaller _installer;
    private readonly IGpuPluginPathProvider _paths;
    private readonly GpuPluginSettings _settings;
    /// <summary>
    /// Optional. When it is null, each `_auditLogger?.` lambda returns a null task, and
    /// TryAuditAsync then does nothing.
    /// </summary>
    private readonly IGpuPluginAuditLogger? _auditLogger;

    /// <summary>
    /// 依存注入コンストラクタ。
    /// <para><paramref name="appSettings"/> の <see cref="AppSettings.GpuPlugin"/> セクションから
    /// <see cref="GpuRuntimeDescriptor"/>（期待バージョン / 必須 DLL 等）を都度解決する。</para>
    /// </summary>
    public GpuPluginManager(IGpuPluginDownloader downloader, IGpuPluginInstaller installer, IGpuPluginPathProvider paths, Microsoft.Extensions.Options.IOptions<AppSettings> appSettings, IGpuPluginAuditLogger? auditLogger = null)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        if (appSettings?.Value is null)
        {
            throw new ArgumentNullException(nameof(appSettings));
        }

        // Only the GpuPlugin section is kept. Each public call resolves its runtime descriptor
        // from it through GetRuntime.
        _settings = appSettings.Value.GpuPlugin;
        _auditLogger = auditLogger;
    }

    /// <summary>現在のプラグイン状態 + インストール済みバージョンを返す。CUDA 版（後方互換エントリ）。</summary>
    public Task<GpuPluginInfo> GetCurrentInfoAsync(CancellationToken ct = default) =>
        GetCurrentInfoAsync(RuntimeKind.Cuda, ct);

    /// <summary>指定 <paramref name="runtime"/> ビルドの状態を返す。
    /// バージョン表記の欠落や必須 DLL の欠損は破損として扱う。</summary>
    public Task<GpuPluginInfo> GetCurrentInfoAsync(RuntimeKind runtime, CancellationToken ct = default)
    {
        // The checks run in a fixed order: a missing directory, then a missing or blank
        // VERSION.txt, then a missing required DLL, then the version comparison. The first check
        // that fails decides the status.
        var descriptor = _settings.GetRuntime(runtime);
        string dir = _paths.GetInstallDir(runtime);
        string expected = descriptor.ExpectedVersion;

        if (!Directory.Exists(dir))
        {
            return Task.FromResult(new GpuPluginInfo(GpuPluginStatus.NotInstalled, null, expected, dir) { Runtime = runtime });
        }

        string verPath = Path.Combine(dir, "VERSION.txt");
        string? installed = null;
        if (File.Exists(verPath))
        {
            // A read failure is only logged and leaves installed null, so the next check reports
            // Corrupted instead of throwing.
            try { installed = File.ReadAllText(verPath).Trim(); }
            catch (Exception ex) { Log.Warning(ex, "[GpuPluginManager] VERSION.txt 読み取り失敗: {Path}", verPath); }
        }

        // バージョン表記なしは破損と判定する。
        if (string.IsNullOrWhiteSpace(installed))
        {
            return Task.FromResult(new GpuPluginInfo(GpuPluginStatus.Corrupted, installed, expected, dir) { Runtime = runtime });
        }

        // 必須 DLL はランタイム別。欠損していれば破損と判定する。
        if (!File.Exists(Path.Combine(dir, descriptor.RequiredDll)))
        {
            return Task.FromResult(new GpuPluginInfo(GpuPluginStatus.Corrupted, installed, expected, dir) { Runtime = runtime });
        }

        // Case is ignored, so an installed "V2.1" against an expected "v2.1" counts as Installed;
        // any other difference, older or newer, reports VersionMismatch.
        var status = string.Equals(installed, expected, StringComparison.OrdinalIgnoreCase)
            ? GpuPluginStatus.Installed
            : GpuPluginStatus.VersionMismatch;

        // All work is synchronous and ct is never checked; Task.FromResult only wraps the computed
        // status.
        return Task.FromResult(new GpuPluginInfo(status, installed, expected, dir) { Runtime = runtime });
    }

    /// <summary>DL + SHA 検証 + インストール。CUDA 版（後方互換エントリ）。</summary>
    public Task InstallOrUpdateAsync(IProgress<GpuDownloadProgress>? progress, CancellationToken ct) =>
        InstallOrUpdateAsync(RuntimeKind.Cuda, progress, ct);

    /// <summary>指定 <paramref name="runtime"/> ビルドの導入 / 更新。
    /// zip を DL して SHA256 を検証し、一致した場合のみ展開する。成功後に zip は削除する。</summary>
    public async Task InstallOrUpdateAsync(RuntimeKind runtime, IProgress<GpuDownloadProgress>? progress, CancellationToken ct)
    {
        var descriptor = _settings.GetRuntime(runtime);
        string downloadDir = _paths.GetDownloadDir();
        // CreateDirectory is a no-op if the directory already exists, so repeated installs do not
        // fail here.
        Directory.CreateDirectory(downloadDir);

        // 正式名は亜種名を含める。
        string dirId = GpuPluginPaths.DirectoryName(runtime);
        // Characters that are invalid in file names are replaced with '_'. For example, an
        // expected version "2.1/cu" becomes "2.1_cu" in the zip name.
        string tmpZip = Path.Combine(downloadDir, $"libtorch-{dirId}-{Sanitize(descriptor.ExpectedVersion)}.zip");

        // 自然増殖防止: 同じ亜種の現行名以外の中断ファイルは、もう参照されないので掃除する。
        RemoveStaleDownloads(downloadDir, dirId, tmpZip);

        string pluginName = descriptor.PluginName;
        string pluginVersion = descriptor.ExpectedVersion;
        // Taken before the started audit, so durationMs also includes that audit call.
        var startedAt = DateTimeOffset.UtcNow;

        // best-effort 監査: 開始を記録（失敗しても DL は継続）
        await TryAuditAsync(() => _auditLogger?.LogStartedAsync(pluginName, pluginVersion, ct), "started").ConfigureAwait(false);

        try
        {
            Log.Information("[GpuPluginManager] DL 開始 (runtime={Runtime})", runtime);
            DownloadResult result = await _downloader.DownloadAsync(descriptor, tmpZip, progress, ct).ConfigureAwait(false);

            // SHA 不一致は fail-closed: zip を削除して明示エラーで終わらせ、展開は行わない。
            if (!result.Sha256Matches)
            {
                Log.Warning(
                    "[GpuPluginManager] SHA256 不一致: 期待={Expected}, 計算={Actual}",
                    result.ExpectedSha256Hex,
                    result.Sha256Hex);
                // Deleted before throwing so that a file with the wrong hash does not remain at
                // the path the next call writes to.
                TryDelete(tmpZip);

                throw new InvalidDataException(
                    $"DL ファイルの SHA256 が期待値と不一致です。再試行してください。(期待={result.ExpectedSha256Hex}, 実際={result.Sha256Hex})");
            }

            Log.Information("[GpuPluginManager] SHA256 検証 OK、展開開始");
            // Reports the Extracting phase with both byte counts set to TotalBytes.
            progress?.Report(new GpuDownloadProgress(GpuDownloadPhase.Extracting, result.TotalBytes, result.TotalBytes));

            // If InstallAsync throws, control goes to the catch without deleting tmpZip. The
            // verified zip then stays under the current name, which RemoveStaleDownloads keeps.
            await _installer.InstallAsync(runtime, tmpZip, descriptor.ExpectedVersion, ct).ConfigureAwait(false);
            Log.Information("[GpuPluginManager] InstallOrUpdate 完了 (runtime={Runtime}, version={Version})", runtime, descriptor.ExpectedVersion);
            TryDelete(tmpZip);

            // Measured after the zip deletion, so it covers the started audit, the download, the
            // verification and the install.
            long durationMs = (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds;
            await TryAuditAsync(() => _auditLogger?.LogCompletedAsync(pluginName, pluginVersion, result.TotalBytes, durationMs, ct), "completed").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // best-effort 監査: 失敗・キャンセル（元例外は握りつぶさず再スローする）
            await TryAuditAsync(() => _auditLogger?.LogFailedAsync(pluginName, pluginVersion, ex.Message, CancellationToken.None), "failed").ConfigureAwait(false);
            // Rethrows the original exception, whether a SHA mismatch, a cancellation or an
            // installer error, with its stack trace, after the audit.
            throw;
        }
    }

    /// <summary>
    /// <paramref name="keep"/> 以外のランタイム亜種の中断ファイル（正式名・.part とも）をすべて掃除する。
    /// <para>起動ごとに呼ばれる安全な後始末。<paramref name="keep"/> の亜種ファイルは掃除しない。</para>
    /// </summary>
    public void RemoveInterruptedDownloadsExcept(RuntimeKind keep)
    {
        string downloadDir = _paths.GetDownloadDir();
        if (!Directory.Exists(downloadDir))
        {
            return;
        }

        // The trailing "-" makes the prefix match only this runtime's files, not a runtime whose
        // directory name merely begins with the same text.
        string keepPrefix = "libtorch-" + GpuPluginPaths.DirectoryName(keep) + "-";
        // "libtorch-*.zip*" matches both finished zips and names with a suffix after ".zip", such
        // as a ".zip.part" file.
        RemoveDownloads(downloadDir, "libtorch-*.zip*", keepPrefix);
    }

    /// <summary>指定 runtime の亜種ファイルをすべて掃除する（アンインストール後に残留 DL を残さないため）。</summary>
    private void RemoveDownloadsOf(RuntimeKind runtime)
    {
        string downloadDir = _paths.GetDownloadDir();
        if (!Directory.Exists(downloadDir))
        {
            return;
        }

        // With a null keepPrefix, every download file of this runtime is removed.
        RemoveDownloads(downloadDir, "libtorch-" + GpuPluginPaths.DirectoryName(runtime) + "-*.zip*", null);
    }

    /// <summary>現行名（亜種込み）以外の中断ファイルを削除し、自然増殖を抑える。</summary>
    private static void RemoveStaleDownloads(string downloadDir, string runtimeName, string keepZipPath)
        => RemoveDownloads(downloadDir, "libtorch-" + runtimeName + "-*.zip*", Path.GetFileName(keepZipPath));

    /// <summary>
    /// <paramref name="downloadDir"/> の <paramref name="searchPattern"/> 該当ファイルを掃除する。
    /// <paramref name="keepPrefix"/> が非 null のとき、それで始まるファイルは残す。
    /// 掃除失敗は記録した上でこのまま続行する。
    /// </summary>
    private static void RemoveDownloads(string downloadDir, string searchPattern, string? keepPrefix)
    {
        try
        {
            foreach (string path in Directory.EnumerateFiles(downloadDir, searchPattern))
            {
                string name = Path.GetFileName(path);
                // The comparison ignores case to match the case-insensitive file name matching of
                // Windows.
                if (keepPrefix is not null && name.StartsWith(keepPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Log.Information("[GpuPluginManager] 参照されなくなった中断ファイルを削除する: {Path}", path);
                // TryDelete swallows per-file errors, so one locked file does not stop the loop.
                // The outer catch covers enumeration failures.
                TryDelete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginManager] {Dir} の中断ファイル掃除に失敗", downloadDir);
        }
    }

    private static string Sanitize(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Replaces characters one for one, so the result has the same length as the input.
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }

        return new string(chars);
    }

    /// <summary>
    /// 監査の best-effort ラッパ: 通知系はインストール成否を変えてはならないため、
    /// 監査側の失敗は記録した上で握りつぶす。
    /// </summary>
    private static async Task TryAuditAsync(Func<Task?> auditCall, string eventName)
    {
        try
        {
            // The call is made inside the try, so exceptions thrown synchronously by the audit
            // logger are swallowed as well as faulted tasks.
            Task? task = auditCall();
            if (task is not null) await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginManager] audit {Event} 送信失敗 (best-effort)", eventName);
        }
    }

    /// <summary>GPU プラグインをアンインストールする。CUDA 版（後方互換エントリ）。</summary>
    public Task<UninstallOutcome> UninstallAsync(CancellationToken ct = default) =>
        UninstallAsync(RuntimeKind.Cuda, ct);

    /// <summary>指定 <paramref name="runtime"/> ビルドを即時アンインストールする。
    /// 成功時は同 runtime 系の手元 DL も掃除する。</summary>
    public async Task<UninstallOutcome> UninstallAsync(RuntimeKind runtime, CancellationToken ct = default)
    {
        // Only Removed triggers the download cleanup; any other outcome is returned unchanged.
        UninstallOutcome outcome = await _installer.UninstallAsync(runtime, ct).ConfigureAwait(false);
        if (outcome == UninstallOutcome.Removed)
        {
            // Downloads are cleared only on Removed, so a failed or deferred uninstall keeps any
            // zip for a retry.
            RemoveDownloadsOf(runtime);
        }

        return outcome;
    }

    /// <summary>指定 <paramref name="runtime"/> ビルドの再起動後アンインストールを予約する。
    /// 予約できた場合は同系統の手元 DL も掃除する。</summary>
    public bool SchedulePendingUninstall(RuntimeKind runtime)
    {
        // The downloads are cleared as soon as the uninstall is scheduled, before the restart
        // actually removes the plugin.
        bool scheduled = _installer.SchedulePendingUninstall(runtime);
        if (scheduled)
        {
            RemoveDownloadsOf(runtime);
        }

        return scheduled;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file is a no-op. Any delete error is only logged, so on the SHA path the
            // caller receives the InvalidDataException rather than a delete error.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginManager] {Path} 削除失敗 (元エラー優先)", path);
        }
    }
}
