/*
 * Fills a caller-supplied DataTable with sample rows, giving one string value for each column the
 * table already has, in either a horse-per-row or a race-per-row layout. The two parameterless
 * fill methods query the race data service in a chain: first year, then its first month-day, then
 * races, then the horses returned for a race. At the first failed or empty lookup they fall back
 * to placeholder rows. Column names are matched after an ID_ or Target_ prefix is stripped, and
 * unmatched names yield "-". Both parameterless paths aim for three rows and pad with placeholders
 * when real data runs short.
 */
using System.Data;
using System.Text.RegularExpressions;
using GalreMex.Infrastructure;
using JvLinkWrapper.Models;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.ModelConfig;
using Nordatra.WpfFoundation.Formatting;

namespace GalreMex.Services;

/// <summary>
/// フィールドサンプルデータサービス
/// 実データベースから取得するか、ダミーデータにフォールバック
/// </summary>
public class SampleDataService : ISampleDataService
{
    /// <summary>
    /// The only data source for every lookup here; it is assigned once in the constructor and never
    /// replaced.
    /// </summary>
    private readonly IRaceDataService _raceDataService;

    public SampleDataService(IRaceDataService raceDataService)
    {
        _raceDataService = raceDataService;
    }

    /// <summary>
    /// Rows are appended with Rows.Add and the table is never cleared, so existing rows stay ahead
    /// of the new ones. A failed or empty year, day or race lookup adds three placeholder rows and
    /// returns early.
    /// </summary>
    public void FillHorseSampleData(DataTable table)
    {
        // 実データベースからサンプルレースを取得
        var yearsResult = _raceDataService.GetAvailableYears();
        if (yearsResult.IsFailure || !yearsResult.Value.Any())
        {
            // 実データがない場合はダミーデータ
            AddDummyRows(table);
            return;
        }

        // Picks the first value in the order the service returns it. The index cannot be out of
        // range because the Any check above guarantees one element.
        var latestYear = yearsResult.Value.Take(1).ToList()[0];
        var daysResult = _raceDataService.GetAvailableMonthDays(latestYear);
        if (daysResult.IsFailure || !daysResult.Value.Any())
        {
            AddDummyRows(table);
            return;
        }

        var latestMonthDay = daysResult.Value.Take(1).ToList()[0];
        var racesResult = _raceDataService.GetRacesByDate(latestYear, latestMonthDay);

        if (racesResult.IsFailure || !racesResult.Value.Any())
        {
            AddDummyRows(table);
            return;
        }

        // 最初のレースの馬データを取得（最大3件）、O1オッズも合わせて取得
        var race = racesResult.Value.Take(1).ToList()[0];
        var horsesResult = _raceDataService.GetHorsesByRaceId(race.Id);
        // A failed horse lookup is not treated as a fallback case here; it leaves an empty list,
        // and the padding step below then adds three placeholder rows.
        var horses = horsesResult.IsSuccess
            ? horsesResult.Value.Take(3).ToList()
            : new List<SE>();

        var o1Result = _raceDataService.GetLatestO1Odds(race.Id);
        // With no O1 result, both place-odds columns render "-" for every horse.
        var o1 = o1Result.IsSuccess ? o1Result.Value : null;

        FillHorseRows(table, race, horses, o1);

        // 馬データが3件未満の場合は不足分をダミーで補填
        if (horses.Count < 3)
        {
            // For example, a race returning one horse gives one real row plus 3 - 1 = 2
            // placeholder rows.
            AddDummyRows(table, 3 - horses.Count);
        }
    }

