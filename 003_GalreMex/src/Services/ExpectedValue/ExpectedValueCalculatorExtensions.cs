/*
 * Routes an expected-value request to the IExpectedValueCalculator method for the chosen bet kind,
 * passing the race id and predictions through unchanged. A kind with no matching case returns a
 * failed Result carrying the kind in its message instead of throwing, so callers handle every bet
 * kind through the same Result path.
 */
using System.Collections.Generic;
using GalreMex.Infrastructure;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// BetTabKind で賭式を指定して Expected Value を計算する Extension Method
/// </summary>
public static class ExpectedValueCalculatorExtensions
{
    /// <summary>
    /// BetTabKind に対応するメソッドを呼び出して Expected Value を計算
    /// </summary>
    public static Result<List<ExpectedValueItem>> Calculate(
        this IExpectedValueCalculator calculator,
        BetTabKind bet,
        string raceId,
        List<HorsePrediction> predictions)
    {
        // Each case returns the calculator's own Result as is; the switch only selects which
        // method runs and does not check or change its output.
        return bet switch
        {
            BetTabKind.Tansho => calculator.CalculateTansho(raceId, predictions),
            BetTabKind.Fukusho => calculator.CalculateFukusho(raceId, predictions),
            BetTabKind.Wakuren => calculator.CalculateWakuren(raceId, predictions),
            BetTabKind.Umaren => calculator.CalculateUmaren(raceId, predictions),
            BetTabKind.Wide => calculator.CalculateWide(raceId, predictions),
            BetTabKind.Umatan => calculator.CalculateUmatan(raceId, predictions),
            BetTabKind.Sanrenpuku => calculator.CalculateSanrenpuku(raceId, predictions),
            BetTabKind.Sanrentan => calculator.CalculateSanrentan(raceId, predictions),
            _ => Result<List<ExpectedValueItem>>.Failure("期待値を計算できない賭式です: " + bet),
        };
    }
}
