/*
 * Validates and normalises IPAT bet tickets and converts them to and from the one-line CSV records
 * written for ipatgo.exe. VoteTicket covers the eight single-race bet types. A static Specs table
 * keyed by TicketType supplies each type's CSV code, selection count, ordering, frame-number use
 * and duplicate rule, and the constructor checks every field against it before storing an
 * immutable ticket. ToIpatGoDataString and TryParseIpatGoDataString form a round trip, and the
 * parser rebuilds tickets through the same constructor, so a parsed row passes the same checks as
 * one built in code. Win5VoteTicket holds five race segments, computes its combination count and
 * total, and writes its own row format.
 */
using System.Globalization;

namespace Nordatra.Ipat;

/// <summary>
/// WIN5 を除く JRA 単票 8 券種。
/// </summary>
public enum TicketType
{
    /// <summary>
    /// These members are the keys of Specs; a value outside the eight, such as one cast from an
    /// int, makes GetIpatGoCode, IsFinishOrderSignificant and the constructor throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    Tansho,
    Fukusho,
    Wakuren,
    Umaren,
    Wide,
    Umatan,
    Sanrenpuku,
    Sanrentan,
}

/// <summary>
/// WIN5 を除く JRA 単票 8 券種の 1 買い目。
/// 開催日・場コード・レース番号で対象レースを一意に定め、その券種の組番を 1 つ組み、
/// 金額を付ける。単勝・複勝は 1 頭、枠連・馬連・ワイド・馬単は 2 頭、三連複・三連単は 3 頭を
/// 組番とする (金額は 100 円単位 100 円以上 1,000,000 円以下)。
///
/// <see cref="GetIpatGoCode"/> が返す券種コードは投票データ CSV の 4 カラム目と同一である。
/// </summary>
public sealed class VoteTicket
{
    // 中央競馬10場 (jyo_cd 対応表)。
    // ipatgo.exe の投票データ CSV の場名カラムに渡す値。
    private static readonly IReadOnlyDictionary<string, string> JyoCdToIpatGoCourseName =
        new Dictionary<string, string>
        {
            ["01"] = "SAPPORO",
            ["02"] = "HAKODATE",
            ["03"] = "FUKUSHIMA",
            ["04"] = "NIIGATA",
            ["05"] = "TOKYO",
            ["06"] = "NAKAYAMA",
            ["07"] = "CHUKYO",
            ["08"] = "KYOTO",
            ["09"] = "HANSHIN",
            ["10"] = "KOKURA",
        };

    /// <summary>
    /// Reverse map used only by TryParseIpatGoDataString; it is built with the default
    /// case-sensitive comparer, unlike CodeToTicketType, so a course column must match the
    /// upper-case name exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> IpatGoCourseNameToJyoCd =
        JyoCdToIpatGoCourseName.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>
    /// 券種ごとの ipatgo.exe 券種コードと組番の仕様。
    /// </summary>
    private sealed class TicketTypeSpec
    {
        public TicketTypeSpec(
            string code,
            int selectionCount,
            bool isOrdered,
            bool usesWakuban,
            bool allowsSameNumber)
        {
            Code = code;
            SelectionCount = selectionCount;
            IsOrdered = isOrdered;
            UsesWakuban = usesWakuban;
            AllowsSameNumber = allowsSameNumber;
        }

        /// <summary>投票データ CSV の「馬券種類」カラムに書く値。</summary>
        public string Code { get; }

        /// <summary>組番に必要な個数 (単勝・複勝 1、枠連・馬連・ワイド・馬単 2、三連複・三連単 3)。</summary>
        public int SelectionCount { get; }

        /// <summary>
        /// 馬単・三連単のように組番の並び (順序) に意味がある券種かどうか。
        /// 枠連・馬連・ワイド・三連複は順序を問わない (昇順に正規化して扱う)。
        /// </summary>
        public bool IsOrdered { get; }

