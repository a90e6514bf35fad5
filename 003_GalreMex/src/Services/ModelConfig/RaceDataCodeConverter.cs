/*
 * Turns raw JV-Data code strings and integer fields of thoroughbred race records into short
 * Japanese display text. Each converter is a stateless static method: most match known codes in a
 * switch and send everything else, null included, to the shared "-" mark. The course, apprentice,
 * track, weekday, weather and going converters first parse the code through JvLinkWrapper types
 * and then translate the result. The weather and going converters rewrite that library's "--"
 * placeholder into the same "-", so callers see a single missing-value form.
 */
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Enums;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// サラブレッド系競走馬の競走データコードを日本語提示文字列に変換する。
/// 欠測値はすべてハイフン（"-"）で統一する。空文字・空白などの非表示値は返さない。
/// </summary>
public static class RaceDataCodeConverter
{
    /// <summary>
    /// Missing-value marker used by most converters for unknown input; ToLocalMissingMark also maps
    /// "--" onto it.
    /// </summary>
    private const string MissingMark = "-";

    /// <summary>
    /// 性別コードから漢字表現を返す。
    /// </summary>
    /// <param name="sexCd">JRAサラブレッド系UM.SexCD（1=牡、2=牝、3=騸）</param>
    public static string GetSexText(string? sexCd)
    {
        // Matching is exact string equality, so padded values such as " 1" or "01" fall to the
        // missing mark.
        return sexCd switch
        {
            "1" => "牡",
            "2" => "牝",
            "3" => "騸",
            _ => MissingMark
        };
    }

    /// <summary>
    /// 毛色コードから漢字表現を返す。
    /// </summary>
    /// <param name="keiroCd">JRAサラブレッド系UM.KeiroCD（01-11）</param>
    public static string GetKeiroText(string? keiroCd)
    {
        // Codes must be two digits; "1" does not match "01" and returns "-".
        return keiroCd switch
        {
            "01" => "栗毛",
            "02" => "栃栗",
            "03" => "鹿毛",
            "04" => "黒鹿",
            "05" => "青鹿",
            "06" => "青毛",
            "07" => "芦毛",
            "08" => "栗粕",
            "09" => "鹿粕",
            "10" => "青粕",
            "11" => "白毛",
            _ => MissingMark
        };
    }

    /// <summary>
    /// 東西所属コードから日本語表現を返す。
    /// </summary>
    /// <param name="tozaiCd">JRAサラブレッド系UM.TozaiCD（1=美浦、2=栗東、3=地方、4=外国）</param>
    public static string GetTozaiText(string? tozaiCd)
    {
        return tozaiCd switch
        {
            "1" => "美浦",
            "2" => "栗東",
            "3" => "地方",
            "4" => "外国",
            _ => MissingMark
        };
    }

    /// <summary>
    /// ブリンカーコードから日本語表現を返す。
    /// 1以外（0・2・不明・空文字）は無しをデフォルトとする。
    /// </summary>
    /// <param name="blinker">JRAサラブレッド系UM.Blinker（1=有、それ以外=無）</param>
    public static string GetBlinkerText(string? blinker)
    {
        // Only the exact string "1" counts as present; null, empty and every other value return
        // "無", so this converter never yields the missing mark.
        return blinker == "1" ? "有" : "無";
    }

    /// <summary>
    /// 見習コードから日本語表現を返す。
    /// JvLinkWrapperのApprenticeCode拡張メソッドを使用する。
    /// </summary>
    /// <param name="minaraiCd">JRAサラブレッド系RACE.MinaraiCD</param>
    public static string GetMinaraiText(string? minaraiCd)
    {
        // A null code is passed as an empty string so the parser always gets a value; when the
        // parsed code has no symbol, the missing mark is returned.
        var symbol = ApprenticeCodeExtensions.ParseFromJvData(minaraiCd ?? string.Empty).GetSymbol();
        return !string.IsNullOrEmpty(symbol) ? symbol : MissingMark;
    }

