/*
 * Turns one BetResult into an immutable row for the bet list, copying its raw values and producing
 * fixed-format display strings from them. Date, track name and race number come from positions in
 * the race id, and ids shorter than 16 characters fall back to "-" and 0. CreateFromBetResults
 * numbers the rows from 1 in input order.
 */
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.ModelConfig;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// 賭け結果表示アイテム（表示用）
/// </summary>
public class BetResultDisplayItem
{
    public int Index { get; }
    public string DateDisplay { get; }
    public string TrackName { get; }
    public int RaceNumber { get; }
    public string BetTypeDisplay { get; }
    public string Target { get; }
    public decimal WinOdds { get; }
    public string WinOddsDisplay { get; }
    public decimal PlaceOddsMin { get; }
    public string PlaceOddsDisplay { get; }
    public double Probability { get; }
    public string ProbabilityDisplay { get; }
    public decimal ExpectedValue { get; }
    public string ExpectedValueDisplay { get; }
    public decimal BetAmount { get; }
    public string BetAmountDisplay { get; }
    public decimal ReturnAmount { get; }
    public string ReturnAmountDisplay { get; }
    public string ProfitDisplay { get; }
    public decimal CumulativeBalance { get; }
    public string CumulativeBalanceDisplay { get; }
    public bool IsHit { get; }
    public decimal Profit { get; }
    public string StrategyDisplay { get; }
    public string RaceId { get; }
    public string StrategyId { get; }

    /// <summary>
    /// All values are copied and formatted once here; the item never refers back to betResult
    /// afterwards.
    /// </summary>
    public BetResultDisplayItem(BetResult betResult, int index)
    {
        Index = index;
        IsHit = betResult.IsHit;
        Profit = betResult.Profit;
        Target = betResult.Target;
        BetTypeDisplay = betResult.BetType.ToDisplayName();
        StrategyDisplay = betResult.StrategyDisplayName;
        RaceId = betResult.RaceId;
        StrategyId = betResult.StrategyId;
        WinOdds = betResult.Odds;
        PlaceOddsMin = betResult.PlaceOddsMin;
        Probability = betResult.Probability;
        ExpectedValue = betResult.ExpectedValue;
        BetAmount = betResult.BetAmount;
        ReturnAmount = betResult.ReturnAmount;
        CumulativeBalance = betResult.CumulativeBalance;

        // The odds and place-odds formatters right-align numbers to width 5, and their
        // placeholders have the same width, so a column of rows lines up in a monospaced font.
        WinOddsDisplay = FormatOdds(betResult.Odds);
        PlaceOddsDisplay = FormatPlaceOdds(betResult.PlaceOddsMin, betResult.PlaceOddsMax);
        ProbabilityDisplay = FormatProbability(betResult.Probability);
        ExpectedValueDisplay = FormatExpectedValue(betResult.ExpectedValue);
        BetAmountDisplay = $"{betResult.BetAmount:N0}円";
        ReturnAmountDisplay = $"{betResult.ReturnAmount:N0}円";
        // A zero profit gets the plus sign too and shows as "+0円", while a negative value keeps
        // its own minus sign, e.g. -300 gives "-300円".
        ProfitDisplay = betResult.Profit >= 0 ? $"+{betResult.Profit:N0}円" : $"{betResult.Profit:N0}円";
        CumulativeBalanceDisplay = $"{betResult.CumulativeBalance:N0}円";

        // A null race id is treated as empty, which falls through to the placeholder branch below.
        var raceId = betResult.RaceId ?? string.Empty;
        // Only the length is checked; month and day are copied as raw two-character text and are
        // not validated as a date.
        if (raceId.Length >= 16)
        {
            // raceID: yyyyMMdd + jyoCD(2) + kaisai(2) + nichi(2) + raceNum(2)
            // [0..3]=yyyy, [4..5]=MM, [6..7]=dd, [8..9]=jyoCD, [10..11]=kaisai, [12..13]=nichi, [14..15]=raceNum
            var month = raceId.Substring(4, 2);
            var day = raceId.Substring(6, 2);
            DateDisplay = $"{month}/{day}";

            var jyoCD = raceId.Substring(8, 2);
            TrackName = RaceDataCodeConverter.GetJyoText(jyoCD);

            // A race number segment that is not numeric becomes 0 instead of throwing.
            if (int.TryParse(raceId.Substring(14, 2), out var raceNum))
            {
                RaceNumber = raceNum;
            }
            else
            {
                RaceNumber = 0;
            }
        }
        else
        {
            DateDisplay = "-";
            TrackName = "-";
            RaceNumber = 0;
        }
    }

    /// <summary>
    /// 賭け結果リストから表示アイテムリストを作成
    /// </summary>
    public static List<BetResultDisplayItem> CreateFromBetResults(IEnumerable<BetResult> betResults)
    {
        // Index follows enumeration order and starts at 1, e.g. three bets yield indices 1, 2 and
        // 3.
        var items = new List<BetResultDisplayItem>();
        var index = 1;
        foreach (var betResult in betResults)
        {
            items.Add(new BetResultDisplayItem(betResult, index++));
        }

        return items;
    }

    private static string FormatOdds(decimal odds)
    {
        if (odds <= 0)
        {
            return "    -";
        }

        // Width 5 with one decimal, e.g. 3.2 gives "  3.2" and 12.5 gives " 12.5".
        return $"{odds,5:F1}";
    }

    private static string FormatPlaceOdds(decimal min, decimal max)
    {
        // If either bound is zero or negative, the whole range is shown as a placeholder rather
        // than printing one side alone.
        if (min <= 0 || max <= 0)
        {
            return "    - -    -";
        }

        return $"{min,5:F1} -{max,5:F1}";
    }

    private static string FormatProbability(double probability)
    {
        if (probability <= 0)
        {
            return "  - %";
        }

        // The value is treated as a fraction and scaled to percent, e.g. 0.253 gives " 25.3%".
        return $"{probability * 100,5:F1}%";
    }

    private static string FormatExpectedValue(decimal expectedValue)
    {
        // Zero and negative expected values both show as the placeholder.
        if (expectedValue <= 0)
        {
            return "   -";
        }

        return $"{expectedValue,5:F2}";
    }
}
