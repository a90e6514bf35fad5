namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// CUDA ドライバー要件（最小バージョン）を表す静的ヘルパー。
/// </summary>
public static class CudaDriverRequirement
{
    /// <summary>
    /// GPU 学習に必要な最小 CUDA バージョン（12.0）。
    /// major * 1000 + minor * 10 の整数表記で保持する。
    /// </summary>
    public const int DefaultMinimumCudaVersion = 12000;

    /// <summary>
    /// 整数表記の CUDA バージョンを、UI / ログ表示用の "12.2" 形式に整形する。
    /// </summary>
    /// <param name="cudaVersion">整数表記の値（例: 12020）</param>
    public static string Format(int cudaVersion)
    {
        var major = cudaVersion / 1000;
        // For example 12020 gives major 12 and minor 2, shown as "12.2". The last digit is
        // dropped.
        var minor = (cudaVersion % 1000) / 10;
        return $"{major}.{minor}";
    }

    /// <summary>
    /// 検出した CUDA バージョンが GPU 学習要件を満たすかを判定する。
    /// </summary>
    /// <param name="detectedCudaVersion">検出した CUDA バージョン。未検出なら <c>null</c></param>
    /// <param name="minimumCudaVersion">最小要件（既定 <see cref="DefaultMinimumCudaVersion"/>）</param>
    /// <returns>検出値があり、要件以上なら <c>true</c>。それ以外（null / 要件未満）は <c>false</c></returns>
    public static bool IsSatisfied(int? detectedCudaVersion, int minimumCudaVersion)
    {
        // A null detected version always fails.
        return detectedCudaVersion is { } version && version >= minimumCudaVersion;
    }
}
