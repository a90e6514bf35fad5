namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// GPU プラグインのインストール先・一時 DL ディレクトリを一元化する静的ユーティリティ。
/// libtorch はユーザーデータ配下の per-runtime フォルダーに置き、絶対パス解決はここに集約する。
/// </summary>
public static class GpuPluginPaths
{
    /// <summary>VERSION.txt のファイル名。</summary>
    public const string VersionFileName = "VERSION.txt";

    /// <summary>
    /// すべてのランタイムが格納される親ディレクトリの絶対パス。
    /// <see cref="Environment.SpecialFolder.LocalApplicationData"/>(<c>%LOCALAPPDATA%</c>)配下の
    /// <c>GalreMex/Plugins/Runtimes</c>。
    /// </summary>
    public static string RuntimesRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreMex",
            "Plugins",
            "Runtimes");

    /// <summary>
    /// ランタイム種別を小文字フォルダー名へ変換する（<c>RuntimeKind.Cpu</c> → <c>"cpu"</c>、
    /// <c>RuntimeKind.Cuda</c> → <c>"cuda"</c>）。未対応の種別は <see cref="ArgumentOutOfRangeException"/>。
    /// </summary>
    public static string DirectoryName(RuntimeKind kind) =>
        kind switch
        {
            RuntimeKind.Cpu => "cpu",
            RuntimeKind.Cuda => "cuda",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未対応の RuntimeKind です。"),
        };

    /// <summary>
    /// 指定ランタイム種別のインストール先ディレクトリの絶対パス。<c>RuntimesRoot</c> + 小文字名。
    /// </summary>
    public static string GetInstallDir(RuntimeKind kind) =>
        Path.Combine(RuntimesRoot, DirectoryName(kind));

    /// <summary>CUDA 向け単一インストール先（後方互換ラッパー。<c>GetInstallDir(RuntimeKind.Cuda)</c>）。</summary>
    public static string CudaInstallDir => GetInstallDir(RuntimeKind.Cuda);

    /// <summary>
    /// 一時 DL 時にアーカイブ・解凍途中物を置く親ディレクトリの絶対パス。
    /// <c>%LOCALAPPDATA%/GalreMex/Plugins/Downloads</c>。
    /// </summary>
    public static string DownloadsRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreMex",
            "Plugins",
            "Downloads");

    /// <summary>
    /// ランタイム種別ごとの代表 DLL のファイル名（<c>torch_cpu.dll</c> または <c>torch_cuda.dll</c>）。
    /// 未対応の種別は <see cref="ArgumentOutOfRangeException"/>。
    /// </summary>
    public static string RepresentativeDll(RuntimeKind kind) =>
        kind switch
        {
            RuntimeKind.Cpu => "torch_cpu.dll",
            RuntimeKind.Cuda => "torch_cuda.dll",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未対応の RuntimeKind です。"),
        };
}
