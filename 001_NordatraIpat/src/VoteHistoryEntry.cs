/*
 * One history record as saved with Newtonsoft.Json. On reading, RaceId, TotalAmount and Status
 * must be present and TicketSummaries may not be null. Create and CreateWin5 validate their
 * arguments, assign a new GUID Id in "N" form and copy status and message from the result.
 * FindMatchingTickets parses each stored summary and yields the current tickets that match it.
 */
using Newtonsoft.Json;

namespace Nordatra.Ipat;

/// <summary>
/// 投票履歴の1件。送信後の不確実性と、無関係な買い目の再送防止に使う。
/// </summary>
public sealed class VoteHistoryEntry
{
    public string Id { get; set; } = string.Empty;
    [JsonProperty(Required = Required.Always)]
    public string RaceId { get; set; } = string.Empty;
    public string KaisaiDate { get; set; } = string.Empty;
    /// <summary>
    /// 投票結果の確定前に記録された履歴であることを示す。
    /// </summary>
    public bool IsPending { get; set; }
    /// <summary>
    /// WIN5 投票の履歴であることを示す。
    /// </summary>
    public bool IsWin5 { get; set; }
    public string? BatchId { get; set; }

    /// <summary>
    /// 全体の投票額。旧履歴で TicketSummaries が読めない場合でも不明扱いを避けるため残す。
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public int TotalAmount { get; set; }

    /// <summary>
    /// TotalAmount 1000 with no summaries gives true; a zero total never does. JsonIgnore keeps
    /// this out of saved JSON.
    /// </summary>
    [JsonIgnore]
    public bool HasMissingTicketDetails => TotalAmount > 0 && TicketSummaries.Count == 0;

    [JsonProperty(Required = Required.Always)]
    public VoteResultStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// An explicit null fails deserialization, while an absent property leaves the empty list set
    /// here.
    /// </summary>
    [JsonProperty(Required = Required.DisallowNull)]
    public List<string> TicketSummaries { get; set; } = new();
    public DateTime VotedAtUtc { get; set; }
    public string? ModelName { get; set; }

    public static VoteHistoryEntry Create(
        string raceId,
        IReadOnlyList<VoteTicket> tickets,
        VoteResult result,
        DateTime votedAtUtc,
        string? modelName = null)
    {
        if (string.IsNullOrWhiteSpace(raceId))
        {
            throw new ArgumentException("raceId を指定してください。", nameof(raceId));
        }
        if (tickets is null)
        {
            throw new ArgumentNullException(nameof(tickets));
        }
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }
        // An empty ticket list gives KaisaiDate "" and TotalAmount 0. Amounts 100 and 200 give
        // 300, and a sum past int.MaxValue throws OverflowException. SpecifyKind only relabels the
        // value, so a local time passed in is stored unchanged but marked UTC.
        return new VoteHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            RaceId = raceId,
            KaisaiDate = tickets.FirstOrDefault()?.KaisaiDate ?? string.Empty,
            TicketSummaries = BuildTicketSummaries(tickets),
            TotalAmount = tickets.Sum(t => t.Amount),
            Status = result.Status,
            Message = result.Message,
            VotedAtUtc = DateTime.SpecifyKind(votedAtUtc, DateTimeKind.Utc),
            ModelName = modelName
        };
    }

    public static VoteHistoryEntry CreateWin5(string raceId, Win5VoteTicket ticket, VoteResult result, DateTime votedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(raceId)) throw new ArgumentException("raceId を指定してください。", nameof(raceId));
        if (ticket is null) throw new ArgumentNullException(nameof(ticket));
        if (result is null) throw new ArgumentNullException(nameof(result));
        return new VoteHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"), RaceId = raceId, KaisaiDate = ticket.KaisaiDate, IsWin5 = true,
            TicketSummaries = new List<string> { ticket.ToIpatGoDataString() }, TotalAmount = ticket.TotalAmount,
            Status = result.Status, Message = result.Message, VotedAtUtc = DateTime.SpecifyKind(votedAtUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// 履歴に記録された要約と一致する、現在の買い目だけを返す。
    /// </summary>
    /// <param name="tickets">対象レースで現在購入候補となっている買い目。</param>
    /// <returns>履歴の要約と一致した買い目。</returns>
    public IEnumerable<VoteTicket> FindMatchingTickets(IEnumerable<VoteTicket> tickets)
    {
        // Because this is an iterator method, this check and the InvalidDataException below run
        // only once enumeration starts. The exception can arrive after some tickets were already
        // yielded.
        if (tickets is null) throw new ArgumentNullException(nameof(tickets));

        // 同じ券種・組合せの重複を除いた買い目と照合する。
        // 解釈できない要約は判断不能として例外にする。
        var distinctTickets = tickets.DistinctBy(
            ticket => VoteTicket.GetIpatGoCode(ticket.TicketType) + ":" + string.Join("-", ticket.Combination)).ToArray();
        // Summaries form the outer loop, so results follow summary order and a ticket matching two
        // summaries is yielded twice.
        foreach (var summary in TicketSummaries)
        {
            if (!HistoryTicketSummary.TryParse(summary, out var parsed))
            {
                throw new InvalidDataException("投票履歴の買い目を確認できません。");
            }
            foreach (var ticket in distinctTickets)
            {
                if (parsed.Matches(ticket))
                {
                    yield return ticket;
                }
            }
        }
    }

    /// <summary>
    /// 買い目の順序のまま、IPAT-GO! に送信する買い目文字列を要約として組み立てる。
    /// </summary>
    /// <param name="tickets">要約の元となる買い目。</param>
    public static List<string> BuildTicketSummaries(IReadOnlyList<VoteTicket> tickets)
    {
        if (tickets is null) throw new ArgumentNullException(nameof(tickets));
        return tickets.Select(t => t.ToIpatGoDataString()).ToList();
    }
}
