// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).

namespace JvLinkWrapper.Models;

/// <summary>タイム差の表示。</summary>
public static class TimeDiffDisplay
{
    /// <summary>0.1秒単位のタイム差を "0.3" / "-0.2" の形に。値が無い・計測不能は空文字。</summary>
    public static string Format(TimeDiffKind kind, int? timeDiff)
    {
        if (kind is TimeDiffKind.None or TimeDiffKind.Unmeasurable || timeDiff == null) return "";
        var v = timeDiff.Value;
        var sign = v < 0 ? "-" : "";
        v = Math.Abs(v);
        return $"{sign}{v / 10}.{v % 10}";
    }
}
