/*
 * The operator kinds a derived feature spec can use.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public enum DerivedFeatureOperator
{
    Window,
    Ratio,
    Rank,
    Aggregate,
    Change,
    Arithmetic,
}
