namespace GalreMex.Services.Training.Splitting.Splitters;

/// <summary>
/// 時系列分割（開催日の古い順に学習・検証・テストへ割り当てる）。未来の情報で学習しないための既定の分割。
/// </summary>
public class TimeSeriesSplitter : ISplitter
{
    /// <inheritdoc/>
    public string Id => "time-series";
}
