// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// JRA-VAN code tables (public JRA code meanings) as enums with parse/display helpers.
namespace JvLinkWrapper.Enums;

/// <summary>競馬場コード (中央 01-10)。値はコードの数値。</summary>
public enum RaceCourseCode
{
    None = 0,
    Sapporo = 1,
    Hakodate = 2,
    Fukushima = 3,
    Niigata = 4,
    Tokyo = 5,
    Nakayama = 6,
    Chukyo = 7,
    Kyoto = 8,
    Hanshin = 9,
    Kokura = 10,
}

public static class RaceCourseCodeExtensions
{
    private static readonly string[] Names = { "", "札幌", "函館", "福島", "新潟", "東京", "中山", "中京", "京都", "阪神", "小倉" };
    private static readonly string[] ShortNames = { "", "札", "函", "福", "新", "東", "中", "名", "京", "阪", "小" };

    /// <summary>JV-Link の2桁コードから。中央以外・不正値は None。</summary>
    public static RaceCourseCode ParseFromJvData(string? jyoCd)
        => int.TryParse(jyoCd?.Trim(), out var n) && n is >= 1 and <= 10 ? (RaceCourseCode)n : RaceCourseCode.None;

    /// <summary>2桁コード ("01"〜"10")。None は空文字。</summary>
    public static string ToJvData(this RaceCourseCode code) => code == RaceCourseCode.None ? "" : ((int)code).ToString("D2");

    /// <summary>場名（札幌、函館…）。</summary>
    public static string GetName(this RaceCourseCode code) => (int)code is >= 1 and <= 10 ? Names[(int)code] : "";

    /// <summary>2文字の場名（中央はすべて2文字）。</summary>
    public static string GetTwoCharName(this RaceCourseCode code) => code.GetName();

    /// <summary>1文字略称（札、函…、中京は「名」）。</summary>
    public static string GetShortName(this RaceCourseCode code) => (int)code is >= 1 and <= 10 ? ShortNames[(int)code] : "";
}

/// <summary>異常区分コード (0:なし 1:出走取消 2:発走除外 3:競走除外 4:競走中止 5:失格 6:落馬再騎乗 7:降着)。</summary>
public enum AbnormalCode
{
    None = 0,
    出走取消 = 1,
    発走除外 = 2,
    競走除外 = 3,
    中止 = 4,
    失格 = 5,
    再騎乗 = 6,
    降着 = 7,
}

public static class AbnormalCodeExtensions
{
    public static AbnormalCode ParseFromJvData(string? ijyoCd)
        => int.TryParse(ijyoCd?.Trim(), out var n) && n is >= 1 and <= 7 ? (AbnormalCode)n : AbnormalCode.None;

    public static string GetName(this AbnormalCode code) => code switch
    {
        AbnormalCode.出走取消 => "出走取消",
        AbnormalCode.発走除外 => "発走除外",
        AbnormalCode.競走除外 => "競走除外",
        AbnormalCode.中止 => "競走中止",
        AbnormalCode.失格 => "失格",
        AbnormalCode.再騎乗 => "落馬再騎乗",
        AbnormalCode.降着 => "降着",
        _ => "",
    };

    /// <summary>出走しなかった（出走取消・発走除外・競走除外）か。</summary>
    public static bool IsNonStarter(this AbnormalCode code)
        => code is AbnormalCode.出走取消 or AbnormalCode.発走除外 or AbnormalCode.競走除外;
}

/// <summary>騎手見習コード (0:なし 1:☆1kg減 2:△2kg減 3:▲3kg減 4:◇2kg減 (女性))。</summary>
public enum ApprenticeCode
{
    None = 0,
    OneKg = 1,
    TwoKg = 2,
    ThreeKg = 3,
    FemaleTwoKg = 4,
}

public static class ApprenticeCodeExtensions
{
    public static ApprenticeCode ParseFromJvData(string? minaraiCd)
        => int.TryParse(minaraiCd?.Trim(), out var n) && n is >= 1 and <= 4 ? (ApprenticeCode)n : ApprenticeCode.None;

