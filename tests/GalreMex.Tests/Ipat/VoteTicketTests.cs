/*
 * Tests how vote tickets become IPAT Go data lines and how those lines are parsed back, along with
 * the formatter that shows lines to the user and the deadline calculator. A line has eight
 * comma-separated columns: date, course, race, ticket type, method, an extra column that must be
 * empty for plain tickets, the combination and the amount. Horse numbers are written as two digits
 * joined by "-". Parsing returns false for a malformed line instead of throwing, while the
 * constructors throw for invalid input.
 */
using System.Globalization;
using Nordatra.Ipat;

namespace GalreMex.Tests.Ipat;

public class VoteTicketTests
{
    [Fact]
    public void Unordered_ticket_is_sorted_into_the_ipatgo_line_and_parses_back()
    {
        // Umaren is unordered, so {12, 3} is written in sorted order as "03-12". Course "05" is
        // written as TOKYO, and parsing turns it back into "05".
        var ticket = new VoteTicket("20240519", "05", 11, TicketType.Umaren, new[] { 12, 3 }, 1000);

        var line = ticket.ToIpatGoDataString();

        Assert.Equal("20240519,TOKYO,11,UMAREN,NORMAL,,03-12,1000", line);
        Assert.True(VoteTicket.TryParseIpatGoDataString(line, out var parsed));
        Assert.Equal(new[] { 3, 12 }, parsed!.Combination);
        Assert.Equal("05", parsed.JyoCd);
    }

    [Fact]
    public void Ordered_ticket_keeps_its_finish_order()
    {
        // Sanrentan is ordered, so 7, 2, 5 stays in that order. Course "06" is written as
        // NAKAYAMA.
        var ticket = new VoteTicket("20240519", "06", 1, TicketType.Sanrentan, new[] { 7, 2, 5 }, 100);

        Assert.Equal("20240519,NAKAYAMA,1,SANRENTAN,NORMAL,,07-02-05,100", ticket.ToIpatGoDataString());
    }

    [Theory]
    [InlineData("20240519,TOKYO,11,UMAREN,NORMAL,,3-12,1000")]   // one-digit horse number
    [InlineData("20240519,TOKYO,11,WIN5,NORMAL,,03-12,1000")]    // unknown ticket type
    [InlineData("20240519,TOKYO,13,TANSYO,NORMAL,,03,1000")]     // race number out of range
    [InlineData("20240519,TOKYO,11,TANSYO,NORMAL,,03,150")]      // not a 100-yen step
    [InlineData("20240519,TOKYO,11,TANSYO,NORMAL,x,03,100")]     // sixth column must be empty
    public void Malformed_lines_are_rejected_without_throwing(string line)
    {
        // On every bad line the parser returns false and leaves the ticket null.
        Assert.False(VoteTicket.TryParseIpatGoDataString(line, out var ticket));
        Assert.Null(ticket);
    }

    [Fact]
    public void Constructor_rejects_invalid_combinations()
    {
        // The rows are, in order: the same horse twice, frame number 9, a date that does not exist
        // (30 February), and course code "11".
        Assert.Throws<ArgumentException>(() => new VoteTicket("20240519", "05", 11, TicketType.Umaren, new[] { 3, 3 }, 100));
        Assert.Throws<ArgumentOutOfRangeException>(() => new VoteTicket("20240519", "05", 11, TicketType.Wakuren, new[] { 1, 9 }, 100));
        Assert.Throws<ArgumentException>(() => new VoteTicket("20240230", "05", 11, TicketType.Tansho, 1, 100));
        Assert.Throws<ArgumentException>(() => new VoteTicket("20240519", "11", 11, TicketType.Tansho, 1, 100));
    }

    [Fact]
    public void Win5_line_packs_each_segment_and_checks_the_total()
    {
        // The first leg {3, 1} is sorted and packed into "0103" with no separator between numbers,
        // and the legs are joined by "-". Course, race, method and the extra column are left
        // empty. The total is 2×1×1×1×1 = 2 combinations × 200 = 400 yen.
        var ticket = new Win5VoteTicket("20240519", new[]
        {
            new[] { 3, 1 }, new[] { 5 }, new[] { 7 }, new[] { 9 }, new[] { 11 },
        }, 200);

        Assert.Equal("20240519,,,WIN5,,,0103-05-07-09-11,200", ticket.ToIpatGoDataString());
        Assert.Equal(400, ticket.TotalAmount);
        Assert.True(VoteTicket.IsWin5DataString(ticket.ToIpatGoDataString()));

        // Picking all 18 horses in all five legs gives 18^5 = 1,889,568 combinations, which is
        // 188,956,800 yen at 100 yen each, and the constructor rejects it.
        var all = Enumerable.Range(1, 18).ToArray();
        Assert.Throws<ArgumentOutOfRangeException>(() => new Win5VoteTicket("20240519", new[] { all, all, all, all, all }, 100));
    }
}

