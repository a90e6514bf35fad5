namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// Decides how missing rows inside a window are handled.
/// </summary>
public enum WindowMissingPolicy
{
    /// <summary>欠損行を除外する。かつ count を満たさなければ null。</summary>
    Skip,

    /// <summary>欠損行を 0 とみなす。常に数値が出る。</summary>
    Zero,
}