    /// <summary>
    /// Builds one row per race, taking at most three races in total across the first three
    /// month-days the service returns.
    /// </summary>
    public void FillRaceSampleData(DataTable table)
    {
        // 実データベースからレースを取得
        var yearsResult = _raceDataService.GetAvailableYears();
        if (yearsResult.IsFailure || !yearsResult.Value.Any())
        {
            AddDummyRows(table);
            return;
        }

        var latestYear = yearsResult.Value.Take(1).ToList()[0];
        var daysResult = _raceDataService.GetAvailableMonthDays(latestYear);
        if (daysResult.IsFailure || !daysResult.Value.Any())
        {
            AddDummyRows(table);
            return;
        }

        // 最新日から複数日にわたってレースを取得（3件以上を確保）
        var latestDays = daysResult.Value.Take(3).ToList();
        int rowCount = 0;

        foreach (var day in latestDays)
        {
            var racesResult = _raceDataService.GetRacesByDate(latestYear, day);
            // Take(3 - rowCount) caps each day at the rows still needed; if the first day filled 2
            // rows, the next day contributes at most 1. A failed day lookup is skipped rather than
            // causing a fallback.
            var races = racesResult.IsSuccess
                ? racesResult.Value.Take(3 - rowCount).ToList()
                : new List<RA>();

            foreach (var race in races)
            {
                // 馬データも取得して拡張計算フィールドに使用
                var horsesResult = _raceDataService.GetHorsesByRaceId(race.Id);
                // The full list is kept, not capped at three, because the winner, favourite and
                // slot columns search every entry.
                var horses = horsesResult.IsSuccess
                    ? horsesResult.Value.ToList()
                    : new List<SE>();

                var row = table.NewRow();
                foreach (DataColumn col in table.Columns)
                {
                    row[col.ColumnName] = GetRaceColumnValue(col.ColumnName, race, horses);
                }
                table.Rows.Add(row);
                rowCount++;

                // This inner break stops the race loop, and the matching check after it stops the
                // day loop; both are needed to end at exactly three rows.
                if (rowCount >= 3)
                    break;
            }

            if (rowCount >= 3)
                break;
        }

        // 3件未満の場合は不足分をダミーで補填
        if (rowCount < 3)
        {
            // For example, one race found across all the days gives 3 - 1 = 2 placeholder rows.
            AddDummyRows(table, 3 - rowCount);
        }
    }

    /// <summary>
    /// 指定レースの馬データをテーブルに入力
    /// </summary>
    public void FillHorseSampleDataForRace(DataTable table, RA race, IReadOnlyList<SE> horses, O1? o1)
    {
        // Null inputs add nothing and fail silently. Unlike the parameterless fill, this path
        // never pads, so an empty horse list leaves the table unchanged.
        if (table == null || race is null || horses == null)
        {
            return;
        }

        FillHorseRows(table, race, horses, o1);
    }

    /// <summary>
    /// 馬データをテーブルに入力（エイリアスプレフィックスは自動判定）
    /// </summary>
    private void FillHorseRows(DataTable table, RA race, IEnumerable<SE> horses, O1? o1)
    {
        // Adds one row per element of horses, in enumeration order, and each cell is resolved by
        // name through GetHorseColumnValue.
        foreach (var horse in horses)
        {
            var row = table.NewRow();
            // テーブルの各カラムに対して、プレフィックスを除去した値を設定
            foreach (DataColumn col in table.Columns)
            {
                row[col.ColumnName] = GetHorseColumnValue(col.ColumnName, race, horse, o1);
            }
            table.Rows.Add(row);
        }
    }

