/*
 * Turns an O1 odds record into per-horse-number tables of win and place odds. It also turns a
 * place payout string into a table of payout amounts for each horse number. Invalid entries are
 * left out rather than stored as zero.
 */
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Models;
using GalreMex.Services.WeeklyPrediction;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテスト入力用に、O1 オッズと HR 複勝払戻を馬番ごとの表にする。
/// </summary>
internal static class BacktestOddsCollector
{
    /// <summary>
    /// 単勝オッズ・複勝オッズ下限・上限（倍率、馬番 → オッズ）。取消・発売なし等の無効値は含めない。
    /// </summary>
    public static (Dictionary<int, decimal> WinOdds, Dictionary<int, decimal> PlaceOddsMin, Dictionary<int, decimal> PlaceOddsMax)
        CollectOdds(O1 o1)
    {
        var placeMin = new Dictionary<int, decimal>();
        var placeMax = new Dictionary<int, decimal>();
        // Horse numbers run from 1 to the registered count, and each place bound is added only
        // when its raw value converts.
        for (int umaban = 1; umaban <= o1.TorokuTosu; umaban++)
        {
            // Raw 35 becomes 3.5. Null, zero, negative values and the sentinel range return null,
            // so that horse is absent from the table.
            if (ToOdds(o1.GetFukushoMinOddsRaw(umaban)) is { } min) placeMin[umaban] = min;
            if (ToOdds(o1.GetFukushoMaxOddsRaw(umaban)) is { } max) placeMax[umaban] = max;
        }
        // Win odds come from WinOddsBuilder rather than from ToOdds.
        return (WinOddsBuilder.FromO1(o1), placeMin, placeMax);
    }

    /// <summary>
    /// 複勝払戻金（馬番 → 100円あたりの払戻金）。有効な払戻だけを含める。
    /// </summary>
    public static Dictionary<int, int> CollectPlacePayouts(string? payoutFukusyo)
    {
        var result = new Dictionary<int, int>();
        foreach (var item in PayoutParser.ParseFukusyo(payoutFukusyo))
        {
            // Invalid items and non-numeric Kumiban values are skipped. A repeated horse number
            // keeps the last amount.
            if (item.IsValid && int.TryParse(item.Kumiban, out var umaban))
            {
                result[umaban] = item.Amount;
            }
        }
        return result;
    }

    // Raw odds are tenfold; the sentinels for scratched / not sold / special payout / refund
    // start at 2147483643.
    private static decimal? ToOdds(int? raw)
        => raw is > 0 and < 2147483643 ? raw.Value / 10m : null;
}
