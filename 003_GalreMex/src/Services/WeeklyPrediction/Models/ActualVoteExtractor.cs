/*
 * Picks out one race's win (Tansho) tickets from the vote history as ActualVoteInfo items. Only
 * entries for that race that are no longer pending and whose status is not Failure are used. Each
 * ticket summary string is parsed. Other ticket types and WIN5 strings are skipped with Debug
 * logs, and strings that cannot be parsed are skipped with a Warning. Items keep entry and summary
 * order, and buys of the same horse are not merged.
 */
using System.Collections.Generic;
using System.Linq;
using Nordatra.Ipat;
using Serilog;

namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 実購入の投票履歴から、指定レースの単勝買い目だけを取り出します。
/// </summary>
/// <remarks>
/// 発走順一覧は単勝オッズ基準の購買シミュレーターの前段であり、単勝以外の券種や
/// WIN5 は対象外です。取り扱えない買い目はスキップし、ログに残して追跡できるようにします。
/// </remarks>
public static class ActualVoteExtractor
{
    /// <summary>拒否と確定した投票を除いた、指定レースの単勝買い目を返します。</summary>
    /// <param name="allEntries">投票履歴の全件です。</param>
    /// <param name="raceId">取り出す対象のレースIDです。</param>
    /// <returns>対象レースの単勝買い目の一覧です。拒否確定のものは含みません。</returns>
    public static IReadOnlyList<ActualVoteInfo> Extract(
        IEnumerable<VoteHistoryEntry>? allEntries,
        string raceId)
    {
        // A null history or an empty race id returns this empty list, so callers never get null.
        var infos = new List<ActualVoteInfo>();
        if (allEntries is null || string.IsNullOrEmpty(raceId))
        {
            return infos;
        }

        // 投票結果が確定している投票のみを対象とし、拒否と確定した投票は除外します。
        var entries = allEntries.Where(e => e.RaceId == raceId &&
                                            !e.IsPending &&
                                            e.Status != VoteResultStatus.Failure);

        foreach (var entry in entries)
        {
            // A null summary list is treated as empty.
            foreach (var summary in entry.TicketSummaries ?? Enumerable.Empty<string>())
            {
                if (VoteTicket.TryParseIpatGoDataString(summary, out var ticket) && ticket is not null)
                {
                    // Only Tansho tickets become items; the ticket's amount is converted to
                    // decimal.
                    if (ticket.TicketType != TicketType.Tansho)
                    {
                        // 単勝以外は、発走順一覧は単勝オッズ基準の購買シミュレーターの前段なので対象外です。
                        Log.Debug(
                            "実購入馬券: 単勝以外 ({TicketType}) の買い目は発走順一覧の対象外のためスキップします (RaceId={RaceId})",
                            ticket.TicketType, raceId);
                        continue;
                    }

                    // Each ticket adds its own item, so buying the same horse twice gives two
                    // items.
                    infos.Add(new ActualVoteInfo
                    {
                        HorseNum = ticket.HorseNum,
                        Amount = (decimal)ticket.Amount
                    });
                }
                else if (VoteTicket.IsWin5DataString(summary))
                {
                    // WIN5 は単勝シミュレーターの対象外なので Debug レベルで記録します。
                    Log.Debug(
                        "実購入馬券: WIN5 の買い目は発走順一覧の対象外のためスキップします (RaceId={RaceId})",
                        raceId);
                }
                else
                {
                    // 解釈できない買い目は別の馬番へ誤変換せず、取り扱えない買い目として記録します。
                    Log.Warning("実購入馬券の買い目文字列を解釈できませんでした (RaceId={RaceId})", raceId);
                }
            }
        }

        return infos;
    }
}
