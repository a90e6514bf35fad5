/*
 * Locates stat.ini in a directory, reads it whole and parses it into an IpatStat, or deletes it.
 * Parse scans the lines once and collects key=value pairs only while inside a [stat] section. It
 * then converts the known keys into nullable values. Read and delete failures never throw: reading
 * yields null and deleting yields false.
 */
using System.Globalization;

namespace Nordatra.Ipat;

/// <summary>
/// stat.ini のうち投票可能残高に使う取扱い枠だけを読む。
/// 未取得状態を誤った残高として扱わないよう、ファイルや [stat] セクションが無い場合は null を返す。
/// </summary>
internal static class IpatStatIni
{
    internal const string FileName = "stat.ini";

    internal static IpatStat? TryReadFile(string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            return File.Exists(path)
                ? Parse(File.ReadAllLines(path))
                : null;
        }
        catch
        {
            // Any exception, including the file vanishing between the existence check and the
            // read, gives the same null as a missing file.
            return null;
        }
    }

    internal static bool TryDeleteFile(string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // A file that was already absent also counts as success; only an exception yields
            // false.
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static IpatStat? Parse(IReadOnlyList<string> lines)
    {
        // Keys match case-insensitively, so "DATE" finds "date", and a repeated key keeps its last
        // value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inStatSection = false;
        var hasStatSection = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                // Any other header stops collection, and a later [stat] header resumes it into the
                // same dictionary. Once a [stat] header is seen, an empty section still returns an
                // IpatStat with every field null.
                inStatSection = string.Equals(line, "[stat]", StringComparison.OrdinalIgnoreCase);
                hasStatSection |= inStatSection;
                continue;
            }

            if (!inStatSection)
            {
                continue;
            }

            var separator = line.IndexOf('=');
            // Lines without '=' or starting with it are skipped. Only the first '=' splits, so
            // "k=a=b" stores the value "a=b".
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            values[key] = value;
        }

        if (!hasStatSection)
        {
            return null;
        }

        return new IpatStat
        {
            QueriedAt = ParseDateTime(Get(values, "date"), Get(values, "time")),
            TotalVoteAmount = ParseDecimal(Get(values, "total_vote_amount")),
            TotalRepayment = ParseDecimal(Get(values, "total_repayment")),
            DailyVoteAmount = ParseDecimal(Get(values, "daily_vote_amount")),
            DailyRepayment = ParseDecimal(Get(values, "daily_repayment")),
            LimitVoteAmount = ParseDecimal(Get(values, "limit_vote_amount")),
            LimitVoteCount = ParseInt(Get(values, "limit_vote_count"))
        };
    }

    private static string? Get(Dictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value : null;
    }

    private static DateTime? ParseDateTime(string? date, string? time)
    {
        if (string.IsNullOrWhiteSpace(date) || string.IsNullOrWhiteSpace(time))
        {
            return null;
        }

        // Both parts must be present and match the pattern exactly; a one-digit month, for
        // example, gives null. The result has DateTimeKind.Unspecified.
        return DateTime.TryParseExact(
            $"{date} {time}",
            "yyyy/MM/dd HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var result)
            ? result
            : null;
    }

    private static decimal? ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // No thousands separator or exponent is allowed: "-12.5" parses, but "1,000" gives null.
        return decimal.TryParse(
            value,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out var result)
            ? result
            : null;
    }

    private static int? ParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // NumberStyles.Integer allows surrounding whitespace and a sign but no decimal point, so
        // "10.0" gives null.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }
}
