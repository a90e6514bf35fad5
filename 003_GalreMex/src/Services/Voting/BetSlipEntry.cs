/*
 * Holds one bet-slip line that has no amount yet. The constructor snapshots the caller's horse
 * numbers into an array, clones each prediction, and builds a fallback odds snapshot when none is
 * given. It also derives TicketKey from the date, course code, race number, ticket type and
 * numbers. CreateTicket later combines those stored fields with an amount to make a VoteTicket.
 * The static BuildTicketKey overload produces the same key shape from a VoteTicket, so slip
 * entries and tickets can be matched by key. AsScratched goes through the private copy
 * constructor, which shares every stored reference with the source instead of copying again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目 1 点 (金額を持たない)。金額は買い目ウィンドウで配分し、
/// <see cref="CreateTicket(int)"/> で投票券にする。
/// </summary>
public sealed class BetSlipEntry
{
    /// <param name="key">追加元が買い目を区別するキー。</param>
    /// <param name="raceId">レースID。</param>
    /// <param name="raceLabel">レースの表示名 (例: 東京11R)。</param>
    /// <param name="ticketType">券種。</param>
    /// <param name="ticketTypeLabel">券種の表示名。</param>
    /// <param name="horseNumbers">馬番 (枠連は枠番) の並び。</param>
    /// <param name="combinationLabel">組番の表示。</param>
    /// <param name="kaisaiDate">開催日 (yyyyMMdd)。</param>
    /// <param name="jyoCd">場コード。</param>
    /// <param name="raceNum">レース番号。</param>
    /// <param name="probability">推定的中確率。</param>
    /// <param name="odds">オッズ (幅のある券種は下限)。</param>
    /// <param name="oddsMax">オッズ上限 (幅のない券種は null)。</param>
    /// <param name="isTentativeOdds">オッズが暫定値か。</param>
    /// <param name="oddsSnapshot">追加時点のオッズ (null なら <paramref name="odds"/> から作る)。</param>
    /// <param name="horses">生成時点の予測 (複製して固定する)。</param>
    /// <param name="modelName">予測したモデル名。</param>
    /// <param name="raceStartTime">追加時点の発走時刻。</param>
    /// <param name="courseName">競馬場名。</param>
    public BetSlipEntry(
        string key,
        string raceId,
        string? raceLabel,
        TicketType ticketType,
        string ticketTypeLabel,
        IReadOnlyList<int> horseNumbers,
        string combinationLabel,
        string kaisaiDate,
        string jyoCd,
        int raceNum,
        double? probability,
        decimal? odds,
        decimal? oddsMax,
        bool isTentativeOdds,
        OddsSnapshot? oddsSnapshot,
        IReadOnlyList<HorsePrediction>? horses,
        string? modelName,
        DateTime? raceStartTime,
        string? courseName)
    {
        Key = key;
        RaceId = raceId ?? throw new ArgumentNullException(nameof(raceId));
        RaceLabel = raceLabel;
        TicketType = ticketType;
        TicketTypeLabel = ticketTypeLabel;
        // Copying to an array means later changes to the caller's list cannot alter HorseNumbers
        // or drift away from TicketKey, which is computed from this copy.
        HorseNumbers = (horseNumbers ?? throw new ArgumentNullException(nameof(horseNumbers))).ToArray();
        CombinationLabel = combinationLabel;
        KaisaiDate = kaisaiDate;
        JyoCd = jyoCd;
        RaceNum = raceNum;
        Probability = probability;
        Odds = odds;
        OddsMax = oddsMax;
        IsTentativeOdds = isTentativeOdds;
        // Without a snapshot, one is built from odds and oddsMax with its other two arguments
        // null, so DisplayedOdds is never null even when odds is.
        DisplayedOdds = oddsSnapshot ?? new OddsSnapshot(odds, null, oddsMax, null);
        // A null horses argument leaves Predictions null; otherwise the list holds clones, so the
        // entry keeps the values it had when it was added.
        Predictions = horses?.Select(h => h.Clone()).ToList();
        ModelName = modelName;
        RaceStartTime = raceStartTime;
        CourseName = courseName;
        TicketKey = BuildTicketKey(kaisaiDate, jyoCd, raceNum, ticketType, HorseNumbers);
    }

    public string Key { get; }
    public string RaceId { get; }
    public string? RaceLabel { get; }
    public TicketType TicketType { get; }
    public string TicketTypeLabel { get; }
    /// <summary>
    /// Kept in the order given, not sorted; CreateTicket passes this order on to VoteTicket, and
    /// only TicketKey is normalised.
    /// </summary>
    public IReadOnlyList<int> HorseNumbers { get; }
    public string CombinationLabel { get; }
    public string KaisaiDate { get; }
    public string JyoCd { get; }
    public int RaceNum { get; }
    public double? Probability { get; }
    public decimal? Odds { get; }
    public decimal? OddsMax { get; }
    public bool IsTentativeOdds { get; }

    /// <summary>買い目に追加した時点のオッズ (根拠表示・変動の比較用)。</summary>
    public OddsSnapshot DisplayedOdds { get; }

    /// <summary>生成時点の予測 (期待値の再計算に使う)。</summary>
    public IReadOnlyList<HorsePrediction>? Predictions { get; }

    public string? ModelName { get; }
    public DateTime? RaceStartTime { get; }
    public string? CourseName { get; }

    /// <summary>出走取消・競走除外の印が付いているか。</summary>
    public bool IsScratched { get; private init; }

    /// <summary>開催日・場・レース・券種・組番で投票券を識別するキー (金額は含めない)。</summary>
    public string TicketKey { get; }

    /// <summary>金額を指定して投票券を組み立てる。組み立てられないときは例外。</summary>
    public VoteTicket CreateTicket(int amount) =>
        new(KaisaiDate, JyoCd, RaceNum, TicketType, HorseNumbers, amount);

    /// <summary>出走取消・競走除外の印を付けた複製を返す。</summary>
    public BetSlipEntry AsScratched() => IsScratched ? this : new BetSlipEntry(this) { IsScratched = true };

    /// <summary>投票券から <see cref="TicketKey"/> と同じ形のキーを作る。</summary>
    public static string BuildTicketKey(VoteTicket ticket)
    {
        // Passing ticket.Combination through the same private builder keeps this key in exactly
        // the format of TicketKey.
        ArgumentNullException.ThrowIfNull(ticket);
        return BuildTicketKey(ticket.KaisaiDate, ticket.JyoCd, ticket.RaceNum, ticket.TicketType, ticket.Combination);
    }

    /// <summary>
    /// Reached from AsScratched; TicketKey is reused rather than rebuilt, and IsScratched stays
    /// false here until the object initializer in AsScratched sets it.
    /// </summary>
    private BetSlipEntry(BetSlipEntry source)
    {
        Key = source.Key;
        RaceId = source.RaceId;
        RaceLabel = source.RaceLabel;
        TicketType = source.TicketType;
        TicketTypeLabel = source.TicketTypeLabel;
        HorseNumbers = source.HorseNumbers;
        CombinationLabel = source.CombinationLabel;
        KaisaiDate = source.KaisaiDate;
        JyoCd = source.JyoCd;
        RaceNum = source.RaceNum;
        Probability = source.Probability;
        Odds = source.Odds;
        OddsMax = source.OddsMax;
        IsTentativeOdds = source.IsTentativeOdds;
        DisplayedOdds = source.DisplayedOdds;
        Predictions = source.Predictions;
        ModelName = source.ModelName;
        RaceStartTime = source.RaceStartTime;
        CourseName = source.CourseName;
        TicketKey = source.TicketKey;
    }

    /// <summary>
    /// The amount is not part of the key, so two entries for the same combination map to one key.
    /// For example, numbers [7, 3] end as "3-7" for a ticket type whose finish order does not
    /// matter, while an ordered type keeps "7-3". The ticket type appears as its IPAT code from
    /// VoteTicket.GetIpatGoCode.
    /// </summary>
    private static string BuildTicketKey(string kaisaiDate, string jyoCd, int raceNum, TicketType ticketType, IReadOnlyList<int> numbers)
    {
        // VoteTicket sorts the numbers of unordered ticket types, so the entry does the same to
        // give the key of the ticket it will become.
        var normalized = VoteTicket.IsFinishOrderSignificant(ticketType) ? numbers : numbers.OrderBy(n => n).ToArray();
        return $"{kaisaiDate}|{jyoCd}|{raceNum}|{VoteTicket.GetIpatGoCode(ticketType)}|{string.Join("-", normalized)}";
    }
}
