namespace GalreMex;

/// <summary>
/// 推論計算デバイスのモード指定
/// </summary>
public enum DeviceMode
{
    /// <summary>
    /// GPU 優先モード。CUDA backend がインストールされていれば CUDA を使用する。
    /// </summary>
    Auto = 0,

    /// <summary>CPU 固定。CUDA backend がインストールされていても libtorch-cpu を使用する。</summary>
    Cpu = 1,

    /// <summary>GPU 固定。</summary>
    Gpu = 2,
}
