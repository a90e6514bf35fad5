/*
 * Drives a date-based drill-down over stored race data. LoadAvailableYears is the public entry
 * point. Each selection setter runs a generated change hook that loads the next level: choosing a
 * year loads its meeting days, choosing a day loads that day's races, and choosing a race loads
 * its horses, payout and odds. All lookups go through IRaceDataService, whose results are either
 * checked with IsFailure or unwrapped with GetValueOrDefault. IOddsListBuilder and
 * IPayoutDisplayService turn the raw odds and payout records into per-bet-type display
 * collections, and every step runs synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services;
using Serilog;

namespace GalreMex.ViewModels;

/// <summary>
/// 蓄積データ閲覧画面の ViewModel。
/// 指定した年月日のレースを一覧表示し、選択したレースのレース情報・出走馬情報・
/// 払戻と各券種のオッズを提示する。
/// </summary>
public partial class RaceDataBrowserViewModel : ObservableObject
{
    private readonly IRaceDataService _raceDataService;
    private readonly IOddsListBuilder _oddsListBuilder;
    private readonly IPayoutDisplayService _payoutDisplayService;

    public RaceDataBrowserViewModel(
        IRaceDataService raceDataService,
        IOddsListBuilder oddsListBuilder,
        IPayoutDisplayService payoutDisplayService,
        IWindowFactory windowFactory)
    {
        _raceDataService = raceDataService;
        _oddsListBuilder = oddsListBuilder;
        _payoutDisplayService = payoutDisplayService;
        // A null windowFactory throws ArgumentNullException; the three services are stored as
        // given, without a check.
        WindowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
    }

    /// <summary>
    /// 別ウィンドウを開くためのファクトリ。
    /// </summary>
    public IWindowFactory WindowFactory { get; }

    // 年リスト
    [ObservableProperty]
    private ObservableCollection<string> _availableYears = [];

    /// <summary>
    /// Setting this runs OnSelectedYearChanged, which reloads the meeting-day list. The toolkit's
    /// generated setter calls the hook only when the new value differs from the current one.
    /// </summary>
    [ObservableProperty]
    private string? _selectedYear;

    // 開催日リスト（選択中の年の月日）
    [ObservableProperty]
    private ObservableCollection<MonthDayItem> _availableMonthDays = [];

    /// <summary>
    /// Setting this runs OnSelectedMonthDayChanged and reloads the race list, including when
    /// LoadMonthDays picks the last day automatically.
    /// </summary>
    [ObservableProperty]
    private MonthDayItem? _selectedMonthDay;

    // レース一覧
    [ObservableProperty]
    private ObservableCollection<RA> _races = [];

    /// <summary>
    /// Setting this runs OnSelectedRaceChanged: a race loads its horses and details, while null
    /// clears them.
    /// </summary>
    [ObservableProperty]
    private RA? _selectedRace;

    // 出走馬一覧
    [ObservableProperty]
    private ObservableCollection<SE> _horses = [];

    // 払戻
    [ObservableProperty]
    private HR? _payout;

    // 各券種のオッズ生レコード
    [ObservableProperty]
    private O1? _oddsO1;

    /// <summary>
    /// Each raw odds record is set per race in LoadRaceDetails and nulled in ClearRaceDetails;
    /// PopulateOddsLists reads all six only after they are assigned.
    /// </summary>
    [ObservableProperty]
    private O2? _oddsO2;

    [ObservableProperty]
    private O3? _oddsO3;

    [ObservableProperty]
    private O4? _oddsO4;

    [ObservableProperty]
    private O5? _oddsO5;

    [ObservableProperty]
    private O6? _oddsO6;

    // タブ別オッズ一覧（単勝・複勝・枠連 は O1、ワイド は O3 から生成する）
    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _tanshoOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _fukushoOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _wakurenOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _umarenOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _wideOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _umatanOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _sanrenpukuOddsList = [];

    [ObservableProperty]
    private ObservableCollection<OddsDisplayItem> _sanrentanOddsList = [];

    // タブ別払戻一覧
    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutTanshoList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutFukushoList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutWakurenList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutUmarenList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutWideList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutUmatanList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutSanrenpukuList = [];

    [ObservableProperty]
    private ObservableCollection<PayoutDisplayItem> _payoutSanrentanList = [];

    // 出走馬タブのヘッダ（データ区分ごとの表示）
    [ObservableProperty]
    private string _horsesTabHeader = "";

    /// <summary>
    /// DBに保持している年リストを取得する。
    /// </summary>
    public void LoadAvailableYears()
    {
        // On failure only a warning is logged, and the year list and current selection stay as
        // they were.
        var result = _raceDataService.GetAvailableYears();
        if (result.IsFailure)
        {
            Log.Warning("年データの読み込みに失敗しました: {Error}", result.ErrorMessage);
            return;
        }

        AvailableYears.Clear();
        // Value! asserts non-null after a successful result; the list is cleared and refilled in
        // place, so the bound collection instance is kept.
        foreach (var year in result.Value!)
        {
            AvailableYears.Add(year);
        }

        // 最初の要素を選択
        if (result.Value.Any())
        {
            // Selecting the first year starts the whole cascade within this call: year, then its
            // last meeting day, then that day's races. An empty result leaves SelectedYear
            // unchanged.
            SelectedYear = result.Value[0];
        }
    }

    /// <summary>
    /// 選択された年について、開催日（月日）のリストを DB から取得して開催日リストに代入する。
    /// </summary>
    private void LoadMonthDays(string year)
    {
        // Same failure handling as the year list: a warning is logged and the previous days and
        // selection are left in place.
        var result = _raceDataService.GetAvailableMonthDays(year);
        if (result.IsFailure)
        {
            Log.Warning("開催日の読み込みに失敗しました: year={Year}, {Error}", year, result.ErrorMessage);
            return;
        }

        AvailableMonthDays.Clear();
        foreach (var monthDay in result.Value!)
        {
            // Each raw month-day value from the service is wrapped in a MonthDayItem for display.
            AvailableMonthDays.Add(new MonthDayItem(monthDay));
        }

        // 新しい年のリストが読み込まれた場合、最後の要素を選択
        if (result.Value.Any())
        {
            // Picking the last item immediately loads races for that day through
            // OnSelectedMonthDayChanged; an empty result leaves SelectedMonthDay unchanged.
            SelectedMonthDay = AvailableMonthDays.Last();
        }
    }

    /// <summary>
    /// 年月日を指定してレース一覧を取得を試みる。
    /// 取得に成功した場合、場コード（JyoCd）とレース番号 (RaceNum) で昇順に整列した結果をレース一覧に代入する。
    /// </summary>
    private void LoadRaces(string year, int monthDay)
    {
        var result = _raceDataService.GetRacesByDate(year, monthDay);
        if (result.IsFailure)
        {
            Log.Warning("レース一覧の読み込みに失敗しました: year={Year}, monthDay={MonthDay}, {Error}",
                year, monthDay, result.ErrorMessage);
            return;
        }

        // 場ごとにまとめて表示し、場内はレース番号順で並べる
        Races.Clear();
        // Example: venue B race 1, venue A race 3 and venue A race 1 come out as A1, A3, B1,
        // ordered by JyoCd first and RaceNum within a venue.
        foreach (var race in result.Value!.OrderBy(r => r.JyoCd).ThenBy(r => r.RaceNum))
        {
            Races.Add(race);
        }

        // 出走馬と選択中のレースのクリア
        Horses.Clear();
        // Horses is cleared explicitly because setting SelectedRace to null runs
        // OnSelectedRaceChanged, and so ClearRaceDetails, only when a race was selected before.
        SelectedRace = null;
    }

    /// <summary>
    /// 保持しているオッズ生レコードから各タブ用の一覧を生成して代入する。
    /// </summary>
    private void PopulateOddsLists()
    {
        // 単勝・複勝・枠連 は O1 から生成する
        TanshoOddsList = new ObservableCollection<OddsDisplayItem>(OddsO1 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildTanshoList(OddsO1));
        // Each odds list is rebuilt as a new collection, which raises a property change so the
        // view rebinds. A null source record yields an empty list instead of leaving the previous
        // race's rows.
        FukushoOddsList = new ObservableCollection<OddsDisplayItem>(OddsO1 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildFukushoList(OddsO1));
        WakurenOddsList = new ObservableCollection<OddsDisplayItem>(OddsO1 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildWakurenList(OddsO1));
        // Umaren is built from O2.
        UmarenOddsList = new ObservableCollection<OddsDisplayItem>(OddsO2 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildUmarenList(OddsO2));
        // ワイド は O3 から生成する
        WideOddsList = new ObservableCollection<OddsDisplayItem>(OddsO3 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildWideList(OddsO3));
        // O4, O5 and O6 feed umatan, sanrenpuku and sanrentan respectively.
        UmatanOddsList = new ObservableCollection<OddsDisplayItem>(OddsO4 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildUmatanList(OddsO4));
        SanrenpukuOddsList = new ObservableCollection<OddsDisplayItem>(OddsO5 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildSanrenpukuList(OddsO5));
        SanrentanOddsList = new ObservableCollection<OddsDisplayItem>(OddsO6 is null ? new List<OddsDisplayItem>() : _oddsListBuilder.BuildSanrentanList(OddsO6));
    }

    /// <summary>
    /// 払戻レコードを券種ごとの一覧に代入する（1行=1払戻）。
    /// 払戻文字列の固定長分割は IPayoutDisplayService に委譲する。
    /// </summary>
    private void PopulatePayoutLists()
    {
        // Unlike the odds lists, the payout lists keep their instances, so they are emptied first;
        // a null Payout then leaves all eight empty.
        PayoutTanshoList.Clear();
        PayoutFukushoList.Clear();
        PayoutWakurenList.Clear();
        PayoutUmarenList.Clear();
        PayoutWideList.Clear();
        PayoutUmatanList.Clear();
        PayoutSanrenpukuList.Clear();
        PayoutSanrentanList.Clear();
        if (Payout is null)
        {
            return;
        }

        // 単勝・複勝・枠連
        _payoutDisplayService.ParsePayoutTanshoFukusho(Payout.PayoutTansyo, 13, 2, 9, 2, PayoutTanshoList);
        _payoutDisplayService.ParsePayoutTanshoFukusho(Payout.PayoutFukusyo, 13, 2, 9, 2, PayoutFukushoList);
        _payoutDisplayService.ParsePayoutWakuren(Payout.PayoutWakuren, 13, 2, 9, 2, PayoutWakurenList);

        // 2 頭系
        _payoutDisplayService.ParsePayoutUmarenUmatan(Payout.PayoutUmaren, 16, 4, 9, 3, PayoutUmarenList, "-");
        _payoutDisplayService.ParsePayoutUmarenUmatan(Payout.PayoutWide, 16, 4, 9, 3, PayoutWideList, "-");
        _payoutDisplayService.ParsePayoutUmarenUmatan(Payout.PayoutUmatan, 16, 4, 9, 3, PayoutUmatanList, "→");

        // 3 頭系
        _payoutDisplayService.ParsePayoutSanren(Payout.PayoutSanrenp, 18, 6, 9, 3, PayoutSanrenpukuList, "-");
        // The sanrentan call differs from the sanrenpuku call in its first and last numeric
        // arguments (19 and 4 instead of 18 and 3).
        _payoutDisplayService.ParsePayoutSanren(Payout.PayoutSanrent, 19, 6, 9, 4, PayoutSanrentanList, "→");
    }

    /// <summary>
    /// 指定したレースIDの出走馬（SE レコード）一覧を取得する。
    /// 取得に成功した場合、馬番順（Umaban）で昇順に整列した結果を出走馬一覧に代入する。
    /// </summary>
    private void LoadHorses(string raceId)
    {
        // A failure is only logged and leaves the current Horses list untouched.
        var result = _raceDataService.GetHorsesByRaceId(raceId);
        if (result.IsFailure)
        {
            Log.Warning("出走馬一覧の読み込みに失敗しました: raceId={RaceId}, {Error}", raceId, result.ErrorMessage);
            return;
        }

        Horses.Clear();
        // Horses are sorted by Umaban in ascending order before being added to the bound list.
        foreach (var horse in result.Value!.OrderBy(h => h.Umaban))
        {
            Horses.Add(horse);
        }
    }

    /// <summary>
    /// レースIDを指定して、払戻と各券種のオッズを取得し、券種ごとの一覧を再構築する。
    /// 取得が失敗した項目は null とする。
    /// 出走馬はレース一覧の選択時に取得する。
    /// </summary>
    private void LoadRaceDetails(string raceId)
    {
        // Failures are not logged here: GetValueOrDefault(null) turns any failed lookup into null.
        // Each record is fetched independently, so one failure does not stop the others.
        var paResult = _raceDataService.GetPayoutByRaceId(raceId);
        Payout = paResult.GetValueOrDefault(null);

        // The six odds records are fetched one after another with the same race key, each through
        // its own Latest call.
        var o1Result = _raceDataService.GetLatestO1Odds(raceId);
        OddsO1 = o1Result.GetValueOrDefault(null);
        var o2Result = _raceDataService.GetLatestO2Odds(raceId);
        OddsO2 = o2Result.GetValueOrDefault(null);
        var o3Result = _raceDataService.GetLatestO3Odds(raceId);
        OddsO3 = o3Result.GetValueOrDefault(null);
        var o4Result = _raceDataService.GetLatestO4Odds(raceId);
        OddsO4 = o4Result.GetValueOrDefault(null);
        var o5Result = _raceDataService.GetLatestO5Odds(raceId);
        OddsO5 = o5Result.GetValueOrDefault(null);
        var o6Result = _raceDataService.GetLatestO6Odds(raceId);
        OddsO6 = o6Result.GetValueOrDefault(null);

        // PopulateOddsLists must run after all six odds properties are assigned, because it reads
        // them; PopulatePayoutLists likewise reads Payout.
        PopulateOddsLists();
        PopulatePayoutLists();
    }

    /// <summary>
    /// レースデータ区分を出走馬タブのヘッダ文字列に変換する。
    /// </summary>
    private static string GetHorsesTabHeader(string dataKubun) => dataKubun switch
    {
        "1" => "データ区分: 出走馬名表",
        "2" => "データ区分: 出馬表",
        "3" => "データ区分: 速報成績（3着まで）",
        "4" => "データ区分: 速報成績（5着まで）",
        "5" => "データ区分: 速報成績（全着順）",
        "6" => "データ区分: 速報成績（コーナー通過順位含む）",
        "7" => "データ区分: 成績確定",
        "9" => "データ区分: 中止",
        "0" => "データ区分: 削除",
        _ => "",
    };

    /// <summary>
    /// 払戻・オッズの詳細表示をクリアする。
    /// </summary>
    private void ClearRaceDetails()
    {
        // Resets every raw record to null and empties all sixteen display collections in place.
        // The caller clears Horses and the tab header.
        Payout = null;
        OddsO1 = null;
        OddsO2 = null;
        OddsO3 = null;
        OddsO4 = null;
        OddsO5 = null;
        OddsO6 = null;
        TanshoOddsList.Clear();
        FukushoOddsList.Clear();
        WakurenOddsList.Clear();
        UmarenOddsList.Clear();
        WideOddsList.Clear();
        UmatanOddsList.Clear();
        SanrenpukuOddsList.Clear();
        SanrentanOddsList.Clear();
        PayoutTanshoList.Clear();
        PayoutFukushoList.Clear();
        PayoutWakurenList.Clear();
        PayoutUmarenList.Clear();
        PayoutWideList.Clear();
        PayoutUmatanList.Clear();
        PayoutSanrenpukuList.Clear();
        PayoutSanrentanList.Clear();
    }

    /// <summary>
    /// Runs after SelectedYear changes. A null or empty year skips loading, so the existing day
    /// list stays.
    /// </summary>
    partial void OnSelectedYearChanged(string? value)
    {
        // 年が選択された場合、その年の開催日を読み込む
        if (!string.IsNullOrEmpty(value))
        {
            LoadMonthDays(value);
        }
    }

    /// <summary>
    /// Races load only when both a day and a non-empty year are set; value.MonthDay is passed to
    /// LoadRaces as the integer date key.
    /// </summary>
    partial void OnSelectedMonthDayChanged(MonthDayItem? value)
    {
        // 開催日が選択され、年も選択されている場合のみレース一覧を読み込む
        if (value != null && !string.IsNullOrEmpty(SelectedYear))
        {
            LoadRaces(SelectedYear, value.MonthDay);
        }
    }

    partial void OnSelectedRaceChanged(RA? value)
    {
        // レースが選択された場合
        if (value != null)
        {
            // 払戻・オッズ・出走馬を取得して詳細表示を構成
            LoadHorses(value.Id);
            // Horses load before the details, and both use value.Id as the race key. The tab
            // header then comes from DataKubun: "7" gives the confirmed-results label, and any
            // unmapped code, such as "8", gives an empty string.
            LoadRaceDetails(value.Id);
            // 出走馬タブのタブヘッダをデータ区分依存で名称を変更
            HorsesTabHeader = GetHorsesTabHeader(value.DataKubun);
        }
        else
        {
            // 選択を解除した場合は出走馬・払戻・オッズの詳細表示をクリア
            Horses.Clear();
            // With no race selected, all detail data and the tab header are reset together with
            // the horse list.
            ClearRaceDetails();
            HorsesTabHeader = "";
        }
    }
}
