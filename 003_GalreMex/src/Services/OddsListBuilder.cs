/*
 * Expands one odds record into display rows, one per combination, each holding a combination
 * label, formatted odds and popularity. Every builder returns an empty list for a null record. The
 * horse-number builders walk numbers from 1 up to TorokuTosu, so a count of zero yields no rows,
 * while the frame builder always uses 1 to 8. Odds text comes from the injected display service:
 * single values through FormatOdds, min–max ranges through FormatFukushoOdds, and O6 string odds
 * through FormatOddsFromString.
 */
using JvLinkWrapper.Models;
using GalreMex.ViewModels;

namespace GalreMex.Services;

/// <summary>
/// オッズ種別ごとのOddsDisplayItemリスト生成
/// Legacy LoadAndDisplayOddsの式別切り替え分岐を移植
/// </summary>
public class OddsListBuilder : IOddsListBuilder
{
    /// <summary>
    /// Formatter shared by every builder; it decides how each raw odds value becomes text.
    /// </summary>
    private readonly IOddsDisplayService _oddsDisplayService;

    public OddsListBuilder(IOddsDisplayService oddsDisplayService)
    {
        _oddsDisplayService = oddsDisplayService;
    }

    public IList<OddsDisplayItem> BuildTanshoList(O1 o1)
    {
        var list = new List<OddsDisplayItem>();
        // A null record yields an empty list instead of throwing.
        if (o1 == null) return list;

        int horseCount = o1.TorokuTosu;
        // One row per horse number, labelled with the number alone.
        for (int umaban = 1; umaban <= horseCount; umaban++)
        {
            // Raw odds and popularity are fetched separately per horse number; popularity is
            // passed through unformatted and may be null.
            int? oddsRaw = o1.GetTanshoOddsRaw(umaban);
            int? pop = o1.GetTanshoPopularity(umaban);
            list.Add(new OddsDisplayItem
            {
                Kumiban = umaban.ToString(),
                Odds = _oddsDisplayService.FormatOdds(oddsRaw),
                Popularity = pop
            });
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildFukushoList(O1 o1)
    {
        var list = new List<OddsDisplayItem>();
        if (o1 == null) return list;

        int horseCount = o1.TorokuTosu;
        // Each horse's minimum and maximum odds are joined into one range text, e.g. "1.5〜3.2".
        for (int umaban = 1; umaban <= horseCount; umaban++)
        {
            int? minOddsRaw = o1.GetFukushoMinOddsRaw(umaban);
            int? maxOddsRaw = o1.GetFukushoMaxOddsRaw(umaban);
            int? pop = o1.GetFukushoPopularity(umaban);
            list.Add(new OddsDisplayItem
            {
                Kumiban = umaban.ToString(),
                Odds = _oddsDisplayService.FormatFukushoOdds(minOddsRaw, maxOddsRaw),
                Popularity = pop
            });
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildWakurenList(O1 o1)
    {
        var list = new List<OddsDisplayItem>();
        if (o1 == null) return list;

        // Frame numbers are fixed at 1 to 8 regardless of TorokuTosu; waku2 starts at waku1, so
        // same-frame pairs like "3-3" are included, giving 36 rows.
        for (int waku1 = 1; waku1 <= 8; waku1++)
        {
            for (int waku2 = waku1; waku2 <= 8; waku2++)
            {
                int? oddsRaw = o1.GetWakurenOddsRaw(waku1, waku2);
                int? pop = o1.GetWakurenPopularity(waku1, waku2);
                list.Add(new OddsDisplayItem
                {
                    Kumiban = $"{waku1}-{waku2}",
                    Odds = _oddsDisplayService.FormatOdds(oddsRaw),
                    Popularity = pop
                });
            }
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildUmarenList(O2 o2)
    {
        var list = new List<OddsDisplayItem>();
        if (o2 == null) return list;

        int horseCount = o2.TorokuTosu;
        for (int u1 = 1; u1 <= horseCount; u1++)
        {
            // Starting u2 above u1 lists each unordered pair once, so 18 horses give 18×17/2 = 153
            // rows.
            for (int u2 = u1 + 1; u2 <= horseCount; u2++)
            {
                int? oddsRaw = o2.GetOddsRaw(u1, u2);
                int? pop = o2.GetPopularity(u1, u2);
                list.Add(new OddsDisplayItem
                {
                    Kumiban = $"{u1}-{u2}",
                    Odds = _oddsDisplayService.FormatOdds(oddsRaw),
                    Popularity = pop
                });
            }
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildWideList(O3 o3)
    {
        var list = new List<OddsDisplayItem>();
        if (o3 == null) return list;

        int horseCount = o3.TorokuTosu;
        for (int u1 = 1; u1 <= horseCount; u1++)
        {
            for (int u2 = u1 + 1; u2 <= horseCount; u2++)
            {
                // Pairs are unordered as in BuildUmarenList, but each row shows a min–max range
                // instead of one value.
                int? minOddsRaw = o3.GetMinOddsRaw(u1, u2);
                int? maxOddsRaw = o3.GetMaxOddsRaw(u1, u2);
                int? pop = o3.GetPopularity(u1, u2);
                list.Add(new OddsDisplayItem
                {
                    Kumiban = $"{u1}-{u2}",
                    Odds = _oddsDisplayService.FormatFukushoOdds(minOddsRaw, maxOddsRaw),
                    Popularity = pop
                });
            }
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildUmatanList(O4 o4)
    {
        var list = new List<OddsDisplayItem>();
        if (o4 == null) return list;

        int horseCount = o4.TorokuTosu;
        for (int u1 = 1; u1 <= horseCount; u1++)
        {
            // Both positions run over every horse and only u1 == u2 is skipped, so order matters:
            // 18 horses give 18×17 = 306 rows, labelled with "→".
            for (int u2 = 1; u2 <= horseCount; u2++)
            {
                if (u1 != u2)
                {
                    int? oddsRaw = o4.GetOddsRaw(u1, u2);
                    int? pop = o4.GetPopularity(u1, u2);
                    list.Add(new OddsDisplayItem
                    {
                        Kumiban = $"{u1}→{u2}",
                        Odds = _oddsDisplayService.FormatOdds(oddsRaw),
                        Popularity = pop
                    });
                }
            }
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildSanrenpukuList(O5 o5)
    {
        var list = new List<OddsDisplayItem>();
        if (o5 == null) return list;

        int horseCount = o5.TorokuTosu;
        for (int u1 = 1; u1 <= horseCount; u1++)
        {
            for (int u2 = u1 + 1; u2 <= horseCount; u2++)
            {
                // Strictly rising u1 < u2 < u3 lists each set of three once; 18 horses give 816
                // rows.
                for (int u3 = u2 + 1; u3 <= horseCount; u3++)
                {
                    int? oddsRaw = o5.GetOddsRaw(u1, u2, u3);
                    int? pop = o5.GetPopularity(u1, u2, u3);
                    list.Add(new OddsDisplayItem
                    {
                        Kumiban = $"{u1}-{u2}-{u3}",
                        Odds = _oddsDisplayService.FormatOdds(oddsRaw),
                        Popularity = pop
                    });
                }
            }
        }
        return list;
    }

    public IList<OddsDisplayItem> BuildSanrentanList(O6 o6)
    {
        var list = new List<OddsDisplayItem>();
        if (o6 == null) return list;

        int horseCount = o6.TorokuTosu;
        for (int u1 = 1; u1 <= horseCount; u1++)
        {
            for (int u2 = 1; u2 <= horseCount; u2++)
            {
                if (u1 != u2)
                {
                    for (int u3 = 1; u3 <= horseCount; u3++)
                    {
                        // Every ordered triple of distinct horses is kept, so 18 horses give
                        // 18×17×16 = 4896 rows.
                        if (u3 != u1 && u3 != u2)
                        {
                            // Odds here arrive as text and go through FormatOddsFromString, which
                            // turns any "-" or "*" into 取消.
                            string? oddsStr = o6.GetOddsString(u1, u2, u3);
                            int? pop = o6.GetPopularity(u1, u2, u3);
                            list.Add(new OddsDisplayItem
                            {
                                Kumiban = $"{u1}→{u2}→{u3}",
                                Odds = _oddsDisplayService.FormatOddsFromString(oddsStr),
                                Popularity = pop
                            });
                        }
                    }
                }
            }
        }
        // Every row is built up front, so the list grows with the cube of the field size.
        return list;
    }
}
