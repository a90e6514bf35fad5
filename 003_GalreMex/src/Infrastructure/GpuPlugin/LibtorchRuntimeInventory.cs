/*
 * Decides whether the libtorch native runtime can run the training feature. It checks each install
 * folder (CUDA and CPU) for VERSION.txt, that kind's representative DLL and torch_cpu.dll, then
 * compares the version with the pack version stamped in the assembly metadata. A startup snapshot,
 * recorded once through SetProcessRuntimeSnapshot before the natives are first touched, is
 * combined with the disk state, so a runtime installed after launch reports RestartRequired
 * instead of Available. The parameterless members read the real install folders and the static
 * snapshot, while the Evaluate overloads take them as arguments. DescribeProblem turns a state
 * into a user message, which LibtorchRuntimeUnavailableException reuses; that exception rejects
 * the Available state.
 */
using System;
using System.IO;
using System.Reflection;

namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// libtorch ネイティブ（CUDA 版 / CPU 版）の配置状況と、学習機能を動かせる状態かの判定を担うユーティリティ。
/// 配置の有無は VERSION.txt、種類ごとの代表 DLL、<see cref="TorchSharpRequiredDll"/> の存在で判定する。
/// 起動時にネイティブを先読みできたかのスナップショットと合わせて「再起動が必要」状態も判定する。
/// </summary>
public static class LibtorchRuntimeInventory
{
    /// <summary>配置済みランタイムの判定に使う代表 DLL。CUDA 版 / CPU 版どちらも torch_cpu.dll。</summary>
    public const string TorchSharpRequiredDll = "torch_cpu.dll";

    /// <summary>
    /// このプロセスが起動時に CUDA / CPU ネイティブを先読みして起動できたかのスナップショット。
    /// 起動経路が最初にネイティブを触る前に記録する。
    /// null はまだ記録されていないこと。
    /// </summary>
    private static bool? _processHasCudaAtStartup;

    /// <summary>
    /// CPU counterpart of the CUDA flag above; both stay null until SetProcessRuntimeSnapshot runs.
    /// </summary>
    private static bool? _processHasCpuAtStartup;

    /// <summary>
    /// ビルドに同梱した libtorch パックの版（アセンブリメタデータ <c>LibtorchPackVersion</c> から読む）。
    /// 配置ランタイムの VERSION.txt と一致しない場合は互換なし扱いにする。
    /// </summary>
    public static string? BuildLibtorchPackVersion { get; } = ReadBuildLibtorchPackVersion();

    /// <summary>
    /// 配置済み CUDA 版がこのビルドの想定版と一致しないときに利用者に示す案内文。
    /// </summary>
    public const string CudaVersionMismatchGuidance = "設定の「GPU / 実行デバイス」タブで「CUDA 版」を選び、「ダウンロード / 更新」を実行して更新し、アプリを再起動してください。";

    /// <summary>
    /// 起動経路が、ネイティブを最初に触れる前に一度だけ呼ぶ。
    /// libtorch CPU/CUDA ネイティブを先読みして起動できたかを記録する。起動後にファイルが増えても変わらない固定値のスナップショットである。
    /// </summary>
    public static void SetProcessRuntimeSnapshot(bool hasCuda, bool hasCpu)
    {
        // Both flags are written together, so once this has run neither is null, and the "not
        // recorded" branches in Evaluate and EvaluateStartupUsability no longer apply.
        _processHasCudaAtStartup = hasCuda;
        _processHasCpuAtStartup = hasCpu;
    }

    /// <summary>
    /// 「このプロセス（<see cref="SetProcessRuntimeSnapshot"/> の記録）がこの種類のネイティブで起動できていたか」。
    /// 起動時のスナップショットが未記録なら null。
    /// </summary>
    public static bool? ProcessCanUseAtStartup(RuntimeKind kind) => EvaluateStartupUsability(
        kind, GpuPluginPaths.GetInstallDir(RuntimeKind.Cuda), GpuPluginPaths.GetInstallDir(RuntimeKind.Cpu),
        BuildLibtorchPackVersion, _processHasCudaAtStartup, _processHasCpuAtStartup);