        /// <summary>
        /// 組番が馬番ではなく枠番 (1〜8) を示す券種 (枠連)。
        /// </summary>
        public bool UsesWakuban { get; }

        /// <summary>組番に同じ番号を複数指定できるか。</summary>
        public bool AllowsSameNumber { get; }
    }

    /// <summary>
    /// 券種 → ipatgo.exe 仕様。
    /// </summary>
    private static readonly IReadOnlyDictionary<TicketType, TicketTypeSpec> Specs =
        new Dictionary<TicketType, TicketTypeSpec>
        {
            [TicketType.Tansho] = new("TANSYO", 1, isOrdered: false, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Fukusho] = new("FUKUSYO", 1, isOrdered: false, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Wakuren] = new("WAKUREN", 2, isOrdered: false, usesWakuban: true, allowsSameNumber: true),
            [TicketType.Umaren] = new("UMAREN", 2, isOrdered: false, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Wide] = new("WIDE", 2, isOrdered: false, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Umatan] = new("UMATAN", 2, isOrdered: true, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Sanrenpuku] = new("SANRENPUKU", 3, isOrdered: false, usesWakuban: false, allowsSameNumber: false),
            [TicketType.Sanrentan] = new("SANRENTAN", 3, isOrdered: true, usesWakuban: false, allowsSameNumber: false),
        };

