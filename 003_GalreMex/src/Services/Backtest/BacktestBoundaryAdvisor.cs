using System.Globalization;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテスト期間とモデルの学習データ期間の関係を示すノーティス。
/// </summary>
public sealed record BacktestBoundaryNotice(BacktestBoundaryNoticeKind Kind, string Message)
{
    /// <summary>表示する注意なし。</summary>
    public static BacktestBoundaryNotice None { get; } = new(BacktestBoundaryNoticeKind.None, string.Empty);
}

/// <summary>
/// モデルの学習データ境界日 (yyyyMMdd) とバックテスト開始日から、in-sample 重複を判定する。
/// </summary>
public static class BacktestBoundaryAdvisor
{
    /// <summary>yyyyMMdd 形式の整数を日付にする（null・不正値は null）。</summary>
    public static DateTime? ParseYyyyMmDd(int? yyyymmdd)
    {
        if (yyyymmdd is not { } value) return null;
        return DateTime.TryParseExact(value.ToString(CultureInfo.InvariantCulture), "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>
    /// 開始日が学習データ境界日以前なら in-sample 重複、境界が不明なら不明を返す。
    /// 開始日が未指定（全期間）の場合は学習期間を含むため重複とみなす。
    /// </summary>
    public static BacktestBoundaryNotice Assess(int? trainingDataEndDate, DateTime? startDate)
    {
        var boundary = ParseYyyyMmDd(trainingDataEndDate);
        if (boundary is null)
        {
            return new BacktestBoundaryNotice(
                BacktestBoundaryNoticeKind.UnknownBoundary,
                "このモデルには学習データの境界日が記録されていません。検証期間が学習期間と重なっていないか確認してください。");
        }

        if (startDate is null || startDate.Value.Date <= boundary.Value)
        {
            return new BacktestBoundaryNotice(
                BacktestBoundaryNoticeKind.InSampleOverlap,
                $"検証期間が学習データ期間（{boundary.Value:yyyy/MM/dd} まで）と重なっています。結果は楽観的になります。"
                + $"{boundary.Value.AddDays(1):yyyy/MM/dd} 以降を指定してください。");
        }

        return BacktestBoundaryNotice.None;
    }
}
