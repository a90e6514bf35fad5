/*
 * One bet line inside a monitored race. It stores the ticket type code, a private copy of the
 * horse-number combination, the horse name, optional odds, the amount, the outcome and the payout.
 * The type name, selection text and outcome text are recomputed on each access, through the
 * formatter or a switch. Equality and hashing treat the combination by ordered content rather than
 * by array reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 監視対象レースに購入予定の買い目1件分の明細。<see cref="MonitoredRaceSummary"/> の
/// ExpanderのItemsソース要素として使う。券種コード+組番+馬名+オッズ(任意)+金額をコアに持ち、
/// 表示変換(券種名・組番の表示用文字列)はView層側ではなくこのレコード自身が担う。
/// </summary>
public sealed record MonitoredRaceTicketDetail
{
    /// <summary>券種コード。</summary>
    public string TicketTypeCode { get; }

    /// <summary>組番を構成する馬番の並び。</summary>
    public IReadOnlyList<int> Combination { get; }

    /// <summary>組番が1頭だけで構成される場合はその馬番、それ以外は<c>null</c>。</summary>
    public int? HorseNum => Combination.Count == 1 ? Combination[0] : null;

    /// <summary>券種コードから得る表示名。</summary>
    public string TicketTypeName => IpatGoTicketFormatter.GetTicketTypeName(TicketTypeCode);

    /// <summary>組番から得る表示文字列。</summary>
    public string SelectionText => IpatGoTicketFormatter.FormatCombinationText(TicketTypeCode, Combination);

    /// <summary>馬名。</summary>
    public string HorseName { get; }

    /// <summary>オッズ。未取得なら<c>null</c>。</summary>
    public decimal? Odds { get; }

    /// <summary>購入金額。</summary>
    public int Amount { get; }

    /// <summary><see cref="OutcomeText"/> の元になる購入行ごとのdeterministic結果。</summary>
    public MonitoredRaceTicketOutcome Outcome { get; }

    /// <summary>実際の払戻額。結果未確定の行では<c>null</c>。通貨整形は行わず値のみを保持する。</summary>
    public int? PayoutAmount { get; }

    /// <summary>
    /// 買い目明細を初期化する。組番は複製して保持する。
    /// </summary>
    /// <param name="outcome">購入記録自体は変更しないdeterministicな結果判定値。</param>
    /// <param name="payoutAmount">当該買い目の実際の払戻額。結果未確定の行では <c>null</c>。</param>
    public MonitoredRaceTicketDetail(
        string ticketTypeCode,
        IReadOnlyList<int> combination,
        string horseName,
        decimal? odds,
        int amount,
        MonitoredRaceTicketOutcome outcome = MonitoredRaceTicketOutcome.Unresolved,
        int? payoutAmount = null)
    {
        TicketTypeCode = ticketTypeCode ?? string.Empty;
        // ToArray copies the caller's list, so later changes to that list do not reach this
        // record; null becomes empty.
        Combination = combination?.ToArray() ?? [];
        HorseName = horseName ?? string.Empty;
        Odds = odds;
        Amount = amount;
        Outcome = outcome;
        // A null payout with a Hit outcome makes OutcomeText show "的中 (払戻確定待ち)" instead of an
        // amount.
        PayoutAmount = payoutAmount;
    }

    /// <summary>
    /// 結果の表示用文字列。的中・不的中・返還・対象外以外の結果なら<c>null</c>。
    /// </summary>
    public string? OutcomeText => Outcome switch
    {
        MonitoredRaceTicketOutcome.Hit => PayoutAmount is { } payout
            ? $"的中 {payout:N0}円"
            : "的中 (払戻確定待ち)",
        MonitoredRaceTicketOutcome.Miss => "不的中",
        MonitoredRaceTicketOutcome.Refunded => "返還",
        MonitoredRaceTicketOutcome.UnsupportedTicketType => "結果表示対象外 (未対応)",
        _ => null,
    };

    // Combination は配列参照ではなく順序込みの値で等価性を判定する。
    public bool Equals(MonitoredRaceTicketDetail? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // The comparison is order-sensitive: combinations [3,5] and [5,3] are not equal.
        return TicketTypeCode == other.TicketTypeCode &&
               Combination.SequenceEqual(other.Combination) &&
               HorseName == other.HorseName &&
               Odds == other.Odds &&
               Amount == other.Amount &&
               Outcome == other.Outcome &&
               PayoutAmount == other.PayoutAmount;
    }

    /// <summary>
    /// The combination is hashed element by element, so two arrays with the same contents hash
    /// alike, whereas array references would not.
    /// </summary>
    public override int GetHashCode()
    {
        var combinationHash = new HashCode();
        foreach (var horseNum in Combination)
        {
            combinationHash.Add(horseNum);
        }
        // Seven values go into HashCode.Combine, the same members Equals compares.
        return HashCode.Combine(TicketTypeCode, combinationHash.ToHashCode(), HorseName, Odds, Amount, Outcome, PayoutAmount);
    }
}
