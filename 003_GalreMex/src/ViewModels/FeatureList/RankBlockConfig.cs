/*
 * Settings for a rank block: source column key, ascending order by default, and an output kind.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public class RankBlockConfig
{
    public string SourceColumnKey { get; set; } = string.Empty;
    public bool Ascending { get; set; } = true;
    public RankOutputKind OutputKind { get; set; }
}
