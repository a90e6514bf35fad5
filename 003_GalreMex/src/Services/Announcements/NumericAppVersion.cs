/*
 * Parses version strings such as "Ver.1.2.3" into two to four non-negative integer parts and
 * orders them numerically.
 */
using System.Globalization;

namespace GalreMex.Services.Announcements;

public readonly struct NumericAppVersion : IComparable<NumericAppVersion>
{
    private readonly int[] _parts;

    private NumericAppVersion(int[] parts)
    {
        _parts = parts;
    }

    public static bool TryParse(string? value, out NumericAppVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value;
        if (normalized.StartsWith("Ver.", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is matched ignoring case and its four characters removed, so "ver.2.0"
            // parses as 2.0.
            normalized = normalized[4..];
        }

        var items = normalized.Split('.');
        if (items.Length is < 2 or > 4)
        {
            return false;
        }

        var parts = new int[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            // NumberStyles.None rejects signs and surrounding spaces, and an empty part from
            // "1..2" or a trailing dot fails too.
            if (items[i].Length == 0
                || !int.TryParse(items[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i])
                || parts[i] < 0)
            {
                return false;
            }
        }

        version = new NumericAppVersion(parts);
        return true;
    }

    public int CompareTo(NumericAppVersion other)
    {
        // A default instance has a null array and compares as if empty, that is, as all zeros.
        var left = _parts ?? Array.Empty<int>();
        var right = other._parts ?? Array.Empty<int>();
        var length = Math.Max(left.Length, right.Length);
        for (var i = 0; i < length; i++)
        {
            // Missing parts count as 0, so 1.2 equals 1.2.0, and parts compare as numbers, so 1.10
            // ranks above 1.9.
            var a = i < left.Length ? left[i] : 0;
            var b = i < right.Length ? right[i] : 0;
            var comparison = a.CompareTo(b);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }
}
