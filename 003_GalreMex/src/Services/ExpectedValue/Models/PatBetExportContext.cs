/*
 * Holds the race header fields for the bet text and reads them from fixed positions of a race id
 * string. TryParse returns null instead of throwing when the id is too short or any field fails to
 * parse.
 */
namespace GalreMex.Services.ExpectedValue.Models;

/// <summary>
/// AiBet.txt / Bet.txt フォーマットの出力に必要なコンテキスト
/// </summary>
public class PatBetExportContext
{
    /// <summary>競馬場名</summary>
    public string CourseName { get; set; } = string.Empty;

    /// <summary>開催年（西暦 - 2018）</summary>
    public int Year { get; set; }

    /// <summary>開催月</summary>
    public int Month { get; set; }

    /// <summary>開催日</summary>
    public int Day { get; set; }

    /// <summary>開催回</summary>
    public int Kai { get; set; }

    /// <summary>開催日数</summary>
    public int Nichi { get; set; }

    /// <summary>レース番号</summary>
    public int RaceNum { get; set; }

    /// <summary>
    /// 16桁 RaceId から出力用コンテキストを生成する。解析できない場合は null
    /// </summary>
    public static PatBetExportContext? TryParse(string? raceId, string? courseName)
    {
        // Ids shorter than 16 characters are rejected, while longer ids are accepted and their
        // extra characters are ignored.
        if (string.IsNullOrEmpty(raceId) || raceId.Length < 16) return null;

        if (!int.TryParse(raceId.Substring(0, 4), out var fullYear)) return null;
        if (!int.TryParse(raceId.Substring(4, 2), out var month)) return null;
        if (!int.TryParse(raceId.Substring(6, 2), out var day)) return null;
        // Characters 8–9 are never read. For "2024031506010203", month 3 and day 15 are read
        // first, then kai 1, nichi 2 and race 3.
        if (!int.TryParse(raceId.Substring(10, 2), out var kai)) return null;
        if (!int.TryParse(raceId.Substring(12, 2), out var nichi)) return null;
        if (!int.TryParse(raceId.Substring(14, 2), out var raceNum)) return null;

        // Year keeps the offset form, so 2024 becomes 6. A null course name becomes an empty
        // string, so the header never prints a null.
        return new PatBetExportContext
        {
            CourseName = courseName ?? string.Empty,
            Year = fullYear - 2018,
            Month = month,
            Day = day,
            Kai = kai,
            Nichi = nichi,
            RaceNum = raceNum
        };
    }
}
