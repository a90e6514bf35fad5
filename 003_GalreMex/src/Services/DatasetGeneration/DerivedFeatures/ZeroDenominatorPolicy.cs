namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// Decides what is output when the denominator is zero.
/// </summary>
public enum ZeroDenominatorPolicy
{
    /// <summary>null を出す。</summary>
    Null,

    /// <summary>0 を出す。</summary>
    Zero,

    /// <summary>出力しない。</summary>
    Skip,
}
