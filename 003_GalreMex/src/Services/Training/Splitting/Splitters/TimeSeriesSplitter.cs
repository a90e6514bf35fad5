/*
 * Identifies the date-ordered splitter to the registry by its id.
 */
namespace GalreMex.Services.Training.Splitting.Splitters;

/// <summary>
/// 時系列分割（日付の古い順に訓練→検証→テスト）
/// </summary>
public class TimeSeriesSplitter : ISplitter
{
    public string Id => "time-series";
}