    /// <summary>投票データCSVの「馬券種類」カラムから券種を逆引きするための辞書。大文字小文字は問わない。</summary>
    private static readonly IReadOnlyDictionary<string, TicketType> CodeToTicketType =
        Specs.ToDictionary(kv => kv.Value.Code, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>券種に対応する、投票データCSVの「馬券種類」カラムに書くべきコード。</summary>
    public static string GetIpatGoCode(TicketType ticketType)
    {
        // TryGetValue is used instead of the indexer so that an undefined enum value surfaces as
        // ArgumentOutOfRangeException naming the argument, rather than KeyNotFoundException.
        if (!Specs.TryGetValue(ticketType, out var spec))
        {
            throw new ArgumentOutOfRangeException(nameof(ticketType), ticketType, "未対応の券種です。");
        }

        return spec.Code;
    }

    /// <summary>
    /// 馬単・三連単のように組番の並び (順序) が投票内容に意味を持つ券種かどうか。
    /// 枠連・馬連・ワイド・三連複は順序を問わない (昇順に正規化して扱う) ため false。
    /// </summary>
    public static bool IsFinishOrderSignificant(TicketType ticketType)
    {
        // Same lookup and exception as GetIpatGoCode; for example, Umatan gives true and Umaren
        // gives false.
        if (!Specs.TryGetValue(ticketType, out var spec))
        {
            throw new ArgumentOutOfRangeException(nameof(ticketType), ticketType, "未対応の券種です。");
        }

        return spec.IsOrdered;
    }

    /// <summary>
    /// 投票データCSVの「馬券種類」カラム値から券種を逆引きする。未登録値・null は false。
    /// </summary>
    public static bool TryGetTicketTypeByCode(string? code, out TicketType ticketType)
    {
        // The null guard is needed because Dictionary.TryGetValue throws on a null key; the out
        // value is set to default, which is Tansho, only because it must be assigned.
        if (code == null)
        {
            ticketType = default;
            return false;
        }

        // The match ignores case, so "umaren" and "UMAREN" both give Umaren, while "WIN5" has no
        // entry and returns false.
        return CodeToTicketType.TryGetValue(code, out ticketType);
    }


    /// <summary>
    /// Overload for single-selection types that wraps horseNum in a one-element list; used with a
    /// two- or three-number type, it fails the count check with ArgumentException.
    /// </summary>
    public VoteTicket(
        string kaisaiDate,
        string jyoCd,
        int raceNum,
        TicketType ticketType,
        int horseNum,
        int amount)
        : this(kaisaiDate, jyoCd, raceNum, ticketType, [horseNum], amount)
    {
    }

    /// <summary>
    /// Checks run in this order: date, course, type, race number, null combination, count, range,
    /// duplicates, amount. The first violation decides which exception is thrown, and no property
    /// is set until all checks pass. The type must be resolved before the combination is checked,
    /// because its spec gives the expected count and range.
    /// </summary>
    public VoteTicket(
        string kaisaiDate,
        string jyoCd,
        int raceNum,
        TicketType ticketType,
        IReadOnlyList<int> combination,
        int amount)
    {
        const int MaxHorseNumber = 18;
        const int MaxWakuban = 8;
        // TryParseExact with "yyyyMMdd" and DateTimeStyles.None rejects strings of the wrong
        // length, strings with separators and impossible days such as month 13 or day 32.
        if (string.IsNullOrWhiteSpace(kaisaiDate)
            || !DateTime.TryParseExact(kaisaiDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new ArgumentException("開催日は yyyyMMdd の8桁の暦日で指定してください。", nameof(kaisaiDate));
        }

        // IsNullOrWhiteSpace comes first because ContainsKey throws on null; only the exact
        // two-digit keys pass, so "5" or " 05" are rejected.
        if (string.IsNullOrWhiteSpace(jyoCd) || !JyoCdToIpatGoCourseName.ContainsKey(jyoCd))
        {
            throw new ArgumentException("場コードは中央競馬の場コード (01〜10) で指定してください。", nameof(jyoCd));
        }

        if (!Specs.TryGetValue(ticketType, out var spec))
        {
            throw new ArgumentOutOfRangeException(nameof(ticketType), ticketType, "未対応の券種です。");
        }

        if (raceNum is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(raceNum), raceNum, "レース番号は1〜12で指定してください。");
        }

        if (combination is null)
        {
            throw new ArgumentNullException(nameof(combination));
        }

        // SelectionCount decides the length: Sanrentan with two numbers or Tansho with two numbers
        // both throw here.
        if (combination.Count != spec.SelectionCount)
        {
            throw new ArgumentException(
                $"券種 {ticketType} の組番は{spec.SelectionCount}個で指定してください (指定: {combination.Count}個)。",
                nameof(combination));
        }

        // 枠連のみ枠番 (1〜8)、他の券種はすべて馬番 (1〜18)。
        var maxNumber = spec.UsesWakuban ? MaxWakuban : MaxHorseNumber;
        foreach (var number in combination)
        {
            // The bound depends on the type: Wakuren rejects 9 because frame numbers stop at 8,
            // while Umaren accepts 18.
            if (number is < 1 || number > maxNumber)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(combination),
                    number,
                    spec.UsesWakuban
                        ? $"枠番は1〜{MaxWakuban}で指定してください。"
                        : $"馬番は1〜{MaxHorseNumber}で指定してください。");
            }
        }

        // 同じ番号の複数指定を許さない券種 (枠連以外) では、重複を登録時点で弾く。
        if (!spec.AllowsSameNumber && combination.Distinct().Count() != combination.Count)
        {
            // Wakuren [3,3] never reaches this line because frames may repeat; Umaren [3,3] has
            // one distinct value against a count of two and throws.
            throw new ArgumentException(
                $"券種 {ticketType} の組番に同じ番号を複数指定することはできません。",
                nameof(combination));
        }

