/*
 * Ways a series of values is reduced to a single number.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public enum ReducerKind
{
    Mean,
    Min,
    Max,
    Last,
    Sum,
    Slope,
}
