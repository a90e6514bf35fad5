/*
 * Settings for a ratio feature. They name the numerator column, an optional denominator column or
 * race aggregate, and how a zero denominator is handled.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public class RatioBlockConfig
{
    public string NumeratorColumnKey { get; set; } = string.Empty;
    public string? DenominatorColumnKey { get; set; }
    public ReducerKind? DenominatorRaceAggregate { get; set; }
    public ZeroDenominatorPolicy ZeroDenominatorPolicy { get; set; }
}
