namespace GalreMex.Services.Training.Splitting;

/// <summary>
/// ISplitterRegistry の実装（DIに登録された分割器をIDで引けるようにする）
/// </summary>
public class SplitterRegistry : ISplitterRegistry
{
    /// <summary>
    /// Keys are splitter Ids with ordinal comparison, which is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, ISplitter> _splitters = new(StringComparer.Ordinal);

    public SplitterRegistry(IEnumerable<ISplitter> splitters)
    {
        ArgumentNullException.ThrowIfNull(splitters);
        foreach (var splitter in splitters)
        {
            // A duplicate Id replaces the earlier splitter, so the last one registered wins.
            _splitters[splitter.Id] = splitter;
        }
    }

    public ISplitter? GetById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        return _splitters.TryGetValue(id, out var splitter) ? splitter : null;
    }
}
