/*
 * Settings for an Aggregate spec: the source column, its scope and the reducer applied across a
 * race.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    public class AggregateBlockConfig
    {
        public string SourceColumnKey { get; set; } = string.Empty;
        public AggregateScope Scope { get; set; }
        public ReducerKind Reducer { get; set; }
    }
}
