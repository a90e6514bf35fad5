/*
 * Formats a furlong time stored in tenths of a second as seconds text.
 */
using JvLinkWrapper.Models;

namespace Nordatra.WpfFoundation.Formatting;

/// <summary>ハロンタイム（上がり 3F・4F）の表示。</summary>
public static class HaronTimeDisplay
{
    /// <summary>
    /// 0.1 秒単位のハロンタイムを「34.5」の形にする。値がない・計測不能は「-」。
    /// </summary>
    public static string Format(HaronTimeKind kind, int? value)
    {
        if (kind is HaronTimeKind.None or HaronTimeKind.Unmeasurable || value is not > 0)
        {
            return "-";
        }

        // Integer division and remainder split off the tenths: 345 gives "34.5" and 7 gives "0.7".
        return $"{value.Value / 10}.{value.Value % 10}";
    }
}
