/*
 * Chooses the single track record entry to display.
 */
using GalreMex.Services.Backtest;

namespace GalreMex.Services.TrackRecord;

/// <summary>
/// 画面に出す実績（学習期間外の最新の検証）を選ぶ。
/// </summary>
public static class TrackRecordSelector
{
    /// <summary>
    /// 学習データ境界日より後に始まる期間の実績のうち、最も新しく記録されたものを返す。
    /// 境界日が記録されていない（旧）実績や in-sample の実績は選ばない。無ければ null。
    /// </summary>
    public static TrackRecordEntry? SelectDisplayEntry(IEnumerable<TrackRecordEntry> entries)
    {
        // Entries qualify only when Assess reports Kind None for their training end date and start
        // date. OrderByDescending is stable, so entries with equal RecordedAt keep their input
        // order.
        return entries
            .Where(e => BacktestBoundaryAdvisor.Assess(e.TrainingDataEndDate, e.StartDate).Kind == BacktestBoundaryNoticeKind.None)
            .OrderByDescending(e => e.RecordedAt)
            .FirstOrDefault();
    }
}