    /// <summary>
    /// 配置済みの CUDA ネイティブが、このプロセスの起動時には使えなかったが今は使える（=再起動で有効になる）状態か。
    /// 判定は <see cref="EvaluateCudaAwaitingRestart"/>（起動時のスナップショット + 配置の事実から）に委ねる。
    /// </summary>
    public static bool IsCudaAwaitingRestart()
        => EvaluateCudaAwaitingRestart(GpuPluginPaths.GetInstallDir(RuntimeKind.Cuda), BuildLibtorchPackVersion, _processHasCudaAtStartup);

    /// <summary>
    /// 「配置済み CUDA 版が今は使えるが、このプロセスは使えていなかった（＝再起動で有効になる）か」の判定本体
    /// （<see cref="IsCudaAwaitingRestart"/> から配置情報と起動時スナップショットを渡して使う）。
    /// </summary>
    public static bool EvaluateCudaAwaitingRestart(string cudaDir, string expectedVersion, bool? hasCudaAtStartup)
    {
        // Only an explicit false can lead to true. Example: with the snapshot false, a complete
        // CUDA folder whose VERSION.txt reads X and an expected version of X gives true; an
        // expected version of Y gives false; a blank expected version gives true whenever the
        // files are present.
        if (hasCudaAtStartup != false)
        {
            // 未記録か先読みできていた（true）場合は再起動待ちではない。
            return false;
        }

        return IsUsableOnDisk(TryGetVersionUsableForTorchSharp(cudaDir, RuntimeKind.Cuda), expectedVersion);
    }

    /// <summary>
    /// 配置済み CUDA 版がこのビルドの想定版ではないか。
    /// 配置情報とビルドの想定版から <see cref="EvaluateCudaVersionMismatch"/> で判定する。
    /// </summary>
    public static bool IsCudaVersionMismatch()
        => EvaluateCudaVersionMismatch(GpuPluginPaths.GetInstallDir(RuntimeKind.Cuda), BuildLibtorchPackVersion);

    /// <summary>
    /// <see cref="IsCudaVersionMismatch"/> の判定本体（配置情報とビルドの想定版から）。
    /// ビルドの想定版を確定できないなら対象外（false）とする。
    /// </summary>
    public static bool EvaluateCudaVersionMismatch(string cudaDir, string expectedVersion)
    {
        // BuildLibtorchPackVersion is null when the metadata is absent; IsNullOrWhiteSpace covers
        // that case as well as blank values.
        if (string.IsNullOrWhiteSpace(expectedVersion))
        {
            return false;
        }

        var installedCudaVersion = TryGetVersionUsableForTorchSharp(cudaDir, RuntimeKind.Cuda);
        // A missing or incomplete CUDA folder is not a mismatch; only a complete install whose
        // version differs, ignoring case, returns true.
        return installedCudaVersion is not null && !Matches(installedCudaVersion, expectedVersion);
    }

    /// <summary>
    /// 指定した種類（CUDA / CPU）のディレクトリに VERSION.txt と種類ごとの代表 DLL が揃っているときの版。
    /// 揃っていなければ null（VERSION.txt だけ・DLL 不足の破損状態を使用可能として数えない）。
    /// </summary>
    public static string? TryGetUsableVersion(string? dir, RuntimeKind kind)
    {
        // A null, blank or nonexistent folder means not installed, and VERSION.txt is never read.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return null;
        }

