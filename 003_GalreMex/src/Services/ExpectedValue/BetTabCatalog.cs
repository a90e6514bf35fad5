/*
 * Holds a fixed table of purchase-UI tab definitions and answers lookups over it by tab kind, by
 * tab position and by ticket type. BetTabDefinition is an immutable set of a tab's labels, ticket
 * type, selection count and UI capability flags. BetTabCatalog keeps the definitions in one list
 * whose order doubles as the tab index. Index lookups read that list by position, while kind and
 * ticket-type lookups scan it and take the first match. The Try methods report failure with false
 * and a fallback out value; only Get throws.
 */
using Nordatra.Ipat;
using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>投票購入UIの各タブが持つ宣言的な定義。</summary>
public sealed class BetTabDefinition
{
    /// <summary>
    /// Internal, so code outside this assembly cannot create definitions; isOddsRange and
    /// carriesTicketTypePerRow default to false, so only the tabs that need them pass them.
    /// </summary>
    internal BetTabDefinition(
        BetTabKind kind,
        string label,
        string patBetLabel,
        TicketType? ticketType,
        int selectionCount,
        bool isFinishOrderSignificant,
        bool usesWakuban,
        bool supportsFilter,
        bool isOddsRange = false,
        bool carriesTicketTypePerRow = false)
    {
        CarriesTicketTypePerRow = carriesTicketTypePerRow;
        Kind = kind;
        Label = label;
        PatBetLabel = patBetLabel;
        TicketType = ticketType;
        SelectionCount = selectionCount;
        IsFinishOrderSignificant = isFinishOrderSignificant;
        UsesWakuban = usesWakuban;
        IsOddsRange = isOddsRange;
        SupportsFilter = supportsFilter;
    }

    /// <summary>
    /// The key matched by TryGet and returned by TryFromIndex for a list position.
    /// </summary>
    public BetTabKind Kind { get; }

    /// <summary>タブに表示する日本語ラベル（券種略称）。</summary>
    public string Label { get; }

    /// <summary>PAT 投票履歴タブにおける券種表示（全角数字混在）。</summary>
    public string PatBetLabel { get; }

    /// <summary>対応する券種。概要（Overview）は null。</summary>
    public TicketType? TicketType { get; }

    /// <summary>組を構成する選択の個数。</summary>
    public int SelectionCount { get; }

    /// <summary>着順が意味を持つ券種かどうか。</summary>
    public bool IsFinishOrderSignificant { get; }

    /// <summary>枠番選択を持つかどうか。</summary>
    public bool UsesWakuban { get; }

    /// <summary>オッズ帯フィルター（下限・上限）を持つかどうか。複勝とワイドで有効。</summary>
    public bool IsOddsRange { get; }

    /// <summary>フィルターUIを持つかどうか。概要は false。</summary>
    public bool SupportsFilter { get; }

    /// <summary>
    /// 単一確定券種ではなく、行ごとに異なる券種を持つタブか。
    /// 全賭式のように TicketType プロパティが null だが
    /// 各行が個別に TicketType を持つタブで true にする。
    /// </summary>
    public bool CarriesTicketTypePerRow { get; }

    /// <summary>
    /// 単一確定券種、または行ごとに券種を持つタブ（全賭式）のいずれかを満たすとき true。
    /// </summary>
    public bool IsBettable
        => TicketType.HasValue || CarriesTicketTypePerRow;
}

/// <summary>各タブ定義の静的辞書。</summary>
public static class BetTabCatalog
{
    /// <summary>
    /// List position is the tab index used by TryFromIndex: 0 Overview, 1 AllBets, 2 Tansho through
    /// 9 Sanrentan, so inserting or reordering entries changes what every stored index means.
    /// Overview and AllBets have no TicketType and are skipped by ticket-type lookups; AllBets
    /// still counts as bettable through carriesTicketTypePerRow.
    /// </summary>
    private static readonly IReadOnlyList<BetTabDefinition> Definitions =
    [
        new BetTabDefinition(BetTabKind.Overview,    "概要",   "概要",   ticketType: null,                   selectionCount: 0, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: false),
        new BetTabDefinition(BetTabKind.AllBets,     "全賭式", "全賭式", ticketType: null,                   selectionCount: 0, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: false, carriesTicketTypePerRow: true),
        new BetTabDefinition(BetTabKind.Tansho,      "単勝",   "単勝",   ticketType: TicketType.Tansho,      selectionCount: 1, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: false),
        new BetTabDefinition(BetTabKind.Fukusho,     "複勝",   "複勝",   ticketType: TicketType.Fukusho,     selectionCount: 1, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: false, isOddsRange: true),
        new BetTabDefinition(BetTabKind.Wakuren,     "枠連",   "枠連",   ticketType: TicketType.Wakuren,     selectionCount: 2, isFinishOrderSignificant: false, usesWakuban: true,  supportsFilter: false),
        new BetTabDefinition(BetTabKind.Umaren,      "馬連",   "馬連",   ticketType: TicketType.Umaren,      selectionCount: 2, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: true),
        new BetTabDefinition(BetTabKind.Wide,        "ワイド", "ワイド", ticketType: TicketType.Wide,        selectionCount: 2, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: true,  isOddsRange: true),
        new BetTabDefinition(BetTabKind.Umatan,      "馬単",   "馬単",   ticketType: TicketType.Umatan,      selectionCount: 2, isFinishOrderSignificant: true,  usesWakuban: false, supportsFilter: true),
        new BetTabDefinition(BetTabKind.Sanrenpuku,  "三連複", "3連複", ticketType: TicketType.Sanrenpuku,  selectionCount: 3, isFinishOrderSignificant: false, usesWakuban: false, supportsFilter: true),
        new BetTabDefinition(BetTabKind.Sanrentan,   "三連単", "3連単", ticketType: TicketType.Sanrentan,   selectionCount: 3, isFinishOrderSignificant: true,  usesWakuban: false, supportsFilter: true),
    ];

