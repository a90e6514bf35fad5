/*
 * Fills the bindable properties of a horse detail dialog with a horse's master record and past
 * race results, both fetched through IRaceDataService. LoadHorseData is the single entry point. It
 * first clears all displayed values, then runs the profile, pedigree and per-condition loaders
 * when the master record is found. After that it fetches the result rows and pairs each with its
 * race record through one batched lookup by race id. JSON-encoded fields on the master record are
 * parsed with Newtonsoft.Json, and a failed parse only blanks or dashes its own section instead of
 * aborting the load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using Newtonsoft.Json;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.ModelConfig;
using Serilog;

namespace GalreMex.ViewModels;

/// <summary>
/// 競走馬詳細ダイアログのビューモデル。
/// UM（競走馬マスタ）＋SE（成績）の情報を一画面で表示する。
/// </summary>
public partial class HorseDetailViewModel : ObservableObject
{
    /// <summary>
    /// The only data source. The constructor rejects null, so the load methods use it without
    /// checks.
    /// </summary>
    private readonly IRaceDataService _raceDataService;

    #region プロパティ

    /// <summary>
    /// Set true at the start of LoadHorseData and false in its finally block, so it is reset even
    /// when loading throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _windowTitle = "競走馬詳細";

    // --- 基本プロフィール ---
    [ObservableProperty]
    private string _horseName = "";

    [ObservableProperty]
    private string _horseNameEng = "";

    [ObservableProperty]
    private string _sexAge = "";

    [ObservableProperty]
    private string _coatColor = "";

    [ObservableProperty]
    private string _birthday = "";

    [ObservableProperty]
    private string _trainerName = "";

    [ObservableProperty]
    private string _ownerName = "";

    [ObservableProperty]
    private string _breederName = "";

    [ObservableProperty]
    private string _birthPlace = "";

    [ObservableProperty]
    private string _totalPrize = "";

    [ObservableProperty]
    private string _raceRecord = "";

    [ObservableProperty]
    private string _tozaiName = "";

    [ObservableProperty]
    private string _horseSymbol = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _kyakushitsuKeikou = "";

    // --- JRA成績タブ ---
    public ObservableCollection<HorseRaceResultItem> RaceResults { get; } = [];

    // --- 条件別タブ ---
    public ObservableCollection<ConditionResultItem> ConditionResults { get; } = [];

    // --- 血統タブ ---
    [ObservableProperty]
    private string _father = "";

    [ObservableProperty]
    private string _mother = "";

    [ObservableProperty]
    private string _fatherFather = "";

    [ObservableProperty]
    private string _fatherMother = "";

    [ObservableProperty]
    private string _motherFather = "";

    [ObservableProperty]
    private string _motherMother = "";

    [ObservableProperty]
    private string _fatherFatherFather = "";

    [ObservableProperty]
    private string _fatherFatherMother = "";

    [ObservableProperty]
    private string _fatherMotherFather = "";

    [ObservableProperty]
    private string _fatherMotherMother = "";

    [ObservableProperty]
    private string _motherFatherFather = "";

    [ObservableProperty]
    private string _motherFatherMother = "";

    [ObservableProperty]
    private string _motherMotherFather = "";

    [ObservableProperty]
    private string _motherMotherMother = "";

    // --- 展開予想タブ ---
    [ObservableProperty]
    private string _noDataMessage = "";

    #endregion

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public HorseDetailViewModel(IRaceDataService raceDataService)
    {
        // Failing here at construction means a missing service is reported at creation, not on the
        // first load.
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
    }

    #region データ読み込み

    /// <summary>
    /// 競走馬データを読み込んで表示する。
    /// </summary>
    /// <param name="kettoNum">血統登録番号（10桁）</param>
    /// <param name="bamei">競走馬名（タイトル表示用）</param>
    public void LoadHorseData(string kettoNum, string bamei)
    {
        // The flag and message are reset before ResetDisplay, so a failed lookup never shows the
        // previous horse's values or stale error text.
        IsLoading = true;
        NoDataMessage = "";
        ResetDisplay();

        try
        {
            // The caller's name sets the title even when no master record exists. LoadBasicInfo
            // overwrites both with the master's name when one is found.
            HorseName = bamei?.Trim() ?? "";
            WindowTitle = $"競走馬詳細 - {HorseName}";

            // 1. キャッシュテーブル（UM）から基本情報を取得
            var umResult = _raceDataService.GetHorseByKettoNum(kettoNum);
            // A failed result and a null value are both treated as missing, so the pedigree and
            // condition tabs stay empty. Race results below are still loaded in either case.
            if (umResult.IsSuccess && umResult.Value != null)
            {
                var um = umResult.Value;
                LoadBasicInfo(um);
                LoadBloodline(um);
                LoadConditionResults(um);
            }
            else
            {
                // Only this message is set here. The result section below still runs.
                NoDataMessage = "競走馬マスタ（UM）データが未取得です。BLDNデータを同期してください。";
            }

            // 2. 過去成績（SE + RA）を取得
            var seResult = _raceDataService.GetRaceResultsByKettoNum(kettoNum);
            // On failure, RaceResults stays empty from the reset and no message is set.
            if (seResult.IsSuccess && seResult.Value != null)
            {
                var seList = seResult.Value;

                // RAを一括取得
                var raceIds = seList.Select(se => se.RaceId).Where(id => !string.IsNullOrEmpty(id)).Distinct();
                // Stays null when the batch lookup fails. Every row is then built with a null race
                // record rather than being dropped.
                IReadOnlyDictionary<string, RA> raDict = null;
                // raceIds drops empty ids and duplicates, so each race is requested once and
                // enumerated by this call.
                var raResult = _raceDataService.GetRacesByIds(raceIds);
                if (raResult.IsSuccess && raResult.Value != null)
                {
                    raDict = raResult.Value;
                }

                // Cleared right before filling, so the collection holds only this horse's rows, in
                // the order the service returned them.
                RaceResults.Clear();
                foreach (var se in seList)
                {
                    RA ra = null;
                    // Rows with no race id, or whose race was not returned, get a null race
                    // instead of a KeyNotFoundException from the indexer.
                    if (raDict != null && !string.IsNullOrEmpty(se.RaceId) && raDict.ContainsKey(se.RaceId))
                    {
                        ra = raDict[se.RaceId];
                    }
                    RaceResults.Add(new HorseRaceResultItem(se, ra));
                }
            }
        }
        catch (Exception ex)
        {
            // Catches exceptions from the service calls and from LoadBasicInfo. Properties
            // assigned before the throw stay displayed next to this message.
            Log.Error(ex, "[HorseDetailViewModel] 競走馬データの読み込みに失敗: kettoNum={KettoNum}", kettoNum);
            NoDataMessage = "データの読み込みに失敗しました。";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 表示をリセットする。
    /// </summary>
    private void ResetDisplay()
    {
        // WindowTitle and NoDataMessage are not reset here. LoadHorseData sets both itself.
        HorseName = "";
        HorseNameEng = "";
        SexAge = "";
        CoatColor = "";
        Birthday = "";
        TrainerName = "";
        OwnerName = "";
        BreederName = "";
        BirthPlace = "";
        TotalPrize = "";
        RaceRecord = "";
        TozaiName = "";
        HorseSymbol = "";
        StatusText = "";
        KyakushitsuKeikou = "";
        Father = "";
        Mother = "";
        FatherFather = "";
        FatherMother = "";
        MotherFather = "";
        MotherMother = "";
        FatherFatherFather = "";
        FatherFatherMother = "";
        FatherMotherFather = "";
        FatherMotherMother = "";
        MotherFatherFather = "";
        MotherFatherMother = "";
        MotherMotherFather = "";
        MotherMotherMother = "";
        // Both collections are emptied too, so tabs don't keep rows when the new horse's data is
        // missing.
        RaceResults.Clear();
        ConditionResults.Clear();
    }

    /// <summary>
    /// プロフィール情報をUMから読み込む。
    /// </summary>
    private void LoadBasicInfo(UM um)
    {
        // The master's name takes precedence over the name passed to LoadHorseData.
        HorseName = um.BaName?.Trim() ?? "";
        HorseNameEng = um.BaNameEng?.Trim() ?? "";
        WindowTitle = $"競走馬詳細 - {HorseName}";

        // 性別・年齢
        SexAge = RaceDataCodeConverter.GetSexText(um.SexCd);

        // 毛色
        CoatColor = RaceDataCodeConverter.GetKeiroText(um.KeisokuCd);

        // 誕生日
        if (!string.IsNullOrEmpty(um.Birthday) && um.Birthday.Length == 8)
        {
            // Only 8-character values are reformatted. For example, "20190315" becomes
            // "2019/03/15". Any other length leaves Birthday empty from the reset.
            Birthday = $"{um.Birthday[..4]}/{um.Birthday[4..6]}/{um.Birthday[6..]}";
        }

        // 調教師
        TrainerName = um.ChokyoshiName?.Trim() ?? "";

        // 馬主
        OwnerName = um.OwnerName?.Trim() ?? "";

        // 生産者
        BreederName = um.BreederName?.Trim() ?? "";

        // 産地
        BirthPlace = um.SanchiName?.Trim() ?? "";

        // 美浦/栗東
        TozaiName = RaceDataCodeConverter.GetTozaiText(um.TozaiCd);

        // 馬記号
        var symbolText = um.HorseSymbol.GetSymbol();
        // A null or empty symbol is shown as an empty string.
        HorseSymbol = !string.IsNullOrEmpty(symbolText) ? symbolText : "";

        // 状態
        StatusText = um.DelKubun == "1" ? "抹消" : "現役";

        // 脚質傾向
        LoadKyakushitsuKeikou(um.KyakushitsuKeikouJson);

        // 本賞金（平地＋障害）
        var totalPrize = um.HeichiHonsho + um.SyogaiHonsho;
        // The two values are summed, then divided by 10000.0 and formatted with N0, which rounds.
        // For example, 123456789 gives 12345.6789, shown as "12,346万円" with the current culture's
        // group separator.
        if (totalPrize > 0)
        {
            var prizeManyen = totalPrize / 10000.0;
            TotalPrize = $"{prizeManyen:N0}万円";
        }
        else
        {
            // A zero or negative sum shows "0万円".
            TotalPrize = "0万円";
        }

        // 通算成績（概略）
        LoadRaceRecord(um.SogoChakuKaisuJson);
    }

    /// <summary>
    /// 脚質傾向をJSONからパースして表示用テキストを生成する。
    /// </summary>
    private void LoadKyakushitsuKeikou(string kyakushitsuKeikouJson)
    {
        // A missing JSON value shows "-" rather than blank.
        if (string.IsNullOrEmpty(kyakushitsuKeikouJson))
        {
            KyakushitsuKeikou = "-";
            return;
        }

        try
        {
            var keikou = JsonConvert.DeserializeObject<KyakushitsuKeikou>(kyakushitsuKeikouJson);
            if (keikou != null)
            {
                // For example, counts 3, 5, 1 and 0 give "逃3 先5 差1 追0".
                KyakushitsuKeikou = $"逃{keikou.Nige} 先{keikou.Senko} 差{keikou.Sashi} 追{keikou.Oikomi}";
            }
            else
            {
                KyakushitsuKeikou = "-";
            }
        }
        catch
        {
            // Malformed JSON is swallowed and shown as "-" without logging.
            KyakushitsuKeikou = "-";
        }
    }

    /// <summary>
    /// 通算成績をJSONからパースして表示用テキストを生成する。
    /// </summary>
    private void LoadRaceRecord(string sogoChakuKaisuJson)
    {
        // Same dash convention as the running-style line.
        if (string.IsNullOrEmpty(sogoChakuKaisuJson))
        {
            RaceRecord = "-";
            return;
        }

        try
        {
            var chakuKaisu = JsonConvert.DeserializeObject<ChakuKaisu>(sogoChakuKaisuJson);
            if (chakuKaisu != null)
            {
                // Sums all six placing counts into the total. For example, counts 3,2,1,0,1,4 give
                // "11戦 3勝 [3-2-1-5]", because the fourth bracket value merges 4th, 5th and
                // unplaced. A null result leaves RaceRecord empty from the reset, since there is
                // no else branch.
                var totalRaces = chakuKaisu.Chaku1 + chakuKaisu.Chaku2 + chakuKaisu.Chaku3
                    + chakuKaisu.Chaku4 + chakuKaisu.Chaku5 + chakuKaisu.ChakuGai;
                RaceRecord = $"{totalRaces}戦 {chakuKaisu.Chaku1}勝 [{chakuKaisu.Chaku1}-{chakuKaisu.Chaku2}-{chakuKaisu.Chaku3}-{chakuKaisu.Chaku4 + chakuKaisu.Chaku5 + chakuKaisu.ChakuGai}]";
            }
        }
        catch
        {
            // Only a parse exception yields "-" here. Unlike the running-style loader, this one
            // does not log.
            RaceRecord = "-";
        }
    }

    /// <summary>
    /// 条件別成績をJSONからパースして表示用リストに追加する。
    /// </summary>
    private void LoadConditionResults(UM um)
    {
        // Cleared again so this method leaves a consistent list even if called on its own.
        ConditionResults.Clear();

        if (string.IsNullOrEmpty(um.KakushuChakuKaisuJson))
        {
            return;
        }

        try
        {
            var chakuKaisuList = JsonConvert.DeserializeObject<List<ChakuKaisu>>(um.KakushuChakuKaisuJson);
            // Fewer than 25 entries shows nothing at all. Entries past the 25th are ignored.
            if (chakuKaisuList == null || chakuKaisuList.Count < 25)
            {
                return;
            }

            // Position i in the JSON list is labelled by ConditionNames[i], so the list order
            // decides which condition each row is shown as.
            for (int i = 0; i < 25 && i < chakuKaisuList.Count; i++)
            {
                var ck = chakuKaisuList[i];
                ConditionResults.Add(new ConditionResultItem(
                    ConditionResultItem.ConditionNames[i],
                    ck.Chaku1, ck.Chaku2, ck.Chaku3, ck.Chaku4, ck.Chaku5, ck.ChakuGai));
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning only. Rows added before the failure stay in the collection.
            Log.Warning(ex, "[HorseDetailViewModel] 条件別成績のパースに失敗");
        }
    }

    /// <summary>
    /// 血統情報をJSONからパースして各プロパティに設定する。
    /// </summary>
    private void LoadBloodline(UM um)
    {
        if (string.IsNullOrEmpty(um.Blood3daiJson))
        {
            return;
        }

        try
        {
            var bloodList = JsonConvert.DeserializeObject<List<Blood3dai>>(um.Blood3daiJson);
            // At least 14 entries are required, and extra entries are ignored. Indexes 0–1 are the
            // parents, 2–5 the grandparents and 6–13 the great-grandparents, with the sire's side
            // before the dam's at each level.
            if (bloodList == null || bloodList.Count < 14)
            {
                return;
            }

            // A null name becomes "". A null list element throws here and is caught below, leaving
            // names assigned before it in place.
            Father = bloodList[0].BaName?.Trim() ?? "";
            Mother = bloodList[1].BaName?.Trim() ?? "";

            FatherFather = bloodList[2].BaName?.Trim() ?? "";
            FatherMother = bloodList[3].BaName?.Trim() ?? "";
            MotherFather = bloodList[4].BaName?.Trim() ?? "";
            MotherMother = bloodList[5].BaName?.Trim() ?? "";

            FatherFatherFather = bloodList[6].BaName?.Trim() ?? "";
            FatherFatherMother = bloodList[7].BaName?.Trim() ?? "";
            FatherMotherFather = bloodList[8].BaName?.Trim() ?? "";
            FatherMotherMother = bloodList[9].BaName?.Trim() ?? "";
            MotherFatherFather = bloodList[10].BaName?.Trim() ?? "";
            MotherFatherMother = bloodList[11].BaName?.Trim() ?? "";
            MotherMotherFather = bloodList[12].BaName?.Trim() ?? "";
            MotherMotherMother = bloodList[13].BaName?.Trim() ?? "";
        }
        catch (Exception ex)
        {
            // The exception is logged as a warning, and the pedigree tab keeps whatever names were
            // set before the failure.
            Log.Warning(ex, "[HorseDetailViewModel] 血統情報のパースに失敗");
        }
    }

    #endregion
}
