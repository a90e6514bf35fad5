/*
 * Turns a comma-separated IPAT GO purchase string into Japanese display text and pulls out
 * single-horse or single-point values. The fields are date, course, race number, ticket type,
 * method, multi flag, combination and amount. Every public entry point except GetTicketTypeName
 * and FormatCombinationText goes through TryParse, which builds a ParsedTicket whose fields are
 * already rendered as text. When parsing fails, FormatTicketLine returns the input unchanged,
 * FormatRaceLabel returns null, and the TryParse* methods return false with zeroed or empty
 * outputs. All lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT GO 購入結果の generatedDataString を JRA IPAT 風の日本語表示にする。
/// </summary>
public static class IpatGoTicketFormatter
{
    /// <summary>
    /// An unknown course code makes TryParse reject the whole string. Ticket-type and method codes
    /// that are not in their tables are shown as the raw code instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CourseNameToJapanese =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SAPPORO"] = "札幌",
            ["HAKODATE"] = "函館",
            ["FUKUSHIMA"] = "福島",
            ["NIIGATA"] = "新潟",
            ["TOKYO"] = "東京",
            ["NAKAYAMA"] = "中山",
            ["CHUKYO"] = "中京",
            ["KYOTO"] = "京都",
            ["HANSHIN"] = "阪神",
            ["KOKURA"] = "小倉"
        };

    /// <summary>
    /// Shared by GetTicketTypeName and TryParse; a code missing from this table is displayed as it
    /// stands.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TicketTypeCodeToJapanese =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TANSYO"] = "単勝",
            ["FUKUSYO"] = "複勝",
            ["WAKUREN"] = "枠連",
            ["UMAREN"] = "馬連",
            ["WIDE"] = "ワイド",
            ["UMATAN"] = "馬単",
            ["SANRENPUKU"] = "三連複",
            ["SANRENTAN"] = "三連単"
        };

    /// <summary>
    /// "NORMAL" is not in this table, because FormatMethod treats it (and an empty code) as having
    /// no method before it looks anything up.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MethodCodeToJapanese =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FORMATION"] = "フォーメーション",
            ["BOX"] = "ボックス",
            ["WHEEL"] = "ながし",
            ["WHEEL1B"] = "軸1頭ながし",
            ["WHEEL2B"] = "軸2頭ながし",
            ["WHEEL1"] = "1着ながし",
            ["WHEEL2"] = "2着ながし",
            ["WHEEL3"] = "3着ながし",
            ["WHEEL12"] = "1-2着ながし",
            ["WHEEL13"] = "1-3着ながし",
            ["WHEEL23"] = "2-3着ながし"
        };

    /// <summary>
    /// Null or empty input gives an empty string, and an unknown code comes back unchanged, so
    /// callers always get text they can display.
    /// </summary>
    public static string GetTicketTypeName(string ticketTypeCode)
    {
        if (string.IsNullOrEmpty(ticketTypeCode)) return string.Empty;

        return TicketTypeCodeToJapanese.TryGetValue(ticketTypeCode, out var name) ? name : ticketTypeCode;
    }

    /// <summary>馬番列を票種の並び規則に合わせて表示（着順が意味を持つ票種のみ「→」）。</summary>
    public static string FormatCombinationText(string ticketTypeCode, IReadOnlyList<int> combination)
    {
        if (combination == null || combination.Count == 0) return string.Empty;

        // A single horse gets the "番" suffix whatever the ticket type, so no separator is needed.
        if (combination.Count == 1)
            return $"{combination[0]}番";

        var nums = combination.Select(n => n.ToString(CultureInfo.InvariantCulture));
        // "→" is used only when VoteTicket resolves the code and reports that finish order
        // matters; an unresolvable code falls back to "-". For example, [3, 7] becomes "3→7" or
        // "3-7".
        var separator = VoteTicket.TryGetTicketTypeByCode(ticketTypeCode, out var tt) && VoteTicket.IsFinishOrderSignificant(tt)
            ? "→"
            : "-";
        return string.Join(separator, nums);
    }

    private static string FormatMethod(string methodCode)
    {
        // An empty result means a plain ticket. FormatTicketLine and TryParseTicketCombination
        // both test for Length == 0 to detect this.
        if (string.IsNullOrEmpty(methodCode) || methodCode.Equals("NORMAL", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        return MethodCodeToJapanese.TryGetValue(methodCode, out var m) ? m : methodCode;
    }

    /// <summary>generatedDataString を1件の JRA IPAT 風明細行にする。</summary>
    public static string FormatTicketLine(string ipatGoDataString)
    {
        // The input is returned as it is, so a null input produces null.
        if (!TryParse(ipatGoDataString, out var parsed))
            return ipatGoDataString; // フォールバック: 解釈できなければ原文

        // The parts are joined with spaces in this order: type name, method, "マルチ", combination,
        // amount.
        var parts = new List<string> { parsed.TicketTypeName };
        var m = FormatMethod(parsed.MethodCode);
        if (m.Length > 0)
            parts.Add(m);
        if (parsed.IsMulti)
            parts.Add("マルチ");
        parts.Add(parsed.CombinationText);
        // A method or multi ticket covers several points, so its amount is labelled per point.
        // Example: UMAREN, BOX, "01-03-05", 200 becomes "馬連 ボックス 1-3-5 1点あたり200円". TANSYO, NORMAL,
        // "05", 100 becomes "単勝 5番 100円".
        var isPlainTicket = m.Length == 0 && !parsed.IsMulti;
        parts.Add(isPlainTicket ? parsed.AmountText : $"1点あたり{parsed.AmountText}");

        return string.Join(" ", parts);
    }

    /// <summary>コンボ表示用のレースラベルを返す。パースできない場合は null。</summary>
    public static string? FormatRaceLabel(string ipatGoDataString)
    {
        if (!TryParse(ipatGoDataString, out var parsed))
            return null;

        // The result looks like the yyyy/MM/dd date followed by a space and course name plus race
        // number, for example "東京11R" for TOKYO race 11.
        return $"{parsed.KaisaiDate:yyyy/MM/dd} {parsed.CourseName}{parsed.RaceNumber}R";
    }

    /// <summary>単一馬番のチケットから馬番と金額を取り出す。</summary>
    public static bool TryParseHorseNumberAndAmount(string ipatGoDataString, out int horseNumber, out int amount)
    {
        // HorseNumber is above zero only when the combination is exactly one two-digit token other
        // than "00". Method and multi flags are not checked here.
        if (TryParse(ipatGoDataString, out var parsed) && parsed.HorseNumber > 0)
        {
            horseNumber = parsed.HorseNumber;
            amount = parsed.Amount;
            return true;
        }

        horseNumber = 0;
        amount = 0;
        return false;
    }

    /// <summary>単一馬番のチケットから票種・馬番・金額を取り出す（予期せぬ形式は false）。</summary>
    public static bool TryParseTicket(string ipatGoDataString, out string ticketTypeCode, out int horseNumber, out int amount)
    {
        // The ticket type code returned is the trimmed raw field, in whatever case the input used.
        if (TryParse(ipatGoDataString, out var parsed) && parsed.HorseNumber > 0)
        {
            ticketTypeCode = parsed.TicketTypeCode;
            horseNumber = parsed.HorseNumber;
            amount = parsed.Amount;
            return true;
        }

        ticketTypeCode = string.Empty;
        horseNumber = 0;
        amount = 0;
        return false;
    }

    /// <summary>単点チケットの票種・組み合わせ・金額を取り出す（予期せぬ形式は false）。</summary>
    public static bool TryParseTicketCombination(string ipatGoDataString, out string ticketTypeCode, out IReadOnlyList<int> combination, out int amount)
    {
        // The ticket must consist only of two-digit horse tokens and have no method and no multi
        // flag. FormatMethod is reused here only for its plain-ticket test.
        if (TryParse(ipatGoDataString, out var parsed)
            && parsed.SinglePointCombination != null
            && FormatMethod(parsed.MethodCode).Length == 0
            && !parsed.IsMulti)
        {
            ticketTypeCode = parsed.TicketTypeCode;
            combination = parsed.SinglePointCombination;
            amount = parsed.Amount;
            return true;
        }

        ticketTypeCode = string.Empty;
        combination = Array.Empty<int>();
        amount = 0;
        return false;
    }

    private static string FormatCombination(string combinationField, out int singleHorseNumber, out int[]? singlePointCombination)
    {
        singleHorseNumber = 0;

        // Tokens are separated by '-', which cannot clash with the ',' field separator used in
        // TryParse.
        var tokens = combinationField.Split('-');
        var formatted = new List<string>(tokens.Length);
        var singlePoints = new List<int>(tokens.Length);
        var allSinglePoint = true; // 全トークンが2桁馬番で構成されているか

        foreach (var tok in tokens)
        {
            // フォーメーション: 1トークンに複数候補が連結される（例: "0407"）。2桁ずつ分解し "・" で読む。
            // 2桁1つ（例: "01"）の場合は馬番のみで表記し、単点の馬番として記録する。
            if (tok.Length >= 2 && tok.Length % 2 == 0 && tok.All(char.IsAsciiDigit))
            {
                var parts = new List<string>(tok.Length / 2);
                for (var i = 0; i < tok.Length; i += 2)
                    parts.Add(int.Parse(tok.Substring(i, 2), NumberStyles.None, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                formatted.Add(string.Join("・", parts));

                if (tok.Length == 2)
                    singlePoints.Add(int.Parse(tok, NumberStyles.None, CultureInfo.InvariantCulture)); // 2桁1つ → 単点
                else
                    allSinglePoint = false;
            }
            else
            {
                // A token that is not an even-length digit run, including an empty one, is kept
                // verbatim and stops the result from counting as single-point.
                formatted.Add(tok);
                allSinglePoint = false;
            }
        }

        // The result is non-null only if every token was exactly two digits. For example, "01-03"
        // gives [1, 3], while "0104-03" gives null.
        singlePointCombination = allSinglePoint ? singlePoints.ToArray() : null;

        // A lone two-digit token such as "05" becomes the single horse 5, displayed as "5番"
        // instead of "5".
        if (tokens.Length == 1 && tokens[0].Length == 2 && tokens[0].All(char.IsAsciiDigit))
        {
            singleHorseNumber = int.Parse(tokens[0], NumberStyles.None, CultureInfo.InvariantCulture);
            return $"{singleHorseNumber}番";
        }

        return string.Join("-", formatted);
    }

    private static bool TryParse(string ipatGoDataString, out ParsedTicket parsed)
    {
        // The out parameter must be assigned before the early returns below.
        parsed = default;
        if (string.IsNullOrWhiteSpace(ipatGoDataString))
            return false;

        var fields = ipatGoDataString.Split(',');
        // Fewer than eight fields is rejected; any fields after the eighth are ignored.
        if (fields.Length < 8)
            return false;

        // The date must be exactly eight digits in yyyyMMdd form and must be a real calendar date.
        if (!DateTime.TryParseExact(fields[0].Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var kaisaiDate))
            return false;

        var courseCode = fields[1].Trim();
        if (!CourseNameToJapanese.TryGetValue(courseCode, out var courseName))
            return false;

        // NumberStyles.None accepts digits only, so a sign or decimal point fails the parse.
        // Surrounding spaces are already removed by Trim.
        if (!int.TryParse(fields[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var raceNumber))
            return false;

        var ticketTypeCode = fields[3].Trim();
        var ticketTypeName = TicketTypeCodeToJapanese.TryGetValue(ticketTypeCode, out var tn) ? tn : ticketTypeCode;

        var methodCode = fields[4].Trim();
        // Any value other than "MULTI", including an empty one, is treated as not multi.
        var isMulti = fields[5].Trim().Equals("MULTI", StringComparison.OrdinalIgnoreCase);
        var combinationText = FormatCombination(fields[6].Trim(), out var singleHorse, out var singlePoints);

        var amountField = fields[7].Trim();
        // A numeric amount is shown with group separators; N0 follows the current culture, giving
        // "1,000円" where commas are used. Otherwise the raw text gets "円" appended and the numeric
        // Amount stays 0.
        var amountText = int.TryParse(amountField, NumberStyles.None, CultureInfo.InvariantCulture, out var amountValue)
            ? $"{amountValue:N0}円"
            : amountField + "円";

        parsed = new ParsedTicket(
            kaisaiDate,
            courseName,
            raceNumber,
            ticketTypeCode,
            ticketTypeName,
            methodCode,
            isMulti,
            combinationText,
            amountText,
            singleHorse,
            amountValue,
            singlePoints);
        return true;
    }

    /// <summary>
    /// An immutable result of TryParse. HorseNumber is 0 when the combination is not one two-digit
    /// horse, and SinglePointCombination is null unless every token is a two-digit horse.
    /// </summary>
    private readonly struct ParsedTicket
    {
        public ParsedTicket(DateTime kaisaiDate, string courseName, int raceNumber, string ticketTypeCode,
            string ticketTypeName, string methodCode, bool isMulti, string combinationText, string amountText,
            int horseNumber, int amount, int[]? singlePointCombination)
        {
            KaisaiDate = kaisaiDate;
            CourseName = courseName;
            RaceNumber = raceNumber;
            TicketTypeCode = ticketTypeCode;
            TicketTypeName = ticketTypeName;
            MethodCode = methodCode;
            IsMulti = isMulti;
            CombinationText = combinationText;
            AmountText = amountText;
            HorseNumber = horseNumber;
            Amount = amount;
            SinglePointCombination = singlePointCombination;
        }

        public DateTime KaisaiDate { get; }
        public string CourseName { get; }
        public int RaceNumber { get; }
        public string TicketTypeCode { get; }
        public string TicketTypeName { get; }
        public string MethodCode { get; }
        public bool IsMulti { get; }
        public string CombinationText { get; }
        public string AmountText { get; }
        public int HorseNumber { get; }
        public int Amount { get; }
        public int[]? SinglePointCombination { get; }
    }
}