public class IpatGoTicketFormatterTests
{
    /// <summary>
    /// With the invariant culture set for each test, thousands separators such as "1,000円" do not
    /// depend on the machine's culture.
    /// </summary>
    public IpatGoTicketFormatterTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void Formats_a_plain_ticket_and_its_race_label()
    {
        const string line = "20240526,TOKYO,11,TANSYO,NORMAL,,07,1000";

        // The horse "07" is shown as "7番" and the amount gets a separator. The label turns
        // 20240526 into 2024/05/26 and TOKYO into 東京, then adds "11R".
        Assert.Equal("単勝 7番 1,000円", IpatGoTicketFormatter.FormatTicketLine(line));
        Assert.Equal("2024/05/26 東京11R", IpatGoTicketFormatter.FormatRaceLabel(line));
        Assert.True(IpatGoTicketFormatter.TryParseHorseNumberAndAmount(line, out var horse, out var amount));
        Assert.Equal((7, 1000), (horse, amount));
    }

    [Fact]
    public void Methods_and_multi_show_the_amount_per_point()
    {
        // BOX and MULTI are both named, "0103-05" is shown as "1・3-5", and the amount is given per
        // combination.
        Assert.Equal("馬単 ボックス マルチ 1・3-5 1点あたり100円",
            IpatGoTicketFormatter.FormatTicketLine("20240526,KYOTO,1,UMATAN,BOX,MULTI,0103-05,100"));
        // Without MULTI in the extra column, this BOX line does not parse as a combination.
        Assert.False(IpatGoTicketFormatter.TryParseTicketCombination("20240526,KYOTO,1,UMATAN,BOX,,0103-05,100", out _, out _, out _));
        // Ordered types such as UMATAN use an arrow, and unordered ones such as UMAREN use a
        // hyphen.
        Assert.Equal("3→5", IpatGoTicketFormatter.FormatCombinationText("UMATAN", new[] { 3, 5 }));
        Assert.Equal("3-5", IpatGoTicketFormatter.FormatCombinationText("UMAREN", new[] { 3, 5 }));
    }

    [Fact]
    public void Unreadable_lines_fall_back_to_the_original_text()
    {
        Assert.Equal("not,a,ticket", IpatGoTicketFormatter.FormatTicketLine("not,a,ticket"));
        // The course MOON is not recognised, so there is no race label.
        Assert.Null(IpatGoTicketFormatter.FormatRaceLabel("20240526,MOON,11,TANSYO,NORMAL,,07,1000"));
    }
}

public class VotingDeadlineCalculatorTests
{
    [Fact]
    public void Deadline_is_the_start_time_less_the_minutes()
    {
        // 1545 is read as 15:45, and two minutes earlier gives 15:43.
        Assert.Equal(new DateTime(2024, 5, 19, 15, 43, 0), VotingDeadlineCalculator.ComputeDeadline(20240519, 1545, 2));
        Assert.Equal(new DateTime(2024, 5, 19, 15, 45, 0), VotingDeadlineCalculator.ComputeRaceStartTime(20240519, 1545));
    }

    [Theory]
    [InlineData(20240519, 0, 2)]
    [InlineData(20240519, 960, 2)]
    [InlineData(20240230, 1545, 2)]
    [InlineData(20240519, 1545, -1)]
    public void Invalid_inputs_give_no_deadline(int date, int hasso, int minutes)
    {
        Assert.Null(VotingDeadlineCalculator.ComputeDeadline(date, hasso, minutes));
    }

    [Fact]
    public void Countdown_switches_to_seconds_before_the_start_in_the_last_minute()
    {
        var start = new DateTime(2024, 5, 19, 15, 45, 0);

        // At 150 s before a 15:45 start, 90 s remain until the deadline one minute earlier, shown
        // as 01:30. At 60.2 s before, the 0.2 s left rounds up to 1秒.
        Assert.Equal("締切 01:30", VotingDeadlineCalculator.FormatVoteCountdown(start, start.AddSeconds(-150)));
        Assert.Equal("締切 1秒", VotingDeadlineCalculator.FormatVoteCountdown(start, start.AddSeconds(-60.2)));
        // Inside the last minute the text counts the seconds to the start instead, and after the
        // start it stays at 0秒.
        Assert.Equal("締切：発走30秒前", VotingDeadlineCalculator.FormatVoteCountdown(start, start.AddSeconds(-30)));
        Assert.Equal("締切：発走0秒前", VotingDeadlineCalculator.FormatVoteCountdown(start, start.AddSeconds(5)));
        // The countdown shows total minutes, so 1 h 5 min 30 s becomes 65:30.
        Assert.Equal("65:30", VotingDeadlineCalculator.FormatCountdown(new TimeSpan(1, 5, 30)));
    }
}
