/*
 * Defines the catalogue of base keys for past-race columns and offers helpers that turn a base key
 * and a race number N into a column key or a display label. Definitions maps each key to a display
 * name, a scale type, a source tag and a description. Definitions and AllKeys are two separate
 * literals holding the same 29 keys, so a new key must be added to both. AllKeys fixes the column
 * order, while the dictionary serves lookups. Both are built once during static initialization,
 * and a duplicate key in the Definitions initializer would throw there, because the collection
 * initializer calls Add.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration;

/// <summary>
/// 過去走カラムの定数定義。
/// ベースキー（"rank", "jockey"等）とデータベースカラム名のマッピング。
/// 動的カラム名（pastN_rank等）の生成にも使用。
/// </summary>
public static class PastRaceColumnKeys
{
    /// <summary>
    /// 着順
    /// </summary>
    public const string Rank = "rank";

    /// <summary>
    /// 異常区分
    /// </summary>
    public const string IjoCd = "ijoCd";

    /// <summary>
    /// 走破タイム差
    /// </summary>
    public const string TimeDiff = "timeDiff";

    /// <summary>
    /// 走破タイム
    /// </summary>
    public const string Time = "time";

    /// <summary>
    /// 上がり3ハロン
    /// </summary>
    public const string HaronL3 = "haronL3";

    /// <summary>
    /// 1コーナー通過順
    /// </summary>
    public const string Corner1 = "corner1";

    /// <summary>
    /// 2コーナー通過順
    /// </summary>
    public const string Corner2 = "corner2";

    /// <summary>
    /// 3コーナー通過順
    /// </summary>
    public const string Corner3 = "corner3";

    /// <summary>
    /// 4コーナー通過順
    /// </summary>
    public const string Corner4 = "corner4";

    /// <summary>
    /// 騎手コード
    /// </summary>
    public const string Jockey = "jockey";

    /// <summary>
    /// 斤量
    /// </summary>
    public const string Weight = "weight";

    /// <summary>
    /// 枠番
    /// </summary>
    public const string Waku = "waku";

    /// <summary>
    /// 馬番
    /// </summary>
    public const string Umaban = "umaban";

    /// <summary>
    /// オッズ
    /// </summary>
    public const string Odds = "odds";

    /// <summary>
    /// 人気順
    /// </summary>
    public const string Ninki = "ninki";

    /// <summary>
    /// 騎手コード（再掲）
    /// </summary>
    public const string KisyuCode = "kisyuCode";

    /// <summary>
    /// ブリンカー
    /// </summary>
    public const string Blinker = "blinker";

    /// <summary>
    /// 競馬場コード
    /// </summary>
    public const string JyoCd = "jyoCd";

    /// <summary>
    /// 距離（m）
    /// </summary>
    public const string Kyori = "kyori";

    /// <summary>
    /// トラックコード（芝/ダート区分）
    /// </summary>
    public const string TrackCd = "trackCd";

    /// <summary>
    /// 芝馬場状態
    /// </summary>
    public const string SibaBaba = "sibaBaba";

    /// <summary>
    /// ダート馬場状態
    /// </summary>
    public const string DirtBaba = "dirtBaba";

    /// <summary>
    /// 天候
    /// </summary>
    public const string Tenko = "tenko";

    /// <summary>
    /// グレード
    /// </summary>
    public const string GradeCd = "gradeCd";

    /// <summary>
    /// 競走種別
    /// </summary>
    public const string SyubetuCd = "syubetuCd";

    /// <summary>
    /// 出走頭数
    /// </summary>
    public const string Tosu = "tosu";

    /// <summary>
    /// レース間隔（日数）
    /// </summary>
    public const string Interval = "interval";

    /// <summary>
    /// 登録レース数
    /// </summary>
    public const string TorokuRaceCount = "TorokuRaceCount";

    /// <summary>
    /// データ有無
    /// </summary>
    public const string Exists = "exists";

    /// <summary>
    /// 指定したベースキーから動的カラム名（pastN_xxx）を生成する
    /// </summary>
    public static string GetPastNKey(string baseKey, int n) => $"past{n}_{baseKey}";

    /// <summary>
    /// 表示名を生成する（「前1走 着順」のように）
    /// </summary>
    public static string GetPastNDisplayName(string baseKey, int n)
    {
        // The lookup uses the dictionary's default comparer, so it is case-sensitive: "rank"
        // matches but "Rank" does not and falls through to the raw key form. N is not
        // range-checked here, so 0 or a negative N is formatted as given.
        if (Definitions.TryGetValue(baseKey, out var definition))
        {
            // Example: baseKey "haronL3" with n 2 gives "前2走 上がり3F", taking the label from the
            // definition rather than from the key.
            return $"前{n}走 {definition.DisplayName}";
        }
        // An unknown base key gets the same text that GetPastNKey would produce. For example,
        // "foo" with n 3 gives "past3_foo", so callers get a non-empty label even for keys outside
        // the catalogue.
        return $"past{n}_{baseKey}";
    }

    /// <summary>
    /// 全ての過去走カラムキー定義の辞書
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PastRaceColumnDefinition> Definitions
        = new Dictionary<string, PastRaceColumnDefinition>
        {
            // === SE（馬情報）系 ===

            { Rank, new PastRaceColumnDefinition(
                key: Rank,
                displayName: "着順",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "確定着順") },

            { IjoCd, new PastRaceColumnDefinition(
                key: IjoCd,
                displayName: "異常区分",
                scale: ScaleType.Nominal,
                source: "SE",
                description: "0=異常なし, 1=出走取消, 2=発走除外, 3=競走除外, 4=競走中止, 5=失格, 6=落馬再騎乗, 7=降着") },

            { TimeDiff, new PastRaceColumnDefinition(
                key: TimeDiff,
                displayName: "タイム差",
                scale: ScaleType.Ratio,
                source: "SE",
                description: "1着との走破タイム差（秒単位、1着馬は負値）。未提供・出走取消等は欠損（null）") },

            { Time, new PastRaceColumnDefinition(
                key: Time,
                displayName: "走破タイム",
                scale: ScaleType.Ratio,
                source: "SE",
                description: "走破タイム（秒単位）") },

            { HaronL3, new PastRaceColumnDefinition(
                key: HaronL3,
                displayName: "上がり3F",
                scale: ScaleType.Ratio,
                source: "SE",
                description: "上がり3ハロンタイム（秒単位）。未提供・出走取消等は欠損（null）") },

            { Corner1, new PastRaceColumnDefinition(
                key: Corner1,
                displayName: "1角通過順",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "1コーナー通過順位") },

            { Corner2, new PastRaceColumnDefinition(
                key: Corner2,
                displayName: "2角通過順",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "2コーナー通過順位") },

            { Corner3, new PastRaceColumnDefinition(
                key: Corner3,
                displayName: "3角通過順",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "3コーナー通過順位") },

            { Corner4, new PastRaceColumnDefinition(
                key: Corner4,
                displayName: "4角通過順",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "4コーナー通過順位") },

            { Jockey, new PastRaceColumnDefinition(
                key: Jockey,
                displayName: "騎手",
                scale: ScaleType.Nominal,
                source: "SE",
                description: "騎手コード") },

            { Weight, new PastRaceColumnDefinition(
                key: Weight,
                displayName: "斤量",
                scale: ScaleType.Ratio,
                source: "SE",
                description: "負担重量（kg）") },

            { Waku, new PastRaceColumnDefinition(
                key: Waku,
                displayName: "枠番",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "枠番（1〜8）") },

            { Umaban, new PastRaceColumnDefinition(
                key: Umaban,
                displayName: "馬番",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "馬番（1〜18）") },

            { Odds, new PastRaceColumnDefinition(
                key: Odds,
                displayName: "オッズ",
                scale: ScaleType.Ratio,
                source: "SE",
                description: "単勝オッズ") },

            { Ninki, new PastRaceColumnDefinition(
                key: Ninki,
                displayName: "人気",
                scale: ScaleType.Ordinal,
                source: "SE",
                description: "人気順位") },

            { KisyuCode, new PastRaceColumnDefinition(
                key: KisyuCode,
                displayName: "騎手コード",
                scale: ScaleType.Nominal,
                source: "SE",
                description: "騎手コード") },

            { Blinker, new PastRaceColumnDefinition(
                key: Blinker,
                displayName: "ブリンカー",
                scale: ScaleType.Nominal,
                source: "SE",
                description: "ブリンカー使用有無") },

            // === RA（レース情報）系 ===

            { JyoCd, new PastRaceColumnDefinition(
                key: JyoCd,
                displayName: "競馬場",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "競馬場コード") },

            { Kyori, new PastRaceColumnDefinition(
                key: Kyori,
                displayName: "距離",
                scale: ScaleType.Ratio,
                source: "RA",
                description: "レース距離（m）") },

            { TrackCd, new PastRaceColumnDefinition(
                key: TrackCd,
                displayName: "トラック",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "トラックコード（芝/ダート）") },

            { SibaBaba, new PastRaceColumnDefinition(
                key: SibaBaba,
                displayName: "芝馬場状態",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "芝の馬場状態") },

            { DirtBaba, new PastRaceColumnDefinition(
                key: DirtBaba,
                displayName: "ダート馬場状態",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "ダートの馬場状態") },

            { Tenko, new PastRaceColumnDefinition(
                key: Tenko,
                displayName: "天候",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "レース時の天候") },

            { GradeCd, new PastRaceColumnDefinition(
                key: GradeCd,
                displayName: "グレード",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "グレードコード") },

            { SyubetuCd, new PastRaceColumnDefinition(
                key: SyubetuCd,
                displayName: "競走種別",
                scale: ScaleType.Nominal,
                source: "RA",
                description: "競走種別コード") },

            { Tosu, new PastRaceColumnDefinition(
                key: Tosu,
                displayName: "出走頭数",
                scale: ScaleType.Ratio,
                source: "RA",
                description: "出走頭数") },

            // === 計算/CK系 ===

            { Interval, new PastRaceColumnDefinition(
                key: Interval,
                displayName: "レース間隔",
                scale: ScaleType.Ratio,
                source: "計算",
                description: "前走からの日数") },

            { TorokuRaceCount, new PastRaceColumnDefinition(
                key: TorokuRaceCount,
                displayName: "登録レース数",
                scale: ScaleType.Ratio,
                source: "CK",
                description: "CKに登録されているレース数") },

            { Exists, new PastRaceColumnDefinition(
                key: Exists,
                displayName: "データ有無",
                scale: ScaleType.Nominal,
                source: "自動",
                description: "過去走データが存在するか（0/1）") },
        };

    /// <summary>
    /// 全てのキーリスト
    /// </summary>
    public static readonly IReadOnlyList<string> AllKeys = new List<string>
    {
        Rank, IjoCd, TimeDiff, Time, HaronL3,
        Corner1, Corner2, Corner3, Corner4,
        Jockey, Weight, Waku, Umaban, Odds, Ninki, KisyuCode, Blinker,
        JyoCd, Kyori, TrackCd, SibaBaba, DirtBaba, Tenko, GradeCd, SyubetuCd, Tosu,
        Interval, TorokuRaceCount, Exists
    };
}

/// <summary>
/// 過去走カラムの定義情報
/// </summary>
public class PastRaceColumnDefinition
{
    /// <summary>
    /// データベースカラム名
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 尺度タイプ
    /// </summary>
    public ScaleType Scale { get; }

    /// <summary>
    /// データソース
    /// </summary>
    public string Source { get; }

    /// <summary>
    /// 値の意味・エンコーディング説明
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// All five values are stored as given, with no null or empty checks. The get-only properties
    /// make an instance unchangeable after construction, so the shared static Definitions
    /// dictionary can hand the same instances to every caller.
    /// </summary>
    public PastRaceColumnDefinition(
        string key,
        string displayName,
        ScaleType scale,
        string source,
        string description)
    {
        // In every Definitions entry, Key is set to the same constant as the dictionary key, so
        // definition.Key can be fed back into GetPastNKey to build the column name.
        Key = key;
        // DisplayName is the short label that GetPastNDisplayName places after the "前{n}走 "
        // prefix.
        DisplayName = displayName;
        // The entries above use only the Nominal, Ordinal and Ratio values of ScaleType, and this
        // constructor does not restrict the value.
        Scale = scale;
        // Source is free text. The entries use "SE", "RA" and "CK", plus Japanese labels for
        // computed and automatic values, and nothing here limits it to a fixed set.
        Source = source;
        // Description carries value encodings, such as the IjoCd code list and the note that a
        // missing TimeDiff or HaronL3 is null. It is text only and plays no part in any
        // conversion.
        Description = description;
    }
}
