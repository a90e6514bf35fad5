/*
 * Installs a libtorch runtime from a local zip. The zip is extracted into a uniquely named staging
 * directory beside the install directory and VERSION.txt is written. Any existing install is moved
 * aside to a unique .deleting name, staging is moved into place, and the old copy is deleted.
 * Uninstall removes the install directory unless a module from it is loaded in this process, and
 * writes a pending-uninstall marker when deletion hits a lock. File work runs through Task.Run,
 * and a successful install or removal clears any pending-uninstall marker for that directory.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using GalreMex.Infrastructure.GpuPlugin;
using Serilog;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// 学習ランタイムの配置と削除を行う。zip を staging ディレクトリへ展開してから
/// 配置先ディレクトリと入れ替える。IO はすべて ThreadPool 上で行う。
/// </summary>
public sealed class GpuPluginInstaller : IGpuPluginInstaller
{
    private readonly IGpuPluginPathProvider _paths;
    /// <summary>配置先 runtime 配下の DLL がロード済みかの照会 (テスト差替え可)。</summary>
    private readonly Func<string, bool> _isDirectoryLoadedInProcess;

    public GpuPluginInstaller(IGpuPluginPathProvider paths, Func<string, bool>? isDirectoryLoadedInProcess = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // Defaults to the static module scan below; tests can inject any directory predicate.
        _isDirectoryLoadedInProcess = isDirectoryLoadedInProcess ?? IsDirectoryLoadedInProcess;
    }

    /// <summary>
    /// zip を staging へ展開し <c>VERSION.txt</c> を置いてから、配置先を退避 rename で入れ替える。
    /// 展開失敗は staging 削除後に throw し、入れ替え失敗時は旧配置先を復旧する。
    /// </summary>
    public Task InstallAsync(string localZipPath, string version, CancellationToken ct)
        => InstallAsync(RuntimeKind.Cuda, localZipPath, version, ct);

    public Task InstallAsync(RuntimeKind runtime, string localZipPath, string version, CancellationToken ct)
    {
        // These checks run before Task.Run, so invalid input throws directly from the call instead
        // of through the returned task.
        if (string.IsNullOrWhiteSpace(localZipPath))
        {
            throw new ArgumentException("zip パスが空です", nameof(localZipPath));
        }

        if (!File.Exists(localZipPath))
        {
            throw new FileNotFoundException("zip ファイルが見つかりません", localZipPath);
        }

        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("version が空です", nameof(version));
        }

        var targetDir = _paths.GetInstallDir(runtime);

        // File.Copy + ZipFile.ExtractToDirectory を ThreadPool に逃がす
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            // staging 展開 + VERSION.txt 書込み後に配置先 dir を退避 rename で入れ替える
            // (= 置換途中で旧 runtime を失う窓を作らない)。
            // 配置が成功した時点で、このランタイムの「削除予約」は取り消す
            // (次回起動で削除してしまう事故防止)。
            var parentDir = Path.GetDirectoryName(targetDir)
                   ?? throw new InvalidOperationException("インストール先の親ディレクトリを解決できません。");
            // Staging and swap directories are created as siblings of the install directory, so
            // every later Directory.Move is a rename within one parent.
            Directory.CreateDirectory(parentDir);

            // 展開先。`-staging-<guid>` 接尾辞で並列インストールを安全に共存させる。
            var staging = Path.Combine(parentDir, $"{GpuPluginPaths.DirectoryName(runtime)}-staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            Log.Information("[GpuPluginInstaller] 展開開始: {Zip} → {Staging}", localZipPath, staging);

            try
            {
                ZipFile.ExtractToDirectory(localZipPath, staging, overwriteFiles: true);
                // Cancellation is checked again after extraction, before anything outside staging
                // is touched; the outer catch then removes the staging directory.
                ct.ThrowIfCancellationRequested();
                // Written after extraction, so this file replaces any VERSION.txt that came in the
                // zip and records the version passed by the caller.
                File.WriteAllText(Path.Combine(staging, "VERSION.txt"), version);

                string? swapDir = null;
                // An existing install is renamed aside rather than deleted, so the old runtime
                // remains until the new one is in place; if this rename fails, the outer catch
                // removes only staging and the install stays as it was.
                if (Directory.Exists(targetDir))
                {
                    // 入れ替え専用退避先が残っていても置換を止めず、ユニーク名へ退避する。
                    swapDir = Path.Combine(parentDir, $"{GpuPluginPaths.DirectoryName(runtime)}.deleting-{Guid.NewGuid():N}");
                    Directory.Move(targetDir, swapDir);
                }
                try
                {
                    Directory.Move(staging, targetDir);
                }
                catch
                {
                    // 新 staging 差込みに失敗した場合は旧 runtime を復旧して failure を伝播する。
                    if (swapDir is not null && Directory.Exists(swapDir) && !Directory.Exists(targetDir))
                    {
                        // The old copy is restored only when the install path is still empty, so
                        // whatever now occupies that path is left alone.
                        Directory.Move(swapDir, targetDir);
                    }
                    throw;
                }
                if (swapDir is not null)
                {
                    // Failing to delete the old copy is only logged, because the new runtime is
                    // already in place at this point.
                    try { Directory.Delete(swapDir, recursive: true); }
                    catch (Exception ex) { Log.Warning(ex, "[GpuPluginInstaller] 旧 runtime 退避先の削除に失敗 (孤児、起動時に掃除): {Dir}", swapDir); }
                }

                // 配置成功後の削除予約取消し。
                if (!GpuPluginPendingUninstall.ClearMarker(targetDir))
                {
                    // A marker that cannot be cleared is logged as an error but does not fail the
                    // install.
                    Log.Error("[GpuPluginInstaller] 再インストール後に削除予約マーカーを消去できませんでした。次回起動時に新規配置が削除される恐れがあります: {Target}", targetDir);
                }
                Log.Information("[GpuPluginInstaller] 展開完了 (version={Version}, target={Target})", version, targetDir);
            }
            catch
            {
                // 展開失敗 → staging 残骸を掃除して throw
                try
                {
                    // After a successful swap, staging no longer exists, so this cleanup acts only
                    // when failure came earlier; the original exception is rethrown either way.
                    if (Directory.Exists(staging))
                    {
                        Directory.Delete(staging, recursive: true);
                    }
                }
                catch (Exception cleanupEx)
                {
                    Log.Warning(cleanupEx, "[GpuPluginInstaller] staging 削除失敗: {Dir}", staging);
                }
                throw;
            }
        }, ct);
    }

    /// <summary>
    /// 配置先 runtime dir を削除する。
    /// 存在しなければ no-op、ロード済みなら削除を試みず再起動後の削除を案内する。
    /// 削除中にロックを検出した場合は次回起動時の削除を予約する。
    /// </summary>
    public Task<UninstallOutcome> UninstallAsync(CancellationToken ct)
        => UninstallAsync(RuntimeKind.Cuda, ct);

    public Task<UninstallOutcome> UninstallAsync(RuntimeKind runtime, CancellationToken ct)
    {
        // Directory.Delete を ThreadPool に逃がす
        var targetDir = _paths.GetInstallDir(runtime);
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            // ターゲットが未配置 → no-op (削除済み扱い)
            if (!Directory.Exists(targetDir))
            {
                // Clearing a leftover marker when the directory is already gone keeps a stale
                // reservation from remaining; the result is ignored here.
                GpuPluginPendingUninstall.ClearMarker(targetDir);
                Log.Information("[GpuPluginInstaller] 配置先なし、Uninstall は no-op: {Dir}", targetDir);
                return UninstallOutcome.Removed;
            }

            // Deletion is not attempted while a module from this directory is loaded, and no
            // marker is written on this path; SchedulePendingUninstall is the separate way to
            // reserve removal.
            if (_isDirectoryLoadedInProcess(targetDir))
            {
                Log.Warning("[GpuPluginInstaller] ランタイムがロード済みのため即削除不可 (再起動削除の確認へ): {Dir}", targetDir);
                return UninstallOutcome.PendingRestart;
            }

            Log.Information("[GpuPluginInstaller] 削除開始: {Dir}", targetDir);
            try
            {
                Directory.Delete(targetDir, recursive: true);
                // Success clears any earlier marker so that the next start does not try to delete
                // again.
                GpuPluginPendingUninstall.ClearMarker(targetDir);
                Log.Information("[GpuPluginInstaller] 削除完了: {Dir}", targetDir);
                return UninstallOutcome.Removed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 部分削除の可能性があるため、残りは次回起動時の削除に委ねる。
                Log.Warning(ex, "[GpuPluginInstaller] 削除中にロック検出 (部分削除の可能性、再起動削除を予約): {Dir}", targetDir);
                // Only IO and access errors reach here. A written marker gives PendingRestart, and
                // a failed write throws an IOException that names the folder and wraps the
                // original error.
                if (!GpuPluginPendingUninstall.Mark(targetDir))
                {
                    // 予約すら書けなければ起動時の掃除対象にならないため、UI へ伝えて手動削除を案内する。
                    Log.Error("[GpuPluginInstaller] 削除予約マーカーの書込みに失敗 (自動掃除不能): {Dir}", targetDir);
                    throw new System.IO.IOException(
                        "ランタイムの自動削除を予約できませんでした。アプリ終了後に次のフォルダを手動削除してください: " + targetDir,
                        ex);
                }
                return UninstallOutcome.PendingRestart;
            }
        }, ct);
    }

    /// <summary>
    /// 現在のプロセスが、指定ディレクトリ配下の DLL (native runtime 含む) を
    /// ロードしているか。`Process.GetCurrentProcess().Modules` を基に判定する。
    /// </summary>
    public static bool IsDirectoryLoadedInProcess(string dir)
    {
        string prefix;
        try
        {
            // Trailing separators are trimmed and exactly one is added. For example, a directory
            // ending in libtorch-cuda then matches files inside it but not a sibling such as
            // libtorch-cuda-staging-x.
            prefix = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        }
        catch
        {
            // パスを解決できなければロードされていない扱い
            return false;
        }

        // Modules whose path cannot be read or resolved are skipped, so the result is true only on
        // a positive prefix match.
        using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        foreach (System.Diagnostics.ProcessModule module in currentProcess.Modules)
        {
            string fileName;
            try
            {
                fileName = module.FileName;
            }
            catch
            {
                // 取得不能なモジュールは「ロード中ではない」扱いでスキップ
                continue;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                continue;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(fileName);
            }
            catch
            {
                continue;
            }

            // The comparison ignores case, in line with case-insensitive Windows paths.
            if (fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ランタイムの削除を次回起動へ予約する。予約マーカーを書き込めなかった場合は false を返す。
    /// </summary>
    public bool SchedulePendingUninstall(RuntimeKind runtime)
        => GpuPluginPendingUninstall.Mark(_paths.GetInstallDir(runtime));
}
