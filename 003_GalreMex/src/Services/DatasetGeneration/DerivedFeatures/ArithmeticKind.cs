/*
 * Selects how an arithmetic derived feature combines its two operands.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public enum ArithmeticKind
{
    /// <summary>Numerator − Denominator（各軸の近似偏差値に適用）。</summary>
    Subtract,

    /// <summary>Numerator + Denominator（タイム指数等の物差しと近似偏差値を統合する）。</summary>
    Add,
}
