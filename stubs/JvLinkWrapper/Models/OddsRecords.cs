// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Odds records (O1-O6). Each keeps the odds block as JV-Link's fixed-width text; the getters parse it.
namespace JvLinkWrapper.Models;

/// <summary>オッズレコード共通部。Id = レースID（最新の発表で上書きされる）。</summary>
public abstract class OddsRecordBase : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    /// <summary>発表月日時分 (MMddhhmm)。</summary>
    public string? HappyoTime { get; set; }
    public int TorokuTosu { get; set; }
    public int SyussoTosu { get; set; }

    /// <summary>取消 (空白)。</summary>
    public const int Scratched = 2147483646;
    /// <summary>発売前・発売なし (ハイフン)。</summary>
    public const int NotSold = 2147483645;
    /// <summary>特払 (アスタリスク)。</summary>
    public const int SpecialPayout = 2147483644;
    /// <summary>返還 (ゼロ)。</summary>
    public const int Refund = 2147483643;

    /// <summary>固定長ブロックから、組番が一致する項目を探す。</summary>
    protected static string? FindEntry(string? block, int entryLength, string kumiban)
    {
        if (string.IsNullOrEmpty(block)) return null;
        for (var pos = 0; pos + entryLength <= block.Length; pos += entryLength)
        {
            if (string.CompareOrdinal(block, pos, kumiban, 0, kumiban.Length) == 0)
                return block.Substring(pos, entryLength);
        }
        return null;
    }

    /// <summary>オッズ文字列を 10倍値の整数へ（空白・ハイフン・アスタリスク・ゼロは番兵値）。</summary>
    protected static int? ParseOdds(string? s)
    {
        if (s == null) return null;
        if (s.Trim().Length == 0) return Scratched;
        if (s.All(c => c == '-')) return NotSold;
        if (s.All(c => c == '*')) return SpecialPayout;
        if (s.All(c => c == '0')) return Refund;
        return int.TryParse(s.Trim(), out var v) ? v : null;
    }

    /// <summary>人気文字列を整数へ（数値でなければ null）。</summary>
    protected static int? ParsePopularity(string? s)
        => s != null && int.TryParse(s.Trim(), out var v) && v > 0 ? v : null;

    protected static string K2(int a) => a.ToString("D2");
    protected static string K4(int a, int b) => a.ToString("D2") + b.ToString("D2");
    protected static string K6(int a, int b, int c) => a.ToString("D2") + b.ToString("D2") + c.ToString("D2");
}

/// <summary>単勝・複勝・枠連オッズ (O1)。</summary>
public class O1 : OddsRecordBase
{
    /// <summary>発売フラグ (7 = 発売中)。</summary>
    public string? HatsubaiTansyo { get; set; }
    public string? HatsubaiFukusyo { get; set; }
    public string? HatsubaiWakuren { get; set; }
    /// <summary>複勝着払キー (払戻対象の着順: "3" = 3着まで、"2" = 2着まで)。</summary>
    public string? FukusyoChakubarai { get; set; }
    /// <summary>単勝: 28頭 × (馬番2 + オッズ4 + 人気2)。</summary>
    public string? OddsTansyo { get; set; }
    /// <summary>複勝: 28頭 × (馬番2 + 最低オッズ4 + 最高オッズ4 + 人気2)。</summary>
    public string? OddsFukusyo { get; set; }
    /// <summary>枠連: 36組 × (組番2 + オッズ5 + 人気2)。</summary>
    public string? OddsWakuren { get; set; }

    public int? GetTanshoOddsRaw(int umaban) => ParseOdds(FindEntry(OddsTansyo, 8, K2(umaban))?.Substring(2, 4));
    public int? GetTanshoPopularity(int umaban) => ParsePopularity(FindEntry(OddsTansyo, 8, K2(umaban))?.Substring(6, 2));
    public int? GetFukushoMinOddsRaw(int umaban) => ParseOdds(FindEntry(OddsFukusyo, 12, K2(umaban))?.Substring(2, 4));
    public int? GetFukushoMaxOddsRaw(int umaban) => ParseOdds(FindEntry(OddsFukusyo, 12, K2(umaban))?.Substring(6, 4));
    public int? GetFukushoPopularity(int umaban) => ParsePopularity(FindEntry(OddsFukusyo, 12, K2(umaban))?.Substring(10, 2));
    public int? GetWakurenOddsRaw(int waku1, int waku2) => ParseOdds(FindEntry(OddsWakuren, 9, $"{Math.Min(waku1, waku2)}{Math.Max(waku1, waku2)}")?.Substring(2, 5));
    public int? GetWakurenPopularity(int waku1, int waku2) => ParsePopularity(FindEntry(OddsWakuren, 9, $"{Math.Min(waku1, waku2)}{Math.Max(waku1, waku2)}")?.Substring(7, 2));
}

