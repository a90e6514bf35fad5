/*
 * Group over which an aggregate is computed; Race is the only scope.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public enum AggregateScope
{
    Race,
}