    private string GetHorseColumnValue(string columnName, RA race, SE horse, O1? o1 = null)
    {
        // エイリアスプレフィックス（ID_, Target_）を除去
        string cleanName = columnName;
        // Only one prefix is removed, and ID_ is checked first. "Target_ID_馬名" becomes "ID_馬名",
        // which matches no case and yields "-".
        if (columnName.StartsWith("ID_"))
        {
            cleanName = columnName.Substring(3);  // "ID_" を除去
        }
        else if (columnName.StartsWith("Target_"))
        {
            cleanName = columnName.Substring(7);  // "Target_" を除去
        }

        // Stored tenths are divided by ten and shown with one decimal: Futan 550 gives "55.0" and
        // Odds 35 gives "3.5". The 3着以内 flag is "1" only for KakuteiJyuni 1 to 3, so a value of 0
        // gives "0". The IsFirstRun feature shows "-" when ExtractTrain returns null.
        return cleanName switch
        {
            "レースID" => race.Id,
            "馬番" => horse.Umaban.ToString(),
            "枠番" => horse.Wakuban.ToString(),
            "馬名" => horse.Bamei,
            "血統登録番号" => horse.KettoNum,
            "性別" => RaceDataCodeConverter.GetSexText(horse.SexCd),
            "馬齢" => horse.Barei.ToString(),
            "毛色" => RaceDataCodeConverter.GetKeiroText(horse.KeiroCd),
            "馬体重" => horse.BaTaijyu?.ToString() ?? "-",
            "体重増減" => RaceDataCodeConverter.FormatZogenSa(horse.ZogenSa),
            "初出走" => FeatureCatalog.ExtractTrain("IsFirstRun", new TrainFeatureContext(horse, race, o1))?.ToString() ?? "-",
            "斤量" => (horse.Futan / 10.0).ToString("0.0"),
            "騎手" => horse.KisyuRyakusyo ?? "-",
            "調教師" => horse.ChokyosiRyakusyo ?? "-",
            "馬主" => horse.BanusiName ?? "-",
            "所属" => RaceDataCodeConverter.GetTozaiText(horse.TozaiCd),
            "人気順" => horse.Ninki.ToString(),
            "ブリンカー" => horse.BlinkerUsed switch { true => "有", false => "無", _ => "-" },
            "見習い区分" => RaceDataCodeConverter.GetMinaraiText(horse.MinaraiCd),
            "競馬場" => RaceDataCodeConverter.GetJyoText(race.JyoCd),
            "距離" => race.Kyori.ToString(),
            "トラック" => RaceDataCodeConverter.GetTrackText(race.TrackCd),
            "グレード" => RaceDataCodeConverter.GetGradeText(race.GradeCd),
            "天候" => RaceDataCodeConverter.GetTenkoText(race.TenkoCd),
            "芝馬場状態" => RaceDataCodeConverter.GetBabaText(race.SibaBabaCd),
            "ダート馬場状態" => RaceDataCodeConverter.GetBabaText(race.DirtBabaCd),
            "出走頭数" => race.SyussoTosu.ToString(),
            "確定着順" => horse.KakuteiJyuni.ToString(),
            "3着以内" => horse.KakuteiJyuni > 0 && horse.KakuteiJyuni <= 3 ? "1" : "0",
            "確定単勝オッズ" => (horse.Odds / 10.0).ToString("0.0"),
            "確定複勝オッズ（最低）" => GetPlaceOddsMin(o1, horse.Umaban),
            "確定複勝オッズ（最高）" => GetPlaceOddsMax(o1, horse.Umaban),
            "1着フラグ" => horse.KakuteiJyuni == 1 ? "1" : "0",
            "走破タイム" => RaceDataCodeConverter.FormatTime(horse.Time),
            "上がり3F" => HaronTimeDisplay.Format(horse.HaronTimeL3Kind, horse.HaronTimeL3),
            _ => "-"
        };
    }

    /// <summary>
    /// Returns "-" for a null O1 and for a raw value that is null, zero or negative, or above
    /// 2147483642. Otherwise the value is scaled by ten; raw 12 gives "1.2".
    /// </summary>
    private static string GetPlaceOddsMin(O1? o1, int umaban)
    {
        if (o1 is null) return "-";
        var raw = o1.GetFukushoMinOddsRaw(umaban);
        if (raw is > 0 and <= 2147483642) return (raw.Value / 10.0).ToString("0.0");
        return "-";
    }

