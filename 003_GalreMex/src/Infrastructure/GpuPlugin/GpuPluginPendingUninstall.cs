/*
 * Defers deletion of a runtime install directory to the next startup by writing a marker file
 * beside it and acting on that marker later. Mark and ClearMarker both derive the marker path
 * through MarkerPathFor, so the same installDir string maps to the same file. ProcessPending
 * builds each runtime's directory under the root from GpuPluginPaths.DirectoryName and deletes the
 * directory before its marker. It then sweeps leftover directories matching *.deleting-*. Each
 * failure is logged and swallowed rather than thrown.
 */
using Serilog;

namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// GPU プラグインを再起動前にアンインストールする際の「起動時削除」のマーカー管理と
/// 起動時の予約済み削除処理を行う静的ユーティリティ。
///
/// <para>背景: プラグイン本体がロードしているネイティブ DLL は、再起動しない限りファイルロック
/// される。そのため「今すぐ削除」は不可能。代わりにインストールディレクトリの隣に空のマーカーファイル
/// <c>&lt;dir&gt;.uninstall-pending</c> を書いておき、次回起動の <see cref="ProcessPending()"/> 呼び出し
/// でディレクトリごと削除する。</para>
/// </summary>
public static class GpuPluginPendingUninstall
{
    /// <summary>削除予約マーカーのファイル名サフィックス（<c>&lt;dir&gt;.uninstall-pending</c>）。</summary>
    private const string MarkerSuffix = ".uninstall-pending";

    /// <summary>
    /// インストールディレクトリ <paramref name="installDir"/> に対する削除予約マーカーのパスを返す。
    /// 例: <c>...\runtimes\cuda\</c> → <c>...\runtimes\cuda.uninstall-pending</c>。
    /// </summary>
    public static string MarkerPathFor(string installDir) =>
        installDir.TrimEnd('\\', '/') + MarkerSuffix;

    /// <summary>
    /// <paramref name="installDir"/> の削除予約マーカーを書き込む。親ディレクトリが存在しない
    /// 場合は作成する。成功時 <c>true</c>。失敗（アクセス不可等）は <c>false</c> を返し、ログに WARNING を記録する。
    /// </summary>
    public static bool Mark(string installDir)
    {
        // MarkerPathFor sits inside the try, so a null installDir (TrimEnd on null throws) also
        // ends as a logged false instead of an exception.
        try
        {
            var markerPath = MarkerPathFor(installDir);
            // The marker sits in the install directory's parent, e.g. ...\Runtimes\cuda gives
            // ...\Runtimes\cuda.uninstall-pending, so that parent is created first; a path with no
            // directory part gives null or empty and creation is skipped.
            var parent = Path.GetDirectoryName(markerPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // An existing marker is overwritten, so marking twice still leaves one marker and
            // returns true.
            File.WriteAllText(markerPath, "pending");
            Log.Information("[GpuPluginPendingUninstall] 再起動時削除を予約: {Dir}", installDir);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginPendingUninstall] 削除予約マーカーの書き込みに失敗: {Dir}", installDir);
            return false;
        }
    }

    /// <summary>
    /// <paramref name="installDir"/> の削除予約マーカーを除去する。冪等（存在しなくてもエラーにならない）。
    /// 例外は投げず、削除に失敗した場合は WARNING ログのみ記録して <c>false</c> を返す。
    /// </summary>
    public static bool ClearMarker(string installDir)
    {
        try
        {
            var markerPath = MarkerPathFor(installDir);
            // Checking existence first makes a missing marker count as success, so clearing with
            // nothing marked returns true.
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginPendingUninstall] 削除予約マーカーのクリアに失敗: {Dir}", installDir);
            return false;
        }
    }

    /// <summary>
    /// 起動の最も早い段階で呼ぶ。<see cref="GpuPluginPaths.RuntimesRoot"/> 配下を走査し、
    /// 削除予約マーカーが残っている場合はインストールディレクトリごと削除してマーカーを除去する。
    /// 例外は投げず（呼び出し側 = アプリ起動を絶対に止めない）、すべて WARNING ログに記録して握りつぶす。
    /// </summary>
    public static void ProcessPending() => ProcessPending(GpuPluginPaths.RuntimesRoot);

    /// <summary>
    /// <see cref="ProcessPending()"/> の実体。走査ルート <paramref name="runtimesRoot"/> を引数化してあり、
    /// テストから一時ディレクトリを指定できる（通常運用は <c>RuntimesRoot</c> を経由）。
    /// </summary>
    public static void ProcessPending(string runtimesRoot)
    {
        // RuntimeKind ごとに per-runtime ディレクトリを走査する。ディレクトリ名の直接列挙はせず
        // GpuPluginPaths.DirectoryName で決定論的に組み立て、新ランタイム追加時の更新漏れを防ぐ。
        foreach (var kind in Enum.GetValues<RuntimeKind>())
        {
            string installDir;
            try
            {
                // If building the path throws, for example from DirectoryName for a RuntimeKind
                // outside its switch, that kind is logged and skipped and the remaining kinds are
                // still processed.
                installDir = Path.Combine(runtimesRoot, GpuPluginPaths.DirectoryName(kind));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GpuPluginPendingUninstall] 未対応 RuntimeKind をスキップ: {Kind}", kind);
                continue;
            }

            var markerPath = MarkerPathFor(installDir);
            // Only a marker triggers deletion; an install directory without one is left alone.
            if (!File.Exists(markerPath))
            {
                continue; // 予約なし
            }

            try
            {
                // The directory may already be gone while its marker remains; the marker is then
                // still removed without error.
                if (Directory.Exists(installDir))
                {
                    Directory.Delete(installDir, recursive: true);
                }
                // The marker is deleted only after the directory delete succeeds, so a directory
                // that is still locked keeps its marker and is retried on the next call.
                File.Delete(markerPath);
                Log.Information("[GpuPluginPendingUninstall] 予約済み削除を実行: {Dir}", installDir);
            }
            catch (Exception ex)
            {
                // 次回起動で再試行する（マーカーは残したまま）。
                Log.Warning(ex, "[GpuPluginPendingUninstall] 予約済み削除に失敗 (次回起動で再試行): {Dir}", installDir);
            }
        }

        // runtimesRoot 直下に残った `<name>.deleting-*` 孤児ディレクトリを掃除する。
        try
        {
            if (Directory.Exists(runtimesRoot))
            {
                // This sweep does not consult markers; each matching directory has its own try, so
                // one that cannot be removed does not stop the others and is matched again next
                // time.
                foreach (var pendingDir in Directory.EnumerateDirectories(runtimesRoot, "*.deleting-*"))
                {
                    try
                    {
                        Directory.Delete(pendingDir, recursive: true);
                        Log.Information("[GpuPluginPendingUninstall] 孤児一時ディレクトリを掃除: {Dir}", pendingDir);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[GpuPluginPendingUninstall] 孤児一時ディレクトリ掃除失敗: {Dir}", pendingDir);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures of the enumeration itself, which the per-directory catch cannot
            // see.
            Log.Warning(ex, "[GpuPluginPendingUninstall] 孤児一時ディレクトリ走査に失敗: {Root}", runtimesRoot);
        }
    }
}
