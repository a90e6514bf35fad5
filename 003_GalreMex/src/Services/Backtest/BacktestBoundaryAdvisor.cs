/*
 * Compares a model's training-data end date with a backtest start date and returns a warning. A
 * missing or invalid end date gives UnknownBoundary. A start on or before that date gives
 * InSampleOverlap. Otherwise it gives None.
 */
using System.Globalization;

namespace GalreMex.Services.Backtest;

/// <summary>バックテスト期間と学習データ期間の関係の案内。</summary>
public readonly record struct BacktestBoundaryNotice(BacktestBoundaryNoticeKind Kind, string Message)
{
    /// <summary>案内なし。</summary>
    public static BacktestBoundaryNotice None => new(BacktestBoundaryNoticeKind.None, string.Empty);
}

/// <summary>モデルの学習データ境界とバックテスト開始日から案内を決める。</summary>
public static class BacktestBoundaryAdvisor
{
    /// <summary>yyyyMMdd の整数を日付にする。不正・未記録なら null。</summary>
    public static DateTime? ParseYyyyMmDd(int? value) =>
        value is int v && DateTime.TryParseExact(
            v.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>学習データの最終日とバックテスト開始日から案内を返す。</summary>
    public static BacktestBoundaryNotice Assess(int? trainingDataEndDate, DateTime? startDate)
    {
        // ParseYyyyMmDd needs an exact eight-digit yyyyMMdd value. A null, a short number or an
        // impossible date such as month 13 all become null here.
        var boundary = ParseYyyyMmDd(trainingDataEndDate);
        if (boundary is null)
        {
            return new(BacktestBoundaryNoticeKind.UnknownBoundary,
                "このモデルは学習データの期間が記録されていません。学習に使った期間と重なると成績が良く見えることがあります。");
        }

        // Only the dates are compared, so a start on the boundary day counts as overlap. A null
        // start date skips the check and returns None.
        if (startDate is DateTime start && start.Date <= boundary.Value.Date)
        {
            return new(BacktestBoundaryNoticeKind.InSampleOverlap,
                $"指定期間が学習データ期間 ({boundary.Value:yyyy/MM/dd} まで) と重なっています (in-sample)。結果は楽観的になります。");
        }

        return BacktestBoundaryNotice.None;
    }
}