    /// <summary>
    /// Same range check and scaling as GetPlaceOddsMin, applied to the maximum raw value.
    /// </summary>
    private static string GetPlaceOddsMax(O1? o1, int umaban)
    {
        if (o1 is null) return "-";
        var raw = o1.GetFukushoMaxOddsRaw(umaban);
        if (raw is > 0 and <= 2147483642) return (raw.Value / 10.0).ToString("0.0");
        return "-";
    }

    /// <summary>
    /// The 馬N_ pattern is tested before prefix stripping and needs a non-null horse list. Without
    /// that list, such a name falls through to the switch and yields "-". A prefixed name such as
    /// "ID_馬3_枠番" does not match the anchored pattern.
    /// </summary>
    private string GetRaceColumnValue(string columnName, RA race, IList<SE>? horses = null)
    {
        // 馬N_属性 パターンは展開カラム値として解決
        var expandedMatch = System.Text.RegularExpressions.Regex.Match(columnName, @"^馬(\d+)_(.+)$");
        if (expandedMatch.Success && horses != null)
        {
            // The slot is compared against Umaban, not list position, so "馬5_斤量" reads the horse
            // whose Umaban is 5.
            var slot = int.Parse(expandedMatch.Groups[1].Value);
            var baseColumnName = expandedMatch.Groups[2].Value;
            return GetExpandedHorseColumnValue(slot, baseColumnName, horses);
        }

        // エイリアスプレフィックス（ID_, Target_）を除去
        string cleanName = columnName;
        if (columnName.StartsWith("ID_"))
        {
            cleanName = columnName.Substring(3);  // "ID_" を除去
        }
        else if (columnName.StartsWith("Target_"))
        {
            cleanName = columnName.Substring(7);  // "Target_" を除去
        }

        // For 1着賞金, Honsho1 is divided by ten, truncated to int and grouped with N0; for example,
        // 51000 gives "5,100" under a comma-grouping culture. The last two named cases return
        // fixed text rather than computed values.
        return cleanName switch
        {
            // RA Table Fields
            "レースID" => race.Id,
            "レース番号" => race.RaceNum.ToString(),
            "レース日" => race.RaceDate.ToString(),
            "曜日" => RaceDataCodeConverter.GetYoubiText(race.YoubiCd),
            "回次" => race.Kaiji.ToString(),
            "日次" => race.Nichiji.ToString(),
            "競馬場" => RaceDataCodeConverter.GetJyoText(race.JyoCd),
            "距離" => race.Kyori.ToString(),
            "トラック" => RaceDataCodeConverter.GetTrackText(race.TrackCd),
            "天候" => RaceDataCodeConverter.GetTenkoText(race.TenkoCd),
            "芝馬場状態" => RaceDataCodeConverter.GetBabaText(race.SibaBabaCd),
            "ダート馬場状態" => RaceDataCodeConverter.GetBabaText(race.DirtBabaCd),
            "グレード" => RaceDataCodeConverter.GetGradeText(race.GradeCd),
            "競走種別" => RaceDataCodeConverter.GetSyubetuText(race.SyubetuCd),
            "重量種別" => RaceDataCodeConverter.GetJyuryoText(race.JyuryoCd),
            "出走頭数" => race.SyussoTosu.ToString(),
            "1着賞金" => ((int)(race.Honsho1 / 10)).ToString("N0"),
            "前半3F" => RaceDataCodeConverter.FormatHaronTime(race.Mae3F),
            "後半3F" => RaceDataCodeConverter.FormatHaronTime(race.Ato3F),
            // 拡張計算値（馬別のデータから算出）
            "勝ち馬番" => GetWinningUmaban(horses),
            "1番人気勝利" => GetFavoriteWinFlag(horses),
            "上位人気決着" => GetTopFavoriteFinishFlag(horses),
            "高配当フラグ" => "(要払戻データ)",
            "馬番別勝率" => "(確率分布)",
            _ => "-"
        };
    }

