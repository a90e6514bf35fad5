// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using System.Text;

namespace JvLinkWrapper.Models;

/// <summary>騎手名の比較用正規化（全角・半角空白と見習記号を除く）。</summary>
public static class JockeyNameNormalizer
{
    public static string Normalize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (var c in name.Normalize(NormalizationForm.FormKC))
        {
            if (char.IsWhiteSpace(c) || c is '☆' or '△' or '▲' or '◇' or '★') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }
}

/// <summary>WF から WIN5 対象レースを導く。</summary>
public static class Win5Races
{
    public static IReadOnlyList<Win5Race> Parse(WF wf)
    {
        if (string.IsNullOrWhiteSpace(wf.RaceIds)) return Array.Empty<Win5Race>();
        return wf.RaceIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((id, i) => new Win5Race { RaceIndex = i + 1, RaceId = id })
            .ToList();
    }
}

/// <summary>レースの取得可能状況。</summary>
public sealed class RaceAvailability
{
    public bool IsCancelled { get; init; }
    public bool HasHorseWeight { get; init; }
    public bool HasOdds { get; init; }
}

/// <summary>データ区分から、どの項目が提供済みかを判定する。</summary>
public static class DataKubunExtensions
{
    /// <summary>本賞金が入っている（全馬の着順が出た速報成績 5・6、または確定成績 7）か。</summary>
    public static bool IsHonsyokinProvided(this string? dataKubun) => dataKubun?.Trim() is "5" or "6" or "7";

    /// <summary>付加賞金が入っている（確定成績 7）か。</summary>
    public static bool IsFukasyokinProvided(this string? dataKubun) => dataKubun?.Trim() is "7";
}
