/*
 * Checks whether bet-slip lines can be written in PAT input form and, if so, builds that text.
 * Format reruns GetUnavailableReason on the lines' entries, so it yields text only for non-empty
 * lines from one race whose race id and course name PatBetExportContext.TryParse accepts. The
 * lines are then grouped by ticket type in catalog order and passed to PatBetFormatter.Format.
 */
using Nordatra.Ipat;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目を PAT 投票入力用のクリップボード形式へ変換するフォーマッタ。
/// </summary>
public static class BetSlipPatBetFormatter
{
    /// <summary>
    /// 買い目が PAT 形式で書き出せない理由を返す。書き出せるときは null。
    /// </summary>
    public static string? GetUnavailableReason(IReadOnlyCollection<BetSlipEntry> entries)
    {
        if (entries is null || entries.Count == 0)
        {
            return "コピーする買い目がありません。";
        }

        // Race ids are compared ordinally, so ids that differ only in case count as separate
        // races; entries with two ids give raceCount 2 and the message.
        var raceCount = entries.Select(e => e.RaceId).Distinct(StringComparer.Ordinal).Count();
        if (raceCount > 1)
        {
            return $"PAT 形式のコピーは1レース分の買い目のときだけ使えます (今は {raceCount}レース分)。";
        }

        var first = entries.First();
        // Every race id is now equal, so only the first entry's id and course name are parsed.
        if (PatBetExportContext.TryParse(first.RaceId, first.CourseName) is null)
        {
            return "このレースは PAT 形式のコピーに対応していません。";
        }

        return null;
    }

    /// <summary>
    /// 金額を配分した買い目を、券種ごとに束ねて PAT の記法へ変換する。書き出せないときや
    /// 束ねられる明細がないときは null。
    /// </summary>
    public static string? Format(IReadOnlyList<BetSlipAllocatedLine> lines)
    {
        // This check guarantees lines is non-empty and that the first entry parsed into a context,
        // which lines[0] and context! below rely on.
        if (lines is null || GetUnavailableReason(lines.Select(l => l.Entry).ToList()) is not null)
        {
            return null;
        }

        var first = lines[0].Entry;
        var context = PatBetExportContext.TryParse(first.RaceId, first.CourseName);

        // BetTabCatalog が定める表示順で券種ごとに束ねる。
        var lineItems = BetTabCatalog.WithTicketType
            .Select(definition => (
                PatLabel: definition.PatBetLabel,
                Records: (IReadOnlyList<(IReadOnlyList<int> PatOrderHorseNumbers, int Amount)>)lines
                    .Where(l => BetTabCatalog.TryGetTicketType(definition.Kind, out var dt) && dt == l.Entry.TicketType)
                    .Select(l => (l.Entry.HorseNumbers, l.Amount))
                    .ToList()))
            .Where(group => group.Records.Count > 0)
            .ToList();

        // A line whose ticket type matches no catalog definition is dropped, so if no line matches
        // there is nothing to format and null is returned.
        return lineItems.Count == 0 ? null : PatBetFormatter.Format(context!, lineItems);
    }
}