    /// <summary>
    /// Resolves one attribute of the horse in a given Umaban slot, so races with different field
    /// sizes fill the same set of columns.
    /// </summary>
    private string GetExpandedHorseColumnValue(int slot, string baseColumnName, IList<SE> horses)
    {
        // 指定スロット（馬番）の馬を検索
        var horse = horses.FirstOrDefault(h => h.Umaban == slot);

        // 存在フラグ
        if (baseColumnName == "存在フラグ")
        {
            // Answered before the absence check, so this column gives "0" or "1" instead of a
            // default.
            return horse is null ? "0" : "1";
        }

        // 馬が存在しない場合はデフォルト値
        if (horse is null)
        {
            // For an absent slot, numeric-style columns default to "0", the two weight columns to
            // "-" and the text columns to an empty string.
            return baseColumnName switch
            {
                "枠番" => "0",
                "馬齢" => "0",
                "斤量" => "0",
                "馬体重" => "-",
                "体重増減" => "-",
                "騎手" => "",
                "調教師" => "",
                "馬主" => "",
                "所属" => "",
                "性別" => "",
                _ => "0"
            };
        }

        // 属性切り出し
        return baseColumnName switch
        {
            "枠番" => horse.Wakuban.ToString(),
            "馬齢" => horse.Barei.ToString(),
            "性別" => RaceDataCodeConverter.GetSexText(horse.SexCd),
            "馬体重" => horse.BaTaijyu?.ToString() ?? "-",
            "体重増減" => RaceDataCodeConverter.FormatZogenSa(horse.ZogenSa),
            "斤量" => (horse.Futan / 10.0).ToString("0.0"),
            "騎手" => JvLinkWrapper.Models.KisyuCodeFields.Interpret(horse.KisyuCode) ?? "",
            "調教師" => horse.ChokyosiCode ?? "",
            "馬主" => horse.BanusiName ?? "",
            "所属" => horse.TozaiCd ?? "",
            _ => "-"
        };
    }

    /// <summary>
    /// If several entries have KakuteiJyuni 1, the first one in list order wins; if none do, the
    /// result is "-".
    /// </summary>
    private static string GetWinningUmaban(IList<SE>? horses)
    {
        if (horses == null || horses.Count == 0) return "-";
        var winner = horses.FirstOrDefault(h => h.KakuteiJyuni == 1);
        return winner?.Umaban.ToString() ?? "-";
    }

    /// <summary>
    /// When no entry has Ninki 1, favorite is null and the comparison is false, so the result is
    /// "0", not "-".
    /// </summary>
    private static string GetFavoriteWinFlag(IList<SE>? horses)
    {
        if (horses == null || horses.Count == 0) return "-";
        var favorite = horses.FirstOrDefault(h => h.Ninki == 1);
        return favorite?.KakuteiJyuni == 1 ? "1" : "0";
    }

    /// <summary>
    /// Needs at least three entries placed 1 to 3, and every one of them must have Ninki 1 to 3.
    /// Placings with Ninki 1, 3 and 2 give "1", while 1, 2 and 5 give "0".
    /// </summary>
    private static string GetTopFavoriteFinishFlag(IList<SE>? horses)
    {
        if (horses == null || horses.Count == 0) return "-";
        var topHorses = horses.Where(h => h.KakuteiJyuni >= 1 && h.KakuteiJyuni <= 3).ToList();
        if (topHorses.Count < 3) return "-";
        var allFavorites = topHorses.All(h => h.Ninki >= 1 && h.Ninki <= 3);
        return allFavorites ? "1" : "0";
    }

    /// <summary>
    /// Every column receives the same placeholder text, whatever the column name. A count of zero
    /// or less adds no rows.
    /// </summary>
    private static void AddDummyRows(DataTable table, int count = 3)
    {
        for (int i = 0; i < count; i++)
        {
            var row = table.NewRow();
            // テーブルの各カラムに対して、汎用的なダミー値を設定
            foreach (DataColumn col in table.Columns)
            {
                row[col.ColumnName] = "(データなし)";
            }
            table.Rows.Add(row);
        }
    }
}
