namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// GPUプラグインが使用するインストール先・ダウンロード先パスを提供する抽象。
/// </summary>
public interface IGpuPluginPathProvider
{
    /// <summary>指定したランタイム種別のインストール先パスを返す</summary>
    string GetInstallDir(RuntimeKind kind);

    /// <summary>インストール時に使うダウンロード先パスを返す</summary>
    string GetDownloadDir();

    /// <summary>設定されたCUDA Toolkitのインストール先パスを返す</summary>
    string CudaInstallDir { get; }
}