    /// <summary>すべてのタブ定義。BetTabKind の値順。</summary>
    public static IReadOnlyList<BetTabDefinition> All => Definitions;

    /// <summary>単一確定券種を持つタブ定義のみ。</summary>
    public static IEnumerable<BetTabDefinition> WithTicketType
        => Definitions.Where(d => d.TicketType.HasValue);

    /// <summary>指定した種別の定義を返す。見つからない場合は例外。</summary>
    public static BetTabDefinition Get(BetTabKind kind)
    {
        // Delegates to TryGet and turns a miss into ArgumentOutOfRangeException carrying the
        // requested kind.
        return TryGet(kind, out var definition)
            ? definition
            : throw new ArgumentOutOfRangeException(nameof(kind), kind, "未定義のタブです。");
    }

    /// <summary>指定した種別の定義を返す。見つからない場合は false。</summary>
    public static bool TryGet(
        BetTabKind kind,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out BetTabDefinition definition)
    {
        // Linear scan; if two entries shared a kind, the first in list order would be returned.
        definition = Definitions.FirstOrDefault(d => d.Kind == kind);
        return definition is not null;
    }

    /// <summary>歴史的な TabControl の SelectedIndex から BetTabKind へ変換する。範囲外なら false。</summary>
    public static bool TryFromIndex(int tabIndex, out BetTabKind kind)
    {
        // Valid indexes run from 0 to Count - 1, which with ten entries is 0 to 9; e.g. 10 or -1
        // fails.
        if (tabIndex >= 0 && tabIndex < Definitions.Count)
        {
            kind = Definitions[tabIndex].Kind;
            return true;
        }

        // The out value is set to Overview on failure, so callers that ignore the result still get
        // a defined kind.
        kind = BetTabKind.Overview;
        return false;
    }

    /// <summary>歴史的な TabControl の SelectedIndex から BetTabKind へ変換する。範囲外なら Overview。</summary>
    public static BetTabKind FromIndex(int tabIndex)
        => TryFromIndex(tabIndex, out var kind) ? kind : BetTabKind.Overview;

    /// <summary>券種コードから該当するタブ定義を返す。</summary>
    public static bool TryGetByTicketType(
        TicketType ticketType,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out BetTabDefinition definition)
    {
        // Comparing a null TicketType? with a TicketType gives false, so Overview and AllBets
        // never match; the first entry with that type wins.
        definition = Definitions.FirstOrDefault(d => d.TicketType == ticketType);
        return definition is not null;
    }

    /// <summary>タブ種別から券種コードを取得する。未定義なら false。</summary>
    public static bool TryGetTicketType(BetTabKind kind, out TicketType ticketType)
    {
        // Fails both for kinds not in the list and for kinds whose definition has no TicketType,
        // such as Overview and AllBets, leaving default in the out value.
        if (TryGet(kind, out var definition) && definition.TicketType.HasValue)
        {
            ticketType = definition.TicketType.Value;
            return true;
        }

        ticketType = default;
        return false;
    }

    /// <summary>タブ index から券種コードを取得する。範囲外なら false。</summary>
    public static bool TryGetTicketType(int tabIndex, out TicketType ticketType)
    {
        // Chains index to kind to ticket type; e.g. index 7 gives Umatan, while index 1 (AllBets)
        // passes the first step and fails the second.
        if (TryFromIndex(tabIndex, out var kind))
        {
            return TryGetTicketType(kind, out ticketType);
        }

        ticketType = default;
        return false;
    }
}