    public static string GetSymbol(this ApprenticeCode code) => code switch
    {
        ApprenticeCode.OneKg => "☆",
        ApprenticeCode.TwoKg => "△",
        ApprenticeCode.ThreeKg => "▲",
        ApprenticeCode.FemaleTwoKg => "◇",
        _ => "",
    };

    public static int GetWeightReductionKg(this ApprenticeCode code) => code switch
    {
        ApprenticeCode.OneKg => 1,
        ApprenticeCode.TwoKg => 2,
        ApprenticeCode.ThreeKg => 3,
        ApprenticeCode.FemaleTwoKg => 2,
        _ => 0,
    };
}

/// <summary>曜日コード (1:土 2:日 3:祝 4:月 5:火 6:水 7:木 8:金)。</summary>
public enum DayOfWeekCode
{
    None = 0,
    Sat = 1,
    Sun = 2,
    Holiday = 3,
    Mon = 4,
    Tue = 5,
    Wed = 6,
    Thu = 7,
    Fri = 8,
}

public static class DayOfWeekCodeExtensions
{
    public static DayOfWeekCode ParseFromJvData(string? youbiCd)
        => int.TryParse(youbiCd?.Trim(), out var n) && n is >= 1 and <= 8 ? (DayOfWeekCode)n : DayOfWeekCode.None;
}

/// <summary>馬場の種類。</summary>
public enum SurfaceTypeCode
{
    None = 0,
    Turf = 1,
    Dirt = 2,
    Sand = 3,
}

/// <summary>平地・障害の区分。</summary>
public enum TrackCategoryCode
{
    None = 0,
    Flat = 1,
    Jump = 2,
}

/// <summary>トラックコード (10-22:芝 23-26:ダート 27-29:サンド 51-59:障害)。</summary>
public readonly record struct Track(string Code, TrackCategoryCode Category, SurfaceTypeCode Surface)
{
    public static Track ParseFromJvData(string? trackCd)
    {
        var code = trackCd?.Trim() ?? "";
        if (!int.TryParse(code, out var n)) return new Track(code, TrackCategoryCode.None, SurfaceTypeCode.None);
        return n switch
        {
            >= 10 and <= 22 => new Track(code, TrackCategoryCode.Flat, SurfaceTypeCode.Turf),
            >= 23 and <= 26 => new Track(code, TrackCategoryCode.Flat, SurfaceTypeCode.Dirt),
            >= 27 and <= 29 => new Track(code, TrackCategoryCode.Flat, SurfaceTypeCode.Sand),
            >= 51 and <= 59 => new Track(code, TrackCategoryCode.Jump, n is 55 or 56 or 57 ? SurfaceTypeCode.Dirt : SurfaceTypeCode.Turf),
            _ => new Track(code, TrackCategoryCode.None, SurfaceTypeCode.None),
        };
    }

    public bool IsTurf => Surface == SurfaceTypeCode.Turf;
    public bool IsDirt => Surface is SurfaceTypeCode.Dirt or SurfaceTypeCode.Sand;
}

/// <summary>馬記号コード（主なもの: 01 (抽) 02 [抽] 03 (父) 04 (市) 05 (地) 06 [地]）。</summary>
public enum HorseSymbolCode
{
    None = 0,
    Chusen = 1,
    ChusenKakko = 2,
    Chichi = 3,
    Ichi = 4,
    Chi = 5,
    ChiKakko = 6,
}

public static class HorseSymbolCodeExtensions
{
    public static HorseSymbolCode ParseFromJvData(string? umaKigoCd)
        => int.TryParse(umaKigoCd?.Trim(), out var n) && n is >= 1 and <= 6 ? (HorseSymbolCode)n : HorseSymbolCode.None;

    public static string GetSymbol(this HorseSymbolCode code) => code switch
    {
        HorseSymbolCode.Chusen => "(抽)",
        HorseSymbolCode.ChusenKakko => "[抽]",
        HorseSymbolCode.Chichi => "(父)",
        HorseSymbolCode.Ichi => "(市)",
        HorseSymbolCode.Chi => "(地)",
        HorseSymbolCode.ChiKakko => "[地]",
        _ => "",
    };
}