        // The amount must be a multiple of 100 between 100 and MaxAmount: 0 and 150 fail,
        // 1,000,000 passes. No total across several tickets is checked here.
        if (amount is < 100 or > MaxAmount || amount % 100 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                amount,
                $"金額は100円単位・100円以上・{MaxAmount:N0}円以下で指定してください。");
        }

        KaisaiDate = kaisaiDate;
        JyoCd = jyoCd;
        RaceNum = raceNum;
        TicketType = ticketType;
        // Unordered types are sorted, so [7,3] and [3,7] are stored as the same [3,7] and produce
        // the same CSV row. Ordered types keep the given finish order. Both branches copy into a
        // new collection, so later changes to the caller's list do not reach the ticket.
        Combination = spec.IsOrdered
            ? [.. combination]
            : [.. combination.OrderBy(n => n)];
        Amount = amount;
    }

    public string KaisaiDate { get; }

    /// <summary>場コード (jyo_cd、01〜10 の中央10場)。</summary>
    public string JyoCd { get; }

    public int RaceNum { get; }

    public TicketType TicketType { get; }

    /// <summary>
    /// 組番。馬単・三連単は指定した並び (1着→2着[→3着])、それ以外の券種は昇順に正規化して保持する。
    /// </summary>
    public IReadOnlyList<int> Combination { get; }

    /// <summary>金額 (円)。</summary>
    public int Amount { get; }

    /// <summary>組番が 1 つ (単勝・複勝) かどうか。</summary>
    public bool IsSingleSelection => Specs[TicketType].SelectionCount == 1;

    /// <summary>
    /// 組番が 1 つの券種 (<see cref="IsSingleSelection"/> が true、単勝・複勝) における馬番。
    /// 複数頭の券種に対して呼んではならない (例外をスローする)。
    /// </summary>
    public int HorseNum
    {
        get
        {
            // IsSingleSelection reads SelectionCount from Specs; Tansho and Fukusho pass, and any
            // two- or three-number type throws instead of returning only its first number.
            if (!IsSingleSelection)
            {
                throw new InvalidOperationException(
                    $"券種 {TicketType} は組番を持つため単一の馬番として読めません。{nameof(Combination)} を使ってください。");
            }

            return Combination[0];
        }
    }

    /// <summary>
    /// 1 買い目の金額の上限。
    /// </summary>
    public const int MaxAmount = 1_000_000;

    /// <summary>
    /// 投票 1 回分の合計金額の上限。
    /// </summary>
    public const int MaxTotalAmount = 1_000_000;

    /// <summary>
    /// 投票データCSV の1行分を生成する。
    /// 列: 開催日,場名,レース番号,券種コード,NORMAL,(空),組番,金額。
    /// </summary>
    public string ToIpatGoDataString()
    {
        // The indexers need no guard because the constructor has already proved that JyoCd and
        // TicketType are keys of these tables.
        var courseName = JyoCdToIpatGoCourseName[JyoCd];
        var spec = Specs[TicketType];
        // Each number is padded to two digits with the invariant culture, and the numbers are
        // joined by hyphens: Umaren [3,7] gives "03-07", and Tansho [12] gives "12".
        var combination = string.Join("-", Combination.Select(n => n.ToString("D2", CultureInfo.InvariantCulture)));

        // For Umaren [3,7] at 500 yen in race 11 at course "05", the row is the date followed by
        // ",TOKYO,11,UMAREN,NORMAL,,03-07,500". The sixth column is always empty, and the race
        // number is not padded.
        return $"{KaisaiDate},{courseName},{RaceNum},{spec.Code},NORMAL,,{combination},{Amount}";
    }

    /// <summary>
    /// <see cref="ToIpatGoDataString"/> が生成したCSV1行から <see cref="VoteTicket"/> を復元する。
    /// WIN5 を除く 8 券種を対象とする。
    /// 行の形式が不正 (列数違い・未知の券種コード・値域外など) なら false。
    /// </summary>
    public static bool TryParseIpatGoDataString(string? data, out VoteTicket? ticket)
    {
        // The out value is cleared first, so every false return leaves ticket as null.
        ticket = null;
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        // 列: 開催日,場名,レース番号,券種コード,NORMAL,(空),組番,金額。
        var record = data.Split(',');
        // A row written by Win5VoteTicket also has eight columns; it is rejected by the next
        // check, because its fifth column is empty rather than NORMAL.
        if (record.Length != 8)
        {
            return false;
        }

        var ticketTypeCode = record[3];
        // NORMAL is compared case-sensitively, while the type code below is matched ignoring case.
        if (record[4] != "NORMAL" || !string.IsNullOrEmpty(record[5]))
        {
            return false;
        }

        // 未知の券種コード (WIN5 等) は不正な行として扱う。
        if (!CodeToTicketType.TryGetValue(ticketTypeCode, out var ticketType))
        {
            return false;
        }

        if (!IpatGoCourseNameToJyoCd.TryGetValue(record[1], out var jyoCd))
        {
            return false;
        }

        // NumberStyles.None forbids a sign, spaces and separators, so "+11" or " 11" fail; the 1
        // to 12 range is left to the constructor.
        if (!int.TryParse(record[2], NumberStyles.None, CultureInfo.InvariantCulture, out var raceNum))
        {
            return false;
        }

        // Splitting on '-' gives one part per number; the count is not checked here, because the
        // constructor compares it with the type's SelectionCount.
        var combinationParts = record[6].Split('-');
        var combination = new int[combinationParts.Length];
        for (var i = 0; i < combinationParts.Length; i++)
        {
            // Each part must be exactly two digits, like the D2 output: "3" and "003" fail, while
            // "00" parses to 0 and is then rejected by the constructor's range check.
            if (combinationParts[i].Length != 2
                || !int.TryParse(combinationParts[i], NumberStyles.None, CultureInfo.InvariantCulture, out combination[i]))
            {
                return false;
            }
        }

        if (!int.TryParse(record[7], NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
        {
            return false;
        }

        // Reusing the constructor keeps all value checks in one place; any exception it throws is
        // turned into false, so a malformed row never throws out of this method.
        try
        {
            ticket = new VoteTicket(record[0], jyoCd, raceNum, ticketType, combination, amount);
            return true;
        }
        catch (Exception)
        {
            // 値域チェック (日付・レース番号・組番・金額) に違反した行は不正入力として扱い
            // 例外ではなく false を返す。
            return false;
        }
    }

    /// <summary>投票データCSVの1行が WIN5 の行 (券種コード列が "WIN5") かどうか。</summary>
    public static bool IsWin5DataString(string? data)
    {
        // Only the fourth column is examined, compared case-sensitively with "WIN5"; the other
        // columns are not validated, so any line with at least four columns and that code returns
        // true.
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        var record = data.Split(',');
        return record.Length >= 4 && record[3] == "WIN5";
    }
}

/// <summary>
/// WIN5 の買い目 (第1レース〜第5レースの各区間の馬番と、1組合せあたりの金額)。
/// </summary>
public sealed class Win5VoteTicket
{
    /// <summary>第1レース〜第5レースの5区間 (固定)。</summary>
    public const int SegmentCount = 5;

    /// <summary>
    /// 投票総額 (組合せ点数×金額) の上限。
    /// </summary>
    public const int MaxTotalAmount = 1_000_000;

    /// <summary>開催日 (yyyyMMdd) 。</summary>
    public string KaisaiDate { get; }

    /// <summary>
    /// 各区間 (第1〜第5レース) の馬番。区間ごとに重複のない 1 頭以上を必須とし、
    /// 昇順に並び替えて保持する (正規化)。
    /// </summary>
    public IReadOnlyList<IReadOnlyList<int>> Selections { get; }

    /// <summary>1組合せあたりの金額 (100円単位・100円以上)。</summary>
    public int AmountPerCombination { get; }

    /// <summary>全区間の選択数の積 (組合せ点数)。</summary>
    public int CombinationCount { get; }

    /// <summary>投票総額 (<see cref="CombinationCount"/> × <see cref="AmountPerCombination"/>)。</summary>
    public int TotalAmount { get; }

    /// <summary>
    /// 開催日・各区間の馬番・金額を検証して構築する。
    /// </summary>
    public Win5VoteTicket(
        string kaisaiDate,
        IReadOnlyList<IReadOnlyList<int>> selections,
        int amountPerCombination)
    {
        // Checks run in this order: date, null, segment count, then emptiness, range and
        // duplicates for each segment, then amount, then total. The normalized list and pointCount
        // are built in the same loop.
        const int MaxHorseNumber = 18;

        if (string.IsNullOrWhiteSpace(kaisaiDate)
            || !DateTime.TryParseExact(kaisaiDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new ArgumentException("開催日は yyyyMMdd の8桁の暦日で指定してください。", nameof(kaisaiDate));
        }

        if (selections is null)
        {
            throw new ArgumentNullException(nameof(selections));
        }

        if (selections.Count != SegmentCount)
        {
            throw new ArgumentException(
                $"WIN5の組番は{SegmentCount}区間で指定してください (指定: {selections.Count}区間)。",
                nameof(selections));
        }

        var normalized = new List<IReadOnlyList<int>>(SegmentCount);
        // pointCount starts at 1 and is multiplied by each segment's size, so sizes 2,1,3,1,1 give
        // 6 combinations. A segment holds at most 18 distinct numbers, so the product is at most
        // 18^5 = 1,889,568 and fits in an int.
        var pointCount = 1;
        for (var i = 0; i < selections.Count; i++)
        {
            var segment = selections[i];
            if (segment is null || segment.Count == 0)
            {
                throw new ArgumentException(
                    $"{i + 1}区間目の馬番を1頭以上指定してください。",
                    nameof(selections));
            }

            // A new set for each segment lets the same horse number appear in different segments,
            // but not twice in one segment.
            var seen = new HashSet<int>();
            foreach (var horseNum in segment)
            {
                if (horseNum is < 1 or > MaxHorseNumber)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(selections),
                        horseNum,
                        $"{i + 1}区間目の馬番は1〜{MaxHorseNumber}で指定してください。");
                }

                if (!seen.Add(horseNum))
                {
                    throw new ArgumentException(
                        $"{i + 1}区間目に馬番の重複があります。",
                        nameof(selections));
                }
            }

            var sorted = segment.OrderBy(h => h).ToList();
            normalized.Add(sorted);
            pointCount *= sorted.Count;
        }

        // There is no per-combination upper bound here; only the total check below limits the
        // amount.
        if (amountPerCombination < 100 || amountPerCombination % 100 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amountPerCombination),
                amountPerCombination,
                "金額は100円単位・100円以上で指定してください。");
        }

        // Multiplying as long keeps the product exact for large amounts: 6 combinations at 200 yen
        // give 1,200, while 6 at 200,000 give 1,200,000 and throw.
        var total = (long)pointCount * amountPerCombination;
        if (total > MaxTotalAmount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(amountPerCombination),
                amountPerCombination,
                $"投票総額 ({total:N0}円) が上限 ({MaxTotalAmount:N0}円) を超えています。組番点数または金額を見直してください。");
        }

        KaisaiDate = kaisaiDate;
        Selections = normalized;
        AmountPerCombination = amountPerCombination;
        CombinationCount = pointCount;
        // The cast cannot lose value, because total was just checked to be at most 1,000,000.
        TotalAmount = (int)total;
    }

    /// <summary>
    /// 投票データCSV の1行分を WIN5 で生成する。
    /// </summary>
    public string ToIpatGoDataString()
    {
        // 各区間の馬番を2桁で連結し、区間同士をハイフンで区切って組番を構成する。
        const string segmentSeparator = "-";
        // Numbers within a segment are concatenated with no separator, and segments are joined by
        // hyphens: {1,2},{3},{4,5,6},{7},{8} gives "0102-03-040506-07-08".
        var combination = string.Join(
            segmentSeparator,
            Selections.Select(segment => string.Concat(segment.Select(h => h.ToString("D2")))));

        // The course and race columns are empty and the fifth column is not NORMAL, so
        // IsWin5DataString accepts this row and VoteTicket.TryParseIpatGoDataString rejects it.
        // The last column is the per-combination amount, not TotalAmount.
        return $"{KaisaiDate},,,WIN5,,,{combination},{AmountPerCombination}";
    }
}