    /// <summary>
    /// 競馬場コードから日本語表記の競走施行場名を返す。
    /// 中央競馬（JRA）の2桁コードを対象とする。
    /// RaceCourseCodeExtensions.GetTwoCharNameを使用して正規の略称を取得する。
    /// </summary>
    /// <param name="jyoCd">JRAサラブレッド系RACE.JyoCD</param>
    public static string GetJyoText(string? jyoCd)
    {
        // Null, empty and whitespace codes are rejected before parsing.
        if (string.IsNullOrWhiteSpace(jyoCd))
        {
            return MissingMark;
        }

        // RaceCourseCodeに存在しないコードはParseFromJvDataがNoneを返すため、"-"（欠測）扱いとする。
        var course = RaceCourseCodeExtensions.ParseFromJvData(jyoCd);
        // Codes the parser does not recognize come back as None and are shown as missing instead
        // of as a name.
        if (course == JvLinkWrapper.Enums.RaceCourseCode.None)
        {
            return MissingMark;
        }

        var name = course.GetTwoCharName();
        return string.IsNullOrEmpty(name) ? MissingMark : name;
    }

    /// <summary>
    /// 芝ダート区分コードから日本語表現を返す。
    /// JvLinkWrapperのTrackで区分を判定し、障害は「障害」、それ以外は芝・ダート・サンドで返す。
    /// </summary>
    /// <param name="trackCd">JRAサラブレッド系RACE.TrackCD</param>
    public static string GetTrackText(string? trackCd)
    {
        var track = JvLinkWrapper.Enums.Track.ParseFromJvData(trackCd ?? string.Empty);

        // 障害はTrackCD区分から識別する
        if (track.Category == TrackCategoryCode.Jump)
        {
            // Category is checked before surface, so a jump track returns "障害" whatever its
            // surface value.
            return "障害";
        }

        // Surfaces outside these three, including those parsed from a null or empty code, fall
        // through to "-".
        return track.Surface switch
        {
            SurfaceTypeCode.Turf => "芝",
            SurfaceTypeCode.Dirt => "ダ",
            SurfaceTypeCode.Sand => "サンド",
            _ => MissingMark
        };
    }

    /// <summary>
    /// グレードコードから日本語表現を返す。
    /// </summary>
    /// <param name="gradeCd">JRAサラブレッド系RACE.GradeCD</param>
    public static string GetGradeText(string? gradeCd)
    {
        // Letter codes are case-sensitive: "a" returns "-", not "G1".
        return gradeCd switch
        {
            "A" => "G1",
            "B" => "G2",
            "C" => "G3",
            "D" => "重賞",
            "E" => "特別",
            "F" => "J·G1",
            "G" => "J·G2",
            "H" => "J·G3",
            "L" => "L",
            _ => MissingMark
        };
    }

    /// <summary>
    /// 天候コードから日本語表現を返す。
    /// JvCodeConverterのGetWeatherName()で表示値を取得し、欠測値表現「--」を「-」に置換する。
    /// </summary>
    /// <param name="tenkoCd">JRAサラブレッド系SE.TenkoCD（1=晴、2=曇、3=雨、4=小雨、5=雪、6=小雪、7=霧、8=雷雨）</param>
    public static string GetTenkoText(string? tenkoCd)
    {
        // Weather text other than "--" is passed through from JvCodeConverter unchanged.
        return ToLocalMissingMark(JvCodeConverter.GetWeatherName(tenkoCd));
    }

    /// <summary>
    /// 馬場状態コードから日本語表現を返す。
    /// JvCodeConverterのGetBabaCondition()で表示値を取得し、欠測値表現「--」を「-」に置換する。
    /// </summary>
    /// <param name="babaCd">JRAサラブレッド系トラック状態コード（SE.BabaCD等。1=良、2=稍重、3=重、4=不良）</param>
    public static string GetBabaText(string? babaCd)
    {
        return ToLocalMissingMark(JvCodeConverter.GetBabaCondition(babaCd));
    }

    /// <summary>
    /// JvCodeConverterが返す欠測値表現「--」を本クラスのハイフン欠測値表記「-」に置換する。
    /// </summary>
    private static string ToLocalMissingMark(string displayText)
    {
        // Only the exact two-hyphen string is rewritten; any other text, an empty string included,
        // is returned as it is.
        return displayText == "--" ? MissingMark : displayText;
    }