/// <summary>馬連オッズ (O2): 153組 × (組番4 + オッズ6 + 人気3)。</summary>
public class O2 : OddsRecordBase
{
    public string? OddsUmaren { get; set; }
    public int? GetOddsRaw(int u1, int u2) => ParseOdds(FindEntry(OddsUmaren, 13, K4(Math.Min(u1, u2), Math.Max(u1, u2)))?.Substring(4, 6));
    public int? GetPopularity(int u1, int u2) => ParsePopularity(FindEntry(OddsUmaren, 13, K4(Math.Min(u1, u2), Math.Max(u1, u2)))?.Substring(10, 3));
}

/// <summary>ワイドオッズ (O3): 153組 × (組番4 + 最低オッズ5 + 最高オッズ5 + 人気3)。</summary>
public class O3 : OddsRecordBase
{
    /// <summary>ワイド発売フラグ (7 = 発売中)。</summary>
    public string? HatsubaiWide { get; set; }
    public string? OddsWide { get; set; }
    public int? GetMinOddsRaw(int u1, int u2) => ParseOdds(FindEntry(OddsWide, 17, K4(Math.Min(u1, u2), Math.Max(u1, u2)))?.Substring(4, 5));
    public int? GetMaxOddsRaw(int u1, int u2) => ParseOdds(FindEntry(OddsWide, 17, K4(Math.Min(u1, u2), Math.Max(u1, u2)))?.Substring(9, 5));
    public int? GetPopularity(int u1, int u2) => ParsePopularity(FindEntry(OddsWide, 17, K4(Math.Min(u1, u2), Math.Max(u1, u2)))?.Substring(14, 3));
}

/// <summary>馬単オッズ (O4): 306組 × (組番4 + オッズ6 + 人気3)。</summary>
public class O4 : OddsRecordBase
{
    public string? OddsUmatan { get; set; }
    public int? GetOddsRaw(int first, int second) => ParseOdds(FindEntry(OddsUmatan, 13, K4(first, second))?.Substring(4, 6));
    public int? GetPopularity(int first, int second) => ParsePopularity(FindEntry(OddsUmatan, 13, K4(first, second))?.Substring(10, 3));
}

/// <summary>3連複オッズ (O5): 816組 × (組番6 + オッズ6 + 人気3)。</summary>
public class O5 : OddsRecordBase
{
    public string? OddsSanrenpuku { get; set; }

    private static string Sorted(int a, int b, int c)
    {
        var x = new[] { a, b, c };
        Array.Sort(x);
        return K6(x[0], x[1], x[2]);
    }

    public int? GetOddsRaw(int u1, int u2, int u3) => ParseOdds(FindEntry(OddsSanrenpuku, 15, Sorted(u1, u2, u3))?.Substring(6, 6));
    public int? GetPopularity(int u1, int u2, int u3) => ParsePopularity(FindEntry(OddsSanrenpuku, 15, Sorted(u1, u2, u3))?.Substring(12, 3));
}

/// <summary>3連単オッズ (O6): 4896組 × (組番6 + オッズ7 + 人気4)。</summary>
public class O6 : OddsRecordBase
{
    public string? OddsSanrentan { get; set; }
    /// <summary>生のオッズ文字列 (7桁)。組が無ければ null。</summary>
    public string? GetOddsString(int first, int second, int third) => FindEntry(OddsSanrentan, 17, K6(first, second, third))?.Substring(6, 7);
    public int? GetPopularity(int first, int second, int third) => ParsePopularity(FindEntry(OddsSanrentan, 17, K6(first, second, third))?.Substring(13, 4));
}
