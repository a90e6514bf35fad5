namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// プラグイン配布物のダウンロード URL ペア（本体 + SHA 検証専用）。
/// </summary>
public sealed record PluginDownloadUrls(string Url, string Sha256Url);
