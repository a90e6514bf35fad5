/*
 * Builds the win-bet (単勝) vote plan for one race. Every horse prediction row is copied into a
 * stake candidate, and the list goes to TanshoVotePlanBuilder with the race's RaceId, date, JyoCd
 * and RaceNum.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.Services.Staking;

/// <summary>
/// 自動購入対象のレースから単勝のチケット一式（プラン）を組み立てる。
/// 対象レースの全出走馬を候補として渡し、チケット化は <see cref="TanshoVotePlanBuilder"/> に委ねる。
/// </summary>
public static class AutoVoteTicketBuilder
{
    /// <summary>
    /// レースの単勝チケットプランを組み立てる。
    /// </summary>
    /// <param name="result">対象レースの予測結果（開催日 RaceDate / 競馬場 JyoCd / レース番号 RaceNum に使用）。</param>
    /// <param name="horsePredictions">対象レースの出走馬の予測行。</param>
    public static IReadOnlyList<TanshoVotePlanItem> Build(
        PredictionResult? result,
        IReadOnlyList<HorsePredictionItem>? horsePredictions)
    {
        // A missing or unsuccessful result, or null horse rows, gives an empty list instead of an
        // exception, so the caller simply gets nothing to vote.
        if (result == null || !result.IsSuccess || horsePredictions == null)
        {
            return System.Array.Empty<TanshoVotePlanItem>();
        }

        // チケット日付は DateTime.Now ではなく対象レース日（result.RaceDate）から導出する。
        var ticketDate = result.RaceDate.ToString("D8", CultureInfo.InvariantCulture);
        // No row is filtered here. Rows whose odds or recommended stake are missing still become
        // candidates, because the candidate keeps both values as nullable.
        var candidates = horsePredictions
            .Select(h => new TanshoStakeCandidate(h.Umaban, h.HorseName, h.Odds, h.RecommendedStake))
            .ToList();

        return TanshoVotePlanBuilder.Build(result.RaceId, ticketDate, result.JyoCd, result.RaceNum, candidates);
    }
}