    /// <summary>
    /// 曜日コードから日本語表現を返す。
    /// 1桁数字コード（1=土 ～ 8=金）。それ以外は欠測扱い。
    /// </summary>
    /// <param name="youbiCd">JRAサラブレッド系RACE.YoubiCD（1～8）</param>
    public static string GetYoubiText(string? youbiCd)
    {
        // The code is parsed to DayOfWeekCode first, so the mapping follows the enum, not the raw
        // digit; enum values not listed yield "-".
        var code = DayOfWeekCodeExtensions.ParseFromJvData(youbiCd ?? string.Empty);
        return code switch
        {
            DayOfWeekCode.Sat => "土",
            DayOfWeekCode.Sun => "日",
            DayOfWeekCode.Holiday => "祝",
            DayOfWeekCode.Mon => "月",
            DayOfWeekCode.Tue => "火",
            DayOfWeekCode.Wed => "水",
            DayOfWeekCode.Thu => "木",
            DayOfWeekCode.Fri => "金",
            _ => MissingMark
        };
    }

    /// <summary>
    /// 競走種別コードから日本語表現を返す。
    /// サラブレッド系を対象とし、ばんえいや地方競馬は対象外。
    /// </summary>
    /// <param name="syubetuCd">JRAサラブレッド系RACE.SyubetuCD（サラブレッド系のみ）</param>
    public static string GetSyubetuText(string? syubetuCd)
    {
        // Unlike most converters, unknown codes, null included, return the generic "サラ系" label,
        // not the missing mark.
        return syubetuCd switch
        {
            "11" => "サラ2歳",
            "12" => "サラ3歳",
            "13" => "サラ3上",
            "14" => "サラ4上",
            _ => "サラ系" // その他のサラブレッド系競走種別は汎用グループ名に寄せる
        };
    }


    /// <summary>
    /// 斤量区分コードから日本語表現を返す。
    /// </summary>
    /// <param name="jyuryoCd">JRAサラブレッド系RACE.JyuryoCD（1=ハンデ、2=別定、3=馬齢、4=定量）</param>
    public static string GetJyuryoText(string? jyuryoCd)
    {
        // Single-digit codes only; "01" or any other value returns "-".
        return jyuryoCd switch
        {
            "1" => "ハンデ",
            "2" => "別定",
            "3" => "馬齢",
            "4" => "定量",
            _ => MissingMark
        };
    }

    /// <summary>
    /// 増減差を数値表現に変換する。
    /// 符号付きのInt32で保持されている。null の場合は欠測を示すハイフンを返す。
    /// </summary>
    /// <param name="zogenSa">JRAサラブレッド系SE.ZogenSa（正負の符号付き整数）</param>
    public static string FormatZogenSa(int? zogenSa)
    {
        // A null difference is missing, while 0 is a real value shown as "0".
        if (zogenSa is null)
        {
            return MissingMark;
        }

        // Positive values get an explicit plus and negatives keep their own minus, e.g. 4 gives
        // "+4" and -6 gives "-6".
        return zogenSa.Value switch
        {
            0 => "0",
            > 0 => $"+{zogenSa.Value}",
            _ => zogenSa.Value.ToString() // 負の値は自然な "-" 符号で表現される
        };
    }

    /// <summary>
    /// タイム値を「分:秒.十分の一」形式に変換する。
    /// 0は欠測を示すハイフンで返す。
    /// </summary>
    /// <param name="time">JRAサラブレッド系SE.Time（秒の十分の一単位）</param>
    public static string FormatTime(int time)
    {
        // Zero doubles as the missing marker, so a time of exactly 0 cannot be shown.
        if (time == 0)
        {
            return MissingMark;
        }

        // The input is in tenths of a second, so 600 units make a minute; for 1234: 1234/600 = 2
        // minutes, (1234%600)/10 = 3 seconds and 1234%10 = 4 tenths.
        var minutes = time / 600;
        var seconds = (time % 600) / 10;
        var decimals = time % 10;

        // Seconds are padded to two digits but minutes are not, so 1234 gives "2:03.4", 755 gives
        // "1:15.5" and 95 gives "0:09.5".
        return $"{minutes}:{seconds:00}.{decimals}";
    }

    /// <summary>
    /// ハロンタイム値を「秒.十分の一」形式に変換する。
    /// 0は欠測を示すハイフンで返す。
    /// </summary>
    /// <param name="haronTime">JRAサラブレッド系RA.HaronTimeL（秒の十分の一表記）</param>
    public static string FormatHaronTime(int haronTime)
    {
        if (haronTime == 0)
        {
            return MissingMark;
        }

        // Same tenths-of-a-second unit but with no minute split: 345 gives "34.5", and 1234 gives
        // "123.4".
        var seconds = haronTime / 10;
        var decimals = haronTime % 10;

        return $"{seconds}.{decimals}";
    }
}
