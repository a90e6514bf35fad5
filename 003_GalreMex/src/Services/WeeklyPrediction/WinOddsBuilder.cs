using JvLinkWrapper.Models;

namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// 単勝オッズの解釈を一箇所に集約します。
/// </summary>
/// <remarks>
/// O1 レコード（公式単勝オッズ）を優先し、取得できない場合は
/// SE レコードの 10 倍値オッズ（SE.Odds）から生成します。
/// </remarks>
internal static class WinOddsBuilder
{
    /// <summary>
    /// O1 レコード（公式単勝オッズ）から解釈します。
    /// </summary>
    public static Dictionary<int, decimal> FromO1(O1? o1)
    {
        var result = new Dictionary<int, decimal>();
        if (o1 == null) return result;
        // Horse numbers run from 1 to TorokuTosu. A count of zero or less gives an empty result.
        for (int uma = 1; uma <= o1.TorokuTosu; uma++)
        {
            int? raw = o1.GetTanshoOddsRaw(uma);
            // Only positive raw values below 2147483643 are kept. Raw values are tenfold, so 55
            // becomes 5.5.
            if (raw.HasValue && raw.Value > 0 && raw.Value < 2147483643)
                result[uma] = raw.Value / 10m;
        }
        return result;
    }

    /// <summary>
    /// SE レコードのオッズから生成します。
    /// O1 レコードが取得できないケースへのフォールバックに利用します。
    /// SE.Odds も 10 倍値なので同じ換算を使います。
    /// </summary>
    public static Dictionary<int, decimal> FromHorses(IReadOnlyList<SE>? horses)
    {
        var result = new Dictionary<int, decimal>();
        if (horses == null) return result;
        foreach (var se in horses)
        {
            // Entries without a positive horse number or positive odds are skipped. If a horse
            // number repeats, the last entry wins.
            if (se.Umaban > 0 && se.Odds > 0)
                result[se.Umaban] = se.Odds / 10m;
        }
        return result;
    }

    /// <summary>
    /// O1 を優先して解釈し、なければ SE のオッズへフォールバックします。
    /// </summary>
    public static Dictionary<int, decimal> Resolve(O1? o1, IReadOnlyList<SE>? horses)
    {
        var result = FromO1(o1);
        // The O1 result is used whenever it has at least one horse. SE odds are never merged into
        // it.
        return result.Count > 0 ? result : FromHorses(horses);
    }
}
