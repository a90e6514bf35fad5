namespace GalreMex.Services.Training.Models;

/// <summary>TorchSharp学習中の混合精度モード。</summary>
public enum MixedPrecisionMode
{
    Disabled = 0,
    Float16 = 1,
    BFloat16 = 2
}

/// <summary>混合精度モードの拡張メソッドと表示名。</summary>
public static class MixedPrecisionModeExtensions
{
    /// <summary>指定モードがTensor Coreを使うかどうかを返す。</summary>
    public static bool UsesTensorCore(this MixedPrecisionMode mode)
    {
        // Only Disabled counts as full precision; any other defined mode reports Tensor Core use.
        return mode is MixedPrecisionMode.Float16 or MixedPrecisionMode.BFloat16;
    }

    /// <summary>画面表示用の短い名称を返す。</summary>
    public static string GetDisplayName(this MixedPrecisionMode mode)
    {
        // Disabled and any undefined value both display as FP32.
        return mode switch
        {
            MixedPrecisionMode.Float16 => "FP16",
            MixedPrecisionMode.BFloat16 => "BF16",
            _ => "FP32"
        };
    }
}
