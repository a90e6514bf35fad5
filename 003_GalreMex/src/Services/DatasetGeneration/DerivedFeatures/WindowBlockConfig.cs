/*
 * Settings for a rolling window over a source column, with a reducer and a missing-value policy.
 * The window size defaults to three.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public class WindowBlockConfig
{
    public string SourceColumnKey { get; set; } = string.Empty;
    public int WindowSize { get; set; } = 3;
    public ReducerKind Reducer { get; set; }
    public WindowMissingPolicy MissingPolicy { get; set; }
}
