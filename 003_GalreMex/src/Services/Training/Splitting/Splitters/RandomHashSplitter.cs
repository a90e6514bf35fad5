namespace GalreMex.Services.Training.Splitting.Splitters;

/// <summary>
/// レースIDのハッシュによる分割（<see cref="SplitDeterminer"/>）
/// </summary>
public class RandomHashSplitter : ISplitter
{
    public string Id => "random";
}
