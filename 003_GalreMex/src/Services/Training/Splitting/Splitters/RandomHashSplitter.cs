namespace GalreMex.Services.Training.Splitting.Splitters;

/// <summary>
/// ランダム分割（レースIDとシードのハッシュで割り当てる。同じレースの行は同じ分割に入る）。
/// 割り当ては <see cref="SplitDeterminer"/> で決める。
/// </summary>
public class RandomHashSplitter : ISplitter
{
    /// <inheritdoc/>
    public string Id => "random";
}
