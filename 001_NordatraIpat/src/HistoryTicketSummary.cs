namespace Nordatra.Ipat;

/// <summary>
/// 投票履歴に記録された買い目の要約 (<see cref="VoteTicket.ToIpatGoDataString"/> または
/// <see cref="Win5VoteTicket.ToIpatGoDataString"/> の CSV 1 行) を解釈した結果。
/// </summary>
internal sealed class HistoryTicketSummary
{
    private readonly VoteTicket? _ticket;

    private HistoryTicketSummary(VoteTicket? ticket) => _ticket = ticket;

    /// <summary>通常の買い目行か WIN5 の行なら true。それ以外の行は解釈できない要約として false。</summary>
    internal static bool TryParse(string? summary, out HistoryTicketSummary parsed)
    {
        var isTicket = VoteTicket.TryParseIpatGoDataString(summary, out var ticket);
        parsed = new HistoryTicketSummary(ticket);
        return isTicket || VoteTicket.IsWin5DataString(summary);
    }

    /// <summary>同じレース・券種・組番の買い目なら true (金額は問わない)。WIN5 の要約はどの買い目とも一致しない。</summary>
    internal bool Matches(VoteTicket ticket) =>
        _ticket is not null
        && _ticket.KaisaiDate == ticket.KaisaiDate
        && _ticket.JyoCd == ticket.JyoCd
        && _ticket.RaceNum == ticket.RaceNum
        && _ticket.TicketType == ticket.TicketType
        && _ticket.Combination.SequenceEqual(ticket.Combination);
}
