/*
 * Turns an integer race date and an hhmm start time into DateTime deadlines, and builds countdown
 * text for the voting screen. ComputeRaceStartTime is ComputeDeadline with zero minutes, so both
 * share the same parsing and the same null results. The formatters take the start time and the
 * current time from the caller, so the class keeps no clock or state.
 */
using System.Globalization;

namespace Nordatra.Ipat;

/// <summary>
/// 設定変更投票実行導線で使う締切計算。
/// レース情報は発走時刻 (hhmm) と締切の分数だけを持つため、
/// これらから締切時刻とカウントダウン表示を作る。
/// </summary>
public static class VotingDeadlineCalculator
{
    /// <summary>確認モーダルを開く直前に締切を再確認する余裕。</summary>
    public static readonly TimeSpan ConfirmationLeadTime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// カウントダウン表示の切り替え位置。発走の<see cref="DisplayDeadlineLeadTime"/>
    /// 前より前は「締切 mm:ss」、それ以降は「締切：発走NN秒前」を表示する。
    /// </summary>
    public static readonly TimeSpan DisplayDeadlineLeadTime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// 開催日 (yyyyMMdd 整数)・発走時刻 (hhmm 整数) から発走時刻を算出する。
    /// hassoTime が 0 以下 (未登録) の場合は null = 判定不能。
    /// </summary>
    public static DateTime? ComputeRaceStartTime(int raceDate, int hassoTime) => ComputeDeadline(raceDate, hassoTime, 0);

    /// <summary>
    /// 開催日 (yyyyMMdd 整数)・発走時刻 (hhmm 整数)・締切の分数 (deadlineMinutes) から、投票を締め切る時刻を算出する。
    /// hassoTime が 0 以下 (未登録)・deadlineMinutes が負・値が不正な場合は null = 判定不能。
    /// </summary>
    public static DateTime? ComputeDeadline(int raceDate, int hassoTime, int deadlineMinutes)
    {
        if (hassoTime <= 0 || deadlineMinutes < 0)
        {
            return null;
        }

        // With hassoTime 1545 and deadlineMinutes 2, hour is 15 and minute is 45, giving 15:43
        // that day; 1575 gives minute 75 and returns null.
        var hour = hassoTime / 100;
        var minute = hassoTime % 100;
        if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
        {
            return null;
        }

        // The integer is parsed through its digit string, so a value with fewer than eight digits
        // fails the exact format.
        if (!DateTime.TryParseExact(raceDate.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return null;
        }

        try
        {
            var raceStart = day.AddHours(hour).AddMinutes(minute);
            return raceStart.AddMinutes(-deadlineMinutes);
        }
        catch (ArgumentOutOfRangeException)
        {
            // AddHours and AddMinutes throw near DateTime's limits; that case becomes null like
            // any other invalid input.
            return null;
        }
    }

    /// <summary>現在時刻が対象時刻に達しているか (過ぎているか)。</summary>
    public static bool IsAtOrPast(DateTime target, DateTime now) => now >= target;

    /// <summary>残り時間を「mm:ss」形式で返す。負の値は 0 として扱う。</summary>
    public static string FormatCountdown(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        // TotalMinutes is truncated rather than wrapped at 60, so 125.7 seconds gives "02:05" and
        // 75 minutes gives "75:00".
        var minutes = (int)remaining.TotalMinutes;
        var seconds = remaining.Seconds;
        return $"{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// 投票画面に表示するカウントダウン文字列。表示のみの目安であり、
    /// 締切判定には使わない。発走の<see cref="DisplayDeadlineLeadTime"/>前より前は
    /// 「締切 mm:ss」(60秒未満は「締切 NN秒」)、それ以降は<c>締切：発走NN秒前</c>を表示する。
    /// 秒数は切り上げる。
    /// </summary>
    public static string FormatVoteCountdown(DateTime raceStartTime, DateTime now)
    {
        // The shown deadline is one minute before the start: with the start at 15:45:00 and now at
        // 15:42:30.4, 89.6 seconds remain, which rounds up to 90 and shows "締切 01:30".
        var toDeadline = raceStartTime - DisplayDeadlineLeadTime - now;
        if (toDeadline > TimeSpan.Zero)
        {
            var seconds = (int)Math.Ceiling(toDeadline.TotalSeconds);
            return seconds < 60
                ? $"締切 {seconds}秒"
                : $"締切 {seconds / 60:D2}:{seconds % 60:D2}";
        }

        // After that point the text counts down to the start instead: at 15:44:20 it shows 40
        // seconds, and once the start has passed it stays at 0.
        var toStart = raceStartTime - now;
        if (toStart < TimeSpan.Zero)
        {
            toStart = TimeSpan.Zero;
        }

        var cutOffSeconds = (int)Math.Ceiling(toStart.TotalSeconds);
        return $"締切：発走{cutOffSeconds}秒前";
    }
}