        var version = TryReadVersion(dir);
        // An empty or whitespace-only VERSION.txt counts as absent, the same as a missing file or
        // a read error.
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // A folder that has VERSION.txt but lacks the representative DLL returns null, so a partly
        // copied install counts as not installed.
        return HasFile(dir, GpuPluginPaths.RepresentativeDll(kind)) ? version : null;
    }

    /// <summary>
    /// <see cref="TryGetUsableVersion"/> の条件に加え、<see cref="TorchSharpRequiredDll"/> も存在するときの VERSION.txt（満たさないなら null）。
    /// </summary>
    internal static string? TryGetVersionUsableForTorchSharp(string? dir, RuntimeKind kind)
    {
        var version = TryGetUsableVersion(dir, kind);
        if (version is null)
        {
            return null;
        }

        // Checked after the kind-specific DLL, so the folder must contain both files for a version
        // to be returned.
        return HasFile(dir, TorchSharpRequiredDll) ? version : null;
    }

    /// <summary>
    /// インストールディレクトリに指定ファイルがあるかを調べる。例外は握りつぶして false を返す。
    /// </summary>
    private static bool HasFile(string dir, string fileName)
    {
        try
        {
            // Exceptions from Path.Combine or File.Exists, such as invalid path characters, are
            // logged to stderr with only the exception type name and reported as a missing file.
            return File.Exists(Path.Combine(dir, fileName));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LibtorchRuntimeInventory] ファイルの確認に失敗 ({dir} / {fileName}): {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>VERSION.txt の中身（前後空白除去）。無ければ null。</summary>
    public static string? TryReadVersion(string dir)
    {
        try
        {
            var path = Path.Combine(dir, "VERSION.txt");
            // Trim drops surrounding whitespace and line breaks, so a trailing newline in the file
            // does not make Matches fail.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[LibtorchRuntimeInventory] VERSION.txt 読み取り失敗 (" + dir + "): " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>配置状態をまとめて評価する（ダイアログ表示・機能有効化判定の双方がこれを使う）。</summary>
    public static LibtorchRuntimeAvailability Evaluate()
        => Evaluate(GpuPluginPaths.GetInstallDir(RuntimeKind.Cuda), GpuPluginPaths.GetInstallDir(RuntimeKind.Cpu), BuildLibtorchPackVersion, _processHasCudaAtStartup, _processHasCpuAtStartup);

    /// <summary>配置状態を指定ディレクトリで評価する。</summary>
    /// <param name="hasCudaAtStartup">このプロセスが起動時に CUDA ネイティブを先読みして起動できたか（true/false/null=起動経路が未記録の場合）。</param>
    /// <param name="hasCpuAtStartup">このプロセスが起動時に CPU ネイティブを先読みして起動できたか（true/false/null=起動経路が未記録の場合）。</param>
    public static LibtorchRuntimeAvailability Evaluate(string cudaDir, string cpuDir, string expectedVersion, bool? hasCudaAtStartup = null, bool? hasCpuAtStartup = null)
    {
        // States are checked in this order. NotInstalled: neither folder is complete.
        // VersionMismatch: complete folders exist, but none is usable against the expected
        // version. Available: a usable kind exists and either no snapshot was recorded or a usable
        // kind was loaded at startup. Otherwise the result is RestartRequired.
        var cudaInstalled = TryGetVersionUsableForTorchSharp(cudaDir, RuntimeKind.Cuda);
        var cpuInstalled = TryGetVersionUsableForTorchSharp(cpuDir, RuntimeKind.Cpu);

        if (cudaInstalled is null && cpuInstalled is null)
        {
            return LibtorchRuntimeAvailability.NotInstalled;
        }

        var cudaUsable = IsUsableOnDisk(cudaInstalled, expectedVersion);
        var cpuUsable = IsUsableOnDisk(cpuInstalled, expectedVersion);

        if (!cudaUsable && !cpuUsable)
        {
            return LibtorchRuntimeAvailability.VersionMismatch;
        }

        // 起動時スナップショットが無いコンテキストでは再起動を求めない。
        if (hasCudaAtStartup is null && hasCpuAtStartup is null)
        {
            return LibtorchRuntimeAvailability.Available;
        }

        // Example: with CPU usable and hasCpuAtStartup true, the result is Available even if CUDA
        // was added later. With CUDA usable, CPU absent and a snapshot of (false, false), the
        // result is RestartRequired. A null flag alongside a recorded one never equals true here.
        if ((cudaUsable && hasCudaAtStartup == true) || (cpuUsable && hasCpuAtStartup == true))
        {
            return LibtorchRuntimeAvailability.Available;
        }

        return LibtorchRuntimeAvailability.RestartRequired;
    }

    /// <summary>
    /// 1 種類のネイティブについて「このプロセスがこの種類で起動できていたか」を、起動時のスナップショットから評価する。
    /// CUDA は <paramref name="hasCudaAtStartup"/> を返す（未記録なら false）。
    /// CPU は配置状態の評価が RestartRequired でなければ使えるとみなす。
    /// </summary>
    public static bool? EvaluateStartupUsability(
        RuntimeKind kind,
        string? cudaDir,
        string? cpuDir,
        string expectedVersion,
        bool? hasCudaAtStartup,
        bool? hasCpuAtStartup)
    {
        // Returning null rather than false lets callers tell "not recorded" apart from "could not
        // load".
        if (hasCudaAtStartup is null && hasCpuAtStartup is null)
        {
            // 未記録: 起動できたという事実を捏造しない。
            return null;
        }

        if (kind == RuntimeKind.Cuda)
        {
            // For CUDA only the snapshot matters and the disk is never checked; a null CUDA flag
            // alongside a recorded CPU flag becomes false.
            return hasCudaAtStartup ?? false;
        }

        // CPU は配置状態全体の評価が再起動待ちでなければ使えるとみなす。
        var availability = Evaluate(cudaDir, cpuDir, expectedVersion, hasCudaAtStartup, hasCpuAtStartup);
        // Only RestartRequired gives false, so NotInstalled and VersionMismatch both report the
        // CPU as usable here.
        return availability != LibtorchRuntimeAvailability.RestartRequired;
    }

    /// <summary>配置状態を利用者向けの日本語1文の案内にする。使える状態なら null。</summary>
    public static string? DescribeProblem(LibtorchRuntimeAvailability availability) => availability switch
    {
        LibtorchRuntimeAvailability.Available => null,
        LibtorchRuntimeAvailability.VersionMismatch => "配置済みの学習ランタイム (libtorch) がこのバージョンのアプリに対応していません。設定の「GPU / 実行デバイス」タブで「ダウンロード / 更新」を実行して更新し、アプリを再起動してください。",
        LibtorchRuntimeAvailability.RestartRequired => "学習ランタイム (libtorch) の配置は完了しています。アプリを再起動すると有効になります。",
        _ => "学習ランタイム (libtorch) が必要です。設定の「GPU / 実行デバイス」タブから CPU 版または CUDA 版をダウンロードし、アプリを再起動してください。",
    };

    /// <summary>配置済みの版が使える状態か（起動時スナップショットではなく、現在ディスク上にある版だけで判定。想定版が空なら配置されていれば使える）。</summary>
    internal static bool IsUsableOnDisk(string? installedVersion, string expectedVersion)
        => installedVersion is not null && (string.IsNullOrWhiteSpace(expectedVersion) || Matches(installedVersion, expectedVersion));

    /// <summary>配置済み libtorch のバージョンがビルドに同梱した版と一致するか（大文字小文字は無視）。</summary>
    public static bool Matches(string? installedVersion, string expectedVersion)
        => installedVersion is not null && string.Equals(installedVersion, expectedVersion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once through the property initializer. It returns the value of the first
    /// AssemblyMetadata attribute whose key is LibtorchPackVersion; an absent key or any exception
    /// gives null, which the comparison methods treat as no expected version.
    /// </summary>
    private static string? ReadBuildLibtorchPackVersion()
    {
        try
        {
            foreach (var attribute in typeof(LibtorchRuntimeInventory).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false))
            {
                if (attribute is AssemblyMetadataAttribute meta && meta.Key == "LibtorchPackVersion")
                {
                    return meta.Value;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // 読み取りに失敗したら「想定版無し」とみなして続行する。
            Console.Error.WriteLine("[LibtorchRuntimeInventory] LibtorchPackVersion の取得に失敗: " + ex.GetType().Name);
            return null;
        }
    }
}

/// <summary>ランタイムが使えない状態で学習機能（ニューラル）を使おうとしたときの例外。</summary>
public sealed class LibtorchRuntimeUnavailableException : InvalidOperationException
{
    public LibtorchRuntimeUnavailableException(LibtorchRuntimeAvailability availability)
        : base(BuildMessage(availability))
    {
        Availability = availability;
    }

    /// <summary>
    /// Carries the state that caused the failure, so callers can branch on it without parsing the
    /// message.
    /// </summary>
    public LibtorchRuntimeAvailability Availability { get; }

    private static string BuildMessage(LibtorchRuntimeAvailability availability)
    {
        // DescribeProblem returns null only for Available, so constructing the exception with
        // Available throws ArgumentException while the base constructor arguments are built. Any
        // other state gives a fixed prefix followed by that state's guidance sentence.
        var detail = LibtorchRuntimeInventory.DescribeProblem(availability)
            ?? throw new ArgumentException("使えるランタイムがある状態では作れません。", nameof(availability));
        return "このモデル (ニューラルネット) は使えません。" + detail;
    }
}
