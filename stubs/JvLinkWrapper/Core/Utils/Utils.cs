// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using System.Globalization;
using JvLinkWrapper.Models;

namespace JvLinkWrapper.Core.Utils;

/// <summary>レースID・日付キーの変換。レースIDは 年月日(8)+場(2)+回(2)+日(2)+R(2) の16桁。</summary>
public static class RaceIdHelper
{
    /// <summary>日付を yyyyMMdd の整数に。</summary>
    public static int ToDateInt(this DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;

    /// <summary>null なら null、それ以外は yyyyMMdd の整数。</summary>
    public static int? ToDateIntOrNull(this DateTime? date) => date?.ToDateInt();

    /// <summary>日付を速報系のキー (yyyyMMdd) に。</summary>
    public static string ToDateKeyString(this DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>レースIDから速報系のレースキー (16桁) を取り出す。不正な ID は空文字。</summary>
    public static string ExtractRaceKey(string? raceId)
    {
        var id = raceId?.Trim() ?? "";
        if (id.Length < 16 || !id.AsSpan(0, 16).ToString().All(char.IsDigit)) return "";
        var key = id[..16];
        return DateTime.TryParseExact(key[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? key : "";
    }

    /// <summary>レースIDを組み立てる。</summary>
    public static string BuildRaceId(int raceDate, string jyoCd, int kaiji, int nichiji, int raceNum)
        => $"{raceDate:D8}{jyoCd}{kaiji:D2}{nichiji:D2}{raceNum:D2}";
}

/// <summary>発走後に速報成績が届かない (stuck) レース。</summary>
public sealed record StuckRaceResult(string RaceId, string? DataKubun, DateTime PostTime, int MinutesSincePost, bool IsPartialResult);

/// <summary>速報成績の到着状況の判定。</summary>
public static class StuckRaceResultDetector
{
    /// <summary>全馬の着順が揃った (データ区分 5,6,7) か、中止 (9) のレースか。</summary>
    public static bool IsResolved(string? dataKubun) => dataKubun?.Trim() is "5" or "6" or "7" or "9" or "A" or "B";

    /// <summary>発走から minutes 分を過ぎても成績が揃わないレースを返す。</summary>
    public static IReadOnlyList<StuckRaceResult> Detect(IEnumerable<RA?> races, DateTime now, int minutes)
    {
        var list = new List<StuckRaceResult>();
        foreach (var ra in races)
        {
            if (ra == null || IsResolved(ra.DataKubun) || ra.DataKubun?.Trim() == "0") continue;
            if (ra.RaceDate < 10000101 || ra.HassoTime <= 0) continue;
            DateTime post;
            try
            {
                post = new DateTime(ra.RaceDate / 10000, ra.RaceDate / 100 % 100, ra.RaceDate % 100, ra.HassoTime / 100, ra.HassoTime % 100, 0);
            }
            catch (ArgumentOutOfRangeException)
            {
                continue;
            }
            var elapsed = (int)(now - post).TotalMinutes;
            if (elapsed < minutes) continue;
            list.Add(new StuckRaceResult(ra.Id, ra.DataKubun, post, elapsed, ra.DataKubun?.Trim() is "3" or "4"));
        }
        return list;
    }
}

/// <summary>コールバックを呼び出しスレッドでそのまま実行する IProgress。</summary>
public sealed class SynchronousProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public SynchronousProgress(Action<T> handler) => _handler = handler ?? throw new ArgumentNullException(nameof(handler));

    public void Report(T value) => _handler(value);
}
