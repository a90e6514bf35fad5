/*
 * Defines the string keys for standard per-horse and per-race dataset columns, a grade-code
 * normalizer, and a table that maps each key to its Japanese display name. GetDisplayName reads
 * that table and falls back to the key itself. DatasetColumnDisplayNames.Resolve calls it as its
 * last step, so any key not handled earlier ends up here.
 */
namespace GalreMex.Services.DatasetGeneration;

/// <summary>
/// SE / RA 系レコードから公開する標準項目名の静的定義。
/// 表示には <see cref="GetDisplayName"/> 経由の日本語項目名を使う。
/// </summary>
public static class ColumnKeys
{
    /// <summary>
    /// Each constant's value is spelled the same as its name, and the display table uses these
    /// constants as keys. A new key must get a value no other key already uses. The table is built
    /// with a collection initializer, which calls Add, so a duplicate value throws
    /// ArgumentException during static initialization and makes the whole class unusable.
    /// </summary>
    public const string RaceId = "RaceId";
    public const string KettoNum = "KettoNum";
    public const string Umaban = "Umaban";
    public const string Wakuban = "Wakuban";
    public const string Bamei = "Bamei";
    public const string SexCd = "SexCd";
    public const string Barei = "Barei";
    public const string KeiroCd = "KeiroCd";
    public const string BaTaijyu = "BaTaijyu";
    public const string ZogenSa = "ZogenSa";
    public const string Futan = "Futan";
    public const string KisyuCode = "KisyuCode";
    public const string ChokyosiCode = "ChokyosiCode";
    public const string TozaiCd = "TozaiCd";
    public const string BanusiCode = "BanusiCode";
    public const string Ninki = "Ninki";
    public const string Blinker = "Blinker";
    public const string MinaraiCd = "MinaraiCd";
    public const string MinaraiGenryo = "MinaraiGenryo";
    public const string IsFirstRun = "IsFirstRun";
    public const string FinalOdds = "FinalOdds";
    public const string FinalPlaceOddsMin = "FinalPlaceOddsMin";
    public const string FinalPlaceOddsMax = "FinalPlaceOddsMax";
    public const string ActualRank = "ActualRank";
    public const string Time = "Time";
    public const string HaronTimeL3 = "HaronTimeL3";
    public const string JyoCd = "JyoCd";
    public const string Kyori = "Kyori";
    public const string TrackCd = "TrackCd";
    public const string GradeCd = "GradeCd";
    public const string TenkoCd = "TenkoCd";
    public const string SibaBabaCd = "SibaBabaCd";
    public const string DirtBabaCd = "DirtBabaCd";
    public const string SyussoTosu = "SyussoTosu";
    public const string RaceDate = "RaceDate";
    public const string RaceNum = "RaceNum";
    public const string YoubiCd = "YoubiCd";
    public const string Kaiji = "Kaiji";
    public const string Nichiji = "Nichiji";
    public const string SyubetuCd = "SyubetuCd";
    public const string JyuryoCd = "JyuryoCd";
    public const string TorokuTosu = "TorokuTosu";
    public const string Honsho1 = "Honsho1";
    public const string Mae3F = "Mae3F";
    public const string Ato3F = "Ato3F";

    /// <summary>
    /// This is a grade value, not a column key, and it has no entry in the display table.
    /// NormalizeGradeCd returns it for null or empty input, so both cases become the same value,
    /// "N".
    /// </summary>
    public const string GradeCdNoGrade = "N";
    /// <summary>
    /// This key does have a display entry ("存在フラグ"), so GetDisplayName translates it like the
    /// standard columns above.
    /// </summary>
    public const string ExistsFlag = "ExistsFlag";

    /// <summary>
    /// GradeCd が null または空のとき <see cref="GradeCdNoGrade"/> に寄せ、
    /// このメソッドを通る値は必ず non-null にする。
    /// </summary>
    public static string NormalizeGradeCd(string? gradeCd) =>
        string.IsNullOrEmpty(gradeCd) ? GradeCdNoGrade : gradeCd;

    /// <summary>
    /// 列キーから日本語表示名への対応表。
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> ToDisplayName =
       new System.Collections.Generic.Dictionary<string, string>
       {
           { RaceId, "レースID" },
           { KettoNum, "血統登録番号" },
           { Umaban, "馬番" },
           { Wakuban, "枠番" },
           { Bamei, "馬名" },
           { SexCd, "性別" },
           { Barei, "馬齢" },
           { KeiroCd, "毛色" },
           { BaTaijyu, "馬体重" },
           { ZogenSa, "体重増減" },
           { Futan, "斤量" },
           { KisyuCode, "騎手" },
           { ChokyosiCode, "調教師" },
           { TozaiCd, "所属" },
           { BanusiCode, "馬主" },
           { Ninki, "人気順" },
           { Blinker, "ブリンカー" },
           { MinaraiCd, "見習い区分" },
            { MinaraiGenryo, "騎手減量(kg)" },
           { IsFirstRun, "初出走" },
           { FinalOdds, "確定単勝オッズ" },
           { FinalPlaceOddsMin, "確定複勝オッズ（最低）" },
           { FinalPlaceOddsMax, "確定複勝オッズ（最高）" },
           { ActualRank, "確定着順" },
           { Time, "走破タイム" },
           { HaronTimeL3, "上がり3F" },
           { JyoCd, "競馬場" },
           { Kyori, "距離" },
           { TrackCd, "トラック" },
           { GradeCd, "グレード" },
           { TenkoCd, "天候" },
           { SibaBabaCd, "芝馬場状態" },
           { DirtBabaCd, "ダート馬場状態" },
           { SyussoTosu, "出走頭数" },
           { RaceDate, "レース日" },
           { RaceNum, "レース番号" },
           { YoubiCd, "曜日" },
           { Kaiji, "回次" },
           { Nichiji, "日次" },
           { SyubetuCd, "競走種別" },
           { JyuryoCd, "重量種別" },
           { TorokuTosu, "登録頭数" },
           { Honsho1, "1着賞金" },
           { Mae3F, "前半3F" },
           { Ato3F, "後半3F" },
           { ExistsFlag, "存在フラグ" },
       };

    /// <summary>
    /// The lookup falls back to the raw key rather than throwing. For example, "HaronTimeL3"
    /// returns "上がり3F", and an unregistered "Foo" returns "Foo". A null key still throws
    /// ArgumentNullException, because the backing object is a Dictionary.
    /// </summary>
    public static string GetDisplayName(string key) =>
        ToDisplayName.TryGetValue(key, out var name) ? name : key;
}
