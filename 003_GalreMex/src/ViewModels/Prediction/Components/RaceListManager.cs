/*
 * Keeps the race list shown on the prediction screen: it turns RA records into RaceListItem rows,
 * groups one day's rows into per-venue columns of twelve slots, and keeps the date, year and venue
 * pickers in step with them. Every rebuild goes through ClearRacesInternal, then AddRaceItem, then
 * ReapplyRaceAccessLocks, and ends with a burst of property notifications so bound views re-read
 * the derived counts. Selection changes on any row flow back through OnRaceSelectionChanged into
 * the "all races" follow state. That state can be suspended around bulk updates, and is
 * re-evaluated once the last suspension is disposed. UpdateAvailability refreshes per-race data
 * availability, drops selection from grayed-out rows and, while following, auto-selects rows that
 * have just become usable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using GalreMex.Services.License;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using Serilog;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// レース一覧管理クラス
///
/// 責務:
/// - 複数の日付のレースを管理
/// - 現在表示している日付の決定
/// - レース選択状態の管理
///
/// 追従（IsFollowingAllRaces）:
/// - 「全レース」トグルで ON/OFF する
/// - 追従中は新たに選択可能になったレースを自動選択する
/// </summary>
public partial class RaceListManager : ObservableObject
{
    /// <summary>
    /// The source list that LoadRacesForDate filters by date; only ShowRacesForDate,
    /// ShowRacesAcrossDates and LoadRacesWithFilter replace it, while LoadRaces and FilterByDate
    /// leave it untouched.
    /// </summary>
    private IReadOnlyList<RA>? _allRaces;
    /// <summary>
    /// Filter reused by LoadRacesForDate when a date is picked later, so a date change keeps the
    /// filter of the last load.
    /// </summary>
    private FilterConfig? _currentFilter;
    /// <summary>
    /// Plan mode read by ReapplyRaceAccessLocks on every rebuild; it changes only through
    /// ApplyRaceAccess.
    /// </summary>
    private RaceAccessMode _raceAccessMode;
    /// <summary>
    /// True only inside SetSelectedDateSilently; OnSelectedDateChanged checks it to skip the
    /// delegate and the reload.
    /// </summary>
    private bool _suppressDateSelectionCallback;

    /// <summary>
    /// 日付選択時の処理を画面側に委ねる場合に設定する。
    /// 未設定の場合は、日付選択時にその日付のレース一覧を読み込む。
    /// </summary>
    public Func<DateItem, Task>? DateSelectionRequested { get; set; }

    /// <summary>
    /// レース一覧を再構築した世代。
    /// `ClearRacesInternal` を通るたびにインクリメントされる。
    /// </summary>
    public long DisplayGeneration { get; private set; }

    /// <summary>
    /// 指定日付のレース一覧を読み込んだときに発生する
    /// </summary>
    public event EventHandler<RacesLoadedForDateEventArgs>? RacesLoadedForDate;

    /// <summary>
    /// 現在選択されている日付（yyyyMMdd 形式）
    /// </summary>
    public int? SelectedDateAsYyyyMmdd =>
        SelectedDate == null ? null : RaceIdHelper.ToDateInt(SelectedDate.Date);

    /// <summary>
    /// 利用可能な日付一覧を設定
    /// （選択中の日付が候補に含まれていれば、それを残す）
    /// </summary>
    public void SetAvailableDates(IReadOnlyList<DateTime> dates)
    {
        // The old date is captured before the list is cleared, because the matching DateItem must
        // be found among the new instances.
        var previiousSelected = SelectedDate?.Date;
        DateItem? toResearch = null;

        AvailableDates.Clear();
        // Dates are reduced to the day, de-duplicated and placed newest first, so several times on
        // one day give a single entry.
        foreach (var date in dates.Select(d => d.Date).Distinct().OrderByDescending(d => d))
        {
            var dateItem = new DateItem(date);
            AvailableDates.Add(dateItem);

            if (previiousSelected.HasValue && dateItem.Date == previiousSelected.Value)
            {
                toResearch = dateItem;
            }
        }

        // With a previous date, the selection is reset silently either to the new equal item or to
        // null when that day is gone. Without one, SelectedDate is left as it was.
        if (previiousSelected.HasValue)
        {
            SetSelectedDateSilently(toResearch);
        }
    }

    /// <summary>
    /// 日付選択時の処理（<see cref="DateSelectionRequested"/> やレース読み込み）を起こさずに SelectedDate を設定する。
    /// </summary>
    public void SetSelectedDateSilently(DateItem? value)
    {
        _suppressDateSelectionCallback = true;
        try
        {
            // OnSelectedDateChanged still runs here and still updates SelectedFilterYear, because
            // the year is set before the suppression flag is checked.
            SelectedDate = value;
        }
        finally { _suppressDateSelectionCallback = false; }
    }

    /// <summary>
    /// 指定日付のレース一覧を表示する
    /// </summary>
    public void ShowRacesForDate(IReadOnlyList<RA> racesForDate, DateTime date, FilterConfig? filter)
    {
        _allRaces = racesForDate;
        _currentFilter = filter;

        LoadRacesForDate(date.Date);
    }

    /// <summary>
    /// 複数日にまたがるレース一覧を表示する
    /// </summary>
    public void ShowRacesAcrossDates(IReadOnlyList<RA> races, FilterConfig? filter)
    {
        _allRaces = races;
        _currentFilter = filter;

        // CourseColumns is cleared and not rebuilt, so a multi-day list has no venue columns and
        // VenuesForFilter holds only the all-venues option.
        ClearRacesInternal();
        CourseColumns.Clear();

        // Counts the races that pass the filter, or every race when filter is null. Excluded races
        // are still added, only flagged.
        var hiddenByFilter = 0;
        foreach (var race in races)
        {
            var item = new RaceListItem(race);
            if (filter != null && !RaceFilter.MatchesFilter(race, filter))
            {
                item.IsExcludedByFilter = true;
            }
            else
            {
                hiddenByFilter++;
            }
            AddRaceItem(item);
        }

        // With 30 races of which 22 match, FilteredRaceCount is 22 and TotalRaceCount 30, so
        // FilterSummary reads 22/30.
        FilteredRaceCount = hiddenByFilter;
        TotalRaceCount = races.Count;

        ReapplyRaceAccessLocks();
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// 選択中のレースがあるか
    /// </summary>
    public bool HasSelectedRace => SelectedRace != null || Races.Any(r => r.IsSelected);

    /// <summary>
    /// フィルター適用状況の表示文字列
    /// </summary>
    public string FilterSummary => TotalRaceCount == 0
        ? "レースを取得してください"
        : TotalRaceCount == FilteredRaceCount
            ? $"{TotalRaceCount}レース"
            : $"{FilteredRaceCount}/{TotalRaceCount}レース（フィルタ適用中）";

    /// <summary>
    /// レース一覧を設定する
    /// </summary>
    public void LoadRaces(IReadOnlyList<RA> races)
    {
        // Flat load with no filter and no date: both counts equal the input size, and neither
        // _allRaces nor CourseColumns is replaced.
        ClearRacesInternal();
        SelectedRace = null;
        TotalRaceCount = races.Count;
        FilteredRaceCount = races.Count;

        foreach (var race in races)
            AddRaceItem(new RaceListItem(race));

        ReapplyRaceAccessLocks();
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// フィルター付きでレース一覧を設定する。
    /// 日付がある場合は既定の日付を選択し、その日付のレースを表示する。
    /// </summary>
    public void LoadRacesWithFilter(IReadOnlyList<RA> allRaces, FilterConfig? filter)
    {
        // Filter state is stored first because setting SelectedDate below can reach
        // LoadRacesForDate, which reads both fields.
        _allRaces = allRaces;
        _currentFilter = filter;

        ClearRacesInternal();
        SelectedRace = null;
        // When LoadRacesForDate runs for the chosen date, it overwrites this total with that day's
        // count.
        TotalRaceCount = allRaces.Count;

        UpdateAvailableDates(allRaces);

        // When at least one date is available, the rows come from the date change: SelectedDate's
        // callback either hands off to DateSelectionRequested or calls LoadRacesForDate.
        if (AvailableDates.Count > 0)
        {
            // 今日以降の最初の日付、なければ先頭の日付を既定にする
            var today = DateTime.Today;
            // AvailableDates is ascending here, so this is the earliest date from today on; with
            // only past dates it falls back to the oldest.
            var defaultDate = AvailableDates.FirstOrDefault(d => d.Date >= today)
                           ?? AvailableDates[0];
            SelectedDate = defaultDate;
        }
        else
        {
            // No parsable date: every race is listed in one flat list with the filter applied, as
            // in ShowRacesAcrossDates.
            var visibleCount = 0;
            foreach (var race in allRaces)
            {
                var item = new RaceListItem(race);
                if (filter != null && !RaceFilter.MatchesFilter(race, filter))
                {
                    item.IsExcludedByFilter = true;
                }
                else
                {
                    visibleCount++;
                }
                AddRaceItem(item);
            }
            FilteredRaceCount = visibleCount;
            ReapplyRaceAccessLocks();
        }

        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// 利用可能な日付一覧を更新
    /// </summary>
    private void UpdateAvailableDates(IReadOnlyList<RA> allRaces)
    {
        // Unlike SetAvailableDates, this list is built from race data and sorted oldest first.
        AvailableDates.Clear();

        // 出走表未確定のレースは除く
        var dates = allRaces
            .Where(r => !RaceEntryListStatus.IsEntryListPending(r))
            .Select(r => ParseDate(r.RaceDate))
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Twelve races on 20240601 and eleven on 20240602 give exactly two DateItems, in that
        // order.
        foreach (var date in dates)
        {
            AvailableDates.Add(new DateItem(date));
        }
    }

    /// <summary>
    /// 指定日付のレースを表示
    /// </summary>
    private void LoadRacesForDate(DateTime date)
    {
        // Nothing to filter until one of the methods that set _allRaces has run; the current rows
        // are kept.
        if (_allRaces == null) return;

        ClearRacesInternal();
        CourseColumns.Clear();

        // Races are matched on the yyyyMMdd integer, the same form RA.RaceDate holds.
        var dateInt = RaceIdHelper.ToDateInt(date);
        var racesForDate = _allRaces
            .Where(r => r.RaceDate == dateInt)
            .ToList();

        var hiddenByFilter = 0;
        // Rows are kept in a second list so the columns are built from exactly the items just
        // added to Races.
        var items = new List<RaceListItem>(racesForDate.Count);
        foreach (var race in racesForDate)
        {
            var item = new RaceListItem(race);
            if (_currentFilter != null && !RaceFilter.MatchesFilter(race, _currentFilter))
            {
                item.IsExcludedByFilter = true;
            }
            else
            {
                // Despite its name, this counts the races that pass the filter, and that count
                // becomes FilteredRaceCount.
                hiddenByFilter++;
            }
            AddRaceItem(item);
            items.Add(item);
        }

        // 開催場ごとに 1R〜12R のスロットを持つカラムを組み立てる
        foreach (var column in BuildCourseColumnsForRaces(
                     items,
                     onSelectionChanged: () =>
                     {
                         // A column relays slot selection changes through this callback, so the
                         // list-level counts refresh for clicks made in the column view.
                         OnPropertyChanged(nameof(HasSelectedRace));
                         OnPropertyChanged(nameof(SelectedCount));
                     }))
        {
            // The iterator is lazy; this loop runs it, and each Add raises CollectionChanged,
            // which refreshes the venue picker properties.
            CourseColumns.Add(column);
        }

        FilteredRaceCount = hiddenByFilter;
        TotalRaceCount = racesForDate.Count;

        // Plan locks are applied after the rows exist, since the policy looks at all races of a
        // date and venue together.
        ReapplyRaceAccessLocks();
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();

        // Raised last, so handlers see the finished rows, columns, counts and follow state.
        RacesLoadedForDate?.Invoke(this, new RacesLoadedForDateEventArgs(RaceIdHelper.ToDateInt(date)));
    }

    /// <summary>
    /// 1日分のレース一覧から開催場ごとのカラム（全12スロット）の一覧を組み立てる。
    /// </summary>
    internal static IEnumerable<CourseRaceColumn> BuildCourseColumnsForRaces(
        IEnumerable<RaceListItem> racesForOneDate,
        Action onSelectionChanged)
    {
        // Rows with an empty venue code get no column. Groups are ordered by venue code, which
        // fixes the left-to-right column order.
        var byCourse = racesForOneDate
            .Where(item => !string.IsNullOrEmpty(item.RaceData.JyoCd))
            .GroupBy(item => item.RaceData.JyoCd)
            .OrderBy(g => g.Key);

        foreach (var group in byCourse)
        {
            var column = new CourseRaceColumn(group.Key) { OnSelectionChanged = onSelectionChanged };
            // Slots run from 1R to 12R. A race numbered outside that range is not placed, and when
            // two rows share a number the first one in input order fills the slot.
            for (var raceNum = 1; raceNum <= 12; raceNum++)
            {
                var slotItem = group.FirstOrDefault(r => r.RaceNum == raceNum);
                if (slotItem != null)
                {
                    // Slot index is the race number minus one: a venue with races 1, 2 and 11
                    // fills indexes 0, 1 and 10 and leaves the rest as the column created them.
                    column.RaceSlots[raceNum - 1] = slotItem;
                }
            }
            yield return column;
        }
    }

    /// <summary>
    /// Turns a yyyyMMdd integer into a DateTime, for example 20240105 becomes 2024-01-05. A value
    /// whose decimal text is not eight characters long, such as a negative or seven-digit number,
    /// gives null.
    /// </summary>
    private static DateTime? ParseDate(int dateInt)
    {
        var dateStr = dateInt.ToString();
        if (dateStr.Length == 8 &&
            int.TryParse(dateStr[..4], out var year) &&
            int.TryParse(dateStr.Substring(4, 2), out var month) &&
            int.TryParse(dateStr.Substring(6, 2), out var day))
        {
            return new DateTime(year, month, day);
        }
        return null;
    }

    private void AddRaceItem(RaceListItem item)
    {
        // Each row is hooked to the manager here; ClearRacesInternal unhooks the same handler
        // before dropping the rows.
        item.SelectionChanged += OnRaceSelectionChanged;
        Races.Add(item);
    }

    /// <summary>
    /// プランのレース利用範囲を適用し、利用できないレースをロックする。
    /// </summary>
    public void ApplyRaceAccess(GalreMex.Services.License.RaceAccessMode mode)
    {
        // The mode is stored so that later rebuilds apply the same locks without another call.
        _raceAccessMode = mode;
        ReapplyRaceAccessLocks();
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
        // Columns keep their own selection display, so they are told explicitly after locks may
        // have cleared selections.
        foreach (var column in CourseColumns)
        {
            column.NotifySelectionChanged();
        }
    }

    /// <summary>
    /// プランのレース利用範囲に応じて各レースのロックを付け直す。
    /// - 制限付きの場合は、開催日・開催場ごとに許可するレース番号を `RaceAccessPolicy` で決める
    /// - ロックされたレースは選択を外す
    /// </summary>
    private void ReapplyRaceAccessLocks()
    {
        switch (_raceAccessMode)
        {
            // Unlimited removes every lock but selects nothing again; races unlocked this way stay
            // unselected.
            case GalreMex.Services.License.RaceAccessMode.Unlimited:
                foreach (var item in Races)
                {
                    item.IsLockedByPlan = false;
                }
                break;
            case GalreMex.Services.License.RaceAccessMode.None:
                foreach (var item in Races)
                {
                    // None locks every row and drops any selection it had.
                    item.IsLockedByPlan = true;
                    if (item.IsSelected)
                    {
                        item.IsSelected = false;
                    }
                }
                break;
            case GalreMex.Services.License.RaceAccessMode.FreeLimited:
            default:
                // Allowed race numbers are chosen per date-and-venue group, so each venue on each
                // day gets its own allowance.
                var allowedByVenue = BuildAllowedRaceNumbersByVenue(Races);
                foreach (var kv in allowedByVenue.OrderBy(v => v.Key))
                {
                    Log.Information(
                        "プラン制限の許可レース選定: {RaceDate} 場{JyoCd} → 許可 [{AllowedRaces}]",
                        kv.Key.RaceDate,
                        kv.Key.JyoCd,
                        string.Join(",", kv.Value.Select(n => $"{n}R")));
                }

                foreach (var item in Races)
                {
                    var key = (item.RaceData.RaceDate, item.RaceData.JyoCd);
                    allowedByVenue.TryGetValue(key, out var allowed);
                    // A race whose group has no entry, or a null list, is treated as allowing
                    // nothing and is locked.
                    var locked = !(allowed ?? Array.Empty<int>()).Contains(item.RaceNum);
                    item.IsLockedByPlan = locked;
                    if (locked && item.IsSelected)
                    {
                        item.IsSelected = false;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Groups rows by the (RaceDate, JyoCd) pair and asks RaceAccessPolicy for the allowed race
    /// numbers of each group, using candidates built from the groups' own RA data.
    /// </summary>
    private static Dictionary<(int RaceDate, string JyoCd), IReadOnlyList<int>> BuildAllowedRaceNumbersByVenue(
        IEnumerable<RaceListItem> items)
    {
        var result = new Dictionary<(int, string), IReadOnlyList<int>>();
        foreach (var group in items.GroupBy(i => (i.RaceData.RaceDate, i.RaceData.JyoCd)))
        {
            var candidates = group.Select(i => RaceAccessCandidate.FromRace(i.RaceData)).ToList();
            result[group.Key] = RaceAccessPolicy.SelectFreeAllowedRaceNumbers(candidates);
        }

        return result;
    }

    /// <summary>
    /// レース一覧を空にし、世代を進める。
    /// </summary>
    private void ClearRacesInternal()
    {
        // The counter grows on every clear, so a caller that saved an earlier DisplayGeneration
        // can tell that the list has been rebuilt since.
        DisplayGeneration++;

        foreach (var item in Races)
        {
            // Unhooking stops rows that are no longer listed from raising notifications on this
            // manager.
            item.SelectionChanged -= OnRaceSelectionChanged;
        }
        Races.Clear();
        SelectedRaceListItem = null;
        // Goes through SetFollowingAllRaces, so inside a follow suspension the follow flag
        // survives the clear.
        SetFollowingAllRaces(false); // 一覧が空になったので追従を解除
    }

    /// <summary>
    /// Single handler for every row's SelectionChanged; it refreshes the counts, the follow state
    /// and each column's display.
    /// </summary>
    private void OnRaceSelectionChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        NotifyAllRacesSelectionChanged();
        foreach (var column in CourseColumns)
        {
            column.NotifySelectionChanged();
        }
    }

    /// <summary>
    /// 指定日付のレースで一覧を作り直す（日付未指定なら全件）
    /// </summary>
    /// <param name="allRaces"></param>
    /// <param name="date"></param>
    public void FilterByDate(IReadOnlyList<RA> allRaces, DateTime? date)
    {
        // Rebuilds without a filter; TotalRaceCount, FilteredRaceCount and CourseColumns are left
        // as they were.
        ClearRacesInternal();
        SelectedRace = null;

        // A null date keeps every race; otherwise only races whose RaceDate equals that day's
        // yyyyMMdd integer.
        var filteredRaces = date.HasValue
            ? allRaces.Where(r => r.RaceDate == RaceIdHelper.ToDateInt(date.Value))
            : allRaces;

        foreach (var race in filteredRaces)
        {
            AddRaceItem(new RaceListItem(race));
        }

        ReapplyRaceAccessLocks();
        OnPropertyChanged(nameof(HasSelectedRace));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// グレーアウトしていないすべてのレースを選択し、追従対象があれば追従を開始する
    /// </summary>
    public void SelectAll()
    {
        foreach (var item in Races)
        {
            // Grayed-out rows are skipped, so races still waiting for data or otherwise
            // unavailable are not selected.
            if (!item.IsGrayedOut)
            {
                item.IsSelected = true;
            }
        }
        // Following turns on whenever a followable race exists, even if all of them are grayed out
        // and nothing got selected. UpdateAvailability then selects them as they become usable.
        SetFollowingAllRaces(HasAnyFollowableRace);
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// 全ての選択を解除する（追従も解除）
    /// </summary>
    public void ClearSelection()
    {
        // Every row is deselected, grayed or not, and following is turned off.
        foreach (var item in Races)
        {
            item.IsSelected = false;
        }
        SelectedRace = null;
        SetFollowingAllRaces(false);
        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// 選択されているレースの数を返す
    /// </summary>
    public int SelectedCount => Races.Count(r => r.IsSelected);

    /// <summary>
    /// 選択操作が可能なレース（グレーアウトしていないもの）の数
    /// </summary>
    public int SelectableCount => Races.Count(r => !r.IsGrayedOut);

    /// <summary>
    /// 「全レース」トグルの3態（null=一部選択中）を、選択可能なレースについて返す。
    /// 選択可能なレースがない場合は IsFollowingAllRaces を返す。
    /// </summary>
    public bool? AllRacesSelectionTriState
    {
        get
        {
            // With three selectable rows of which two are selected this returns null; all three
            // gives true, none gives false. Grayed rows are ignored.
            var selectableItems = Races.Where(r => !r.IsGrayedOut).ToList();
            // With nothing selectable, the toggle shows the follow flag instead, so a toggle
            // turned on while races wait for data stays shown as on.
            if (selectableItems.Count == 0) return IsFollowingAllRaces;
            if (selectableItems.All(r => r.IsSelected)) return true;
            if (selectableItems.All(r => !r.IsSelected)) return false;
            return null;
        }
    }

    /// <summary>
    /// 選択可能なレースが1件でもあるか
    /// </summary>
    public bool HasAnySelectableRace => Races.Any(r => !r.IsGrayedOut);

    /// <summary>
    /// 追従の対象となるレース（取消・プランロック・フィルター除外でないもの）が1件でもあるか
    /// </summary>
    public bool HasAnyFollowableRace => Races.Any(r => !r.IsCancelled && !r.IsLockedByPlan && !r.IsExcludedByFilter);

    /// <summary>
    /// 「全レース」追従が有効か
    /// </summary>
    public bool IsFollowingAllRaces
    {
        get => _isFollowingAllRaces;
        // Private setter: following changes only through SelectAll, ClearSelection,
        // ClearRacesInternal and RefreshFollowState.
        private set => SetProperty(ref _isFollowingAllRaces, value);
    }

    /// <summary>
    /// 全レースの選択をまとめて切り替える
    /// - 全選択中なら全解除
    /// - それ以外なら全選択
    /// </summary>
    [RelayCommand]
    private void ToggleAllRaces()
    {
        // A mixed state (null) counts as not fully selected, so it leads to SelectAll.
        if (AllRacesSelectionTriState == true)
            ClearSelection();
        else
            SelectAll();
    }

    /// <summary>
    /// 追従状態の評価を一時停止する。すべての停止が解除された時点で一度だけ再評価する。
    /// </summary>
    public IDisposable SuspendFollowTracking()
    {
        // Suspensions can nest; only the disposal of the last one re-evaluates the state.
        _followTrackingSuspendCount++;
        return new FollowTrackingSuspension(this);
    }

    private void SetFollowingAllRaces(bool following)
    {
        // 停止中は変更しない
        if (_followTrackingSuspendCount > 0)
            return;

        IsFollowingAllRaces = following;
    }

    /// <summary>
    /// 追従中に次の場合は追従を解除する。
    /// - 追従対象のレースがなくなった
    /// - 選択可能なレースがあるのに全選択ではなくなった
    /// </summary>
    private void RefreshFollowState()
    {
        if (_followTrackingSuspendCount > 0)
            return;

        // Only switches following off, never on.
        if (!IsFollowingAllRaces) return;

        if (!HasAnyFollowableRace)
        {
            IsFollowingAllRaces = false;
            return;
        }

        // Following stays on while every selectable race is selected.
        if (AllRacesSelectionTriState == true) return;
        // It also stays on when nothing is selectable, the state of waiting for data to arrive.
        if (!HasAnySelectableRace) return;
        // Reached when some selectable race is unselected: with five selectable rows and one
        // deselected by the user, following ends.
        IsFollowingAllRaces = false;
    }

    private void NotifyAllRacesSelectionChanged()
    {
        // The follow state is settled first because AllRacesSelectionTriState falls back to
        // IsFollowingAllRaces.
        RefreshFollowState();
        OnPropertyChanged(nameof(AllRacesSelectionTriState));
        OnPropertyChanged(nameof(HasAnySelectableRace));
        OnPropertyChanged(nameof(HasAnyFollowableRace));
    }

    /// <summary>
    /// リアルタイムデータ（馬体重・オッズ）待ちのレースが1件でもあるか
    /// </summary>
    public bool HasRealtimeDataPendingRaces => Races.Any(r => !r.IsCancelled && !r.IsExcludedByFilter && !r.IsLockedByPlan && !r.IsEntryListPending && r.IsGrayedOut);

    /// <summary>
    /// 出走情報未確定のレースが1件でもあるか。
    /// </summary>
    public bool HasEntryListPendingRaces => Races.Any(r => !r.IsExcludedByFilter && !r.IsLockedByPlan && r.IsEntryListPending);

    /// <summary>
    /// 選択されていて、グレーアウトしていないレース一覧を取得する
    /// </summary>
    public IReadOnlyList<RA> GetSelectedRAs()
    {
        // A row that is still selected but grayed out is left out of the result.
        return Races.Where(r => r.IsSelected && !r.IsGrayedOut).Select(r => r.RaceData).ToList();
    }

    /// <summary>
    /// 取消・フィルター除外・プランロックでないすべてのレースを取得する
    /// </summary>
    /// <returns></returns>
    public IReadOnlyList<RA> GetAllNonExcludedRAs()
    {
        return Races.Where(r => !r.IsCancelled && !r.IsExcludedByFilter && !r.IsLockedByPlan).Select(r => r.RaceData).ToList();
    }

    /// <summary>
    /// 各レースの取消・馬体重・オッズの利用可否を更新する。
    /// グレーアウトしたレースは選択を外し、追従中は新たに選択可能になったレースを自動選択する。
    /// </summary>
    /// <returns>自動選択したレースID</returns>
    public IReadOnlyList<string> UpdateAvailability(IRcvnSyncService rcvnSyncService, bool requiresHorseWeight, bool requiresOdds)
    {
        // Both the follow flag and the set of non-grayed race ids are captured before anything
        // changes. Despite its name, the set holds every race that was usable before, selected or
        // not.
        var followingBefore = IsFollowingAllRaces;
        // 更新前に選択可能だったレースを記録する
        var selectedRaceIdsBefore = new HashSet<string>(
            Races.Where(r => !r.IsGrayedOut).Select(r => r.RaceId),
            StringComparer.Ordinal);
        var autoSelectedRaceIds = new List<string>();

        var raceIds = Races.Select(race => race.RaceId).ToList();
        // One batch query is tried first; when it returns null, each race is queried on its own.
        var availabilities = rcvnSyncService.GetRaceAvailabilities(raceIds, requiresHorseWeight, requiresOdds);
        if (availabilities == null)
        {
            // Ids are de-duplicated because ToDictionary throws on a repeated key.
            availabilities = raceIds.Distinct(StringComparer.Ordinal).ToDictionary(
                raceId => raceId,
                raceId => new RaceAvailabilityStatus
                {
                    IsCancelled = rcvnSyncService.IsRaceCancelled(raceId),
                    IsHorseWeightAvailable = requiresHorseWeight && rcvnSyncService.IsHorseWeightAvailable(raceId),
                    IsOddsAvailable = requiresOdds && rcvnSyncService.IsOddsAvailable(raceId)
                },
                StringComparer.Ordinal);
        }

        // Suspending stops the deselections below from ending the follow mode part-way through;
        // the state is re-evaluated once, when the using block ends.
        using (SuspendFollowTracking())
        {
            foreach (var item in Races)
            {
                var previousRequiresHorseWeight = item.ModelRequiresHorseWeight;
                var previousRequiresOdds = item.ModelRequiresOdds;

                availabilities.TryGetValue(item.RaceId, out var availability);
                // The cancelled flag is updated only when availability data exists; a race without
                // data keeps its previous cancelled state.
                if (availability?.IsCancelled is { } cancelled)
                {
                    item.IsCancelled = cancelled;
                }
                item.ModelRequiresHorseWeight = requiresHorseWeight;
                item.ModelRequiresOdds = requiresOdds;

                // 情報がない場合、以前から要求していたレースは現在の値を保つ
                if (requiresHorseWeight)
                {
                    if (availability != null)
                    {
                        item.IsHorseWeightAvailable = availability.IsHorseWeightAvailable;
                    }
                    else if (!previousRequiresHorseWeight)
                    {
                        item.IsHorseWeightAvailable = false;
                    }
                }
                if (requiresOdds)
                {
                    if (availability != null)
                    {
                        item.IsOddsAvailable = availability.IsOddsAvailable;
                    }
                    else if (!previousRequiresOdds)
                    {
                        item.IsOddsAvailable = false;
                    }
                }
            }

            // グレーアウトしたレースは選択を外す
            foreach (var item in Races)
            {
                if (item.IsGrayedOut && item.IsSelected)
                {
                    item.IsSelected = false;
                }
            }

            // 追従中は、新たに選択可能になったレースを自動選択する
            if (followingBefore)
            {
                foreach (var item in Races)
                {
                    // Auto-selects only rows that were grayed before and are usable now. A usable
                    // row the user left unselected is not picked again.
                    if (!item.IsGrayedOut && !item.IsSelected
                        && !selectedRaceIdsBefore.Contains(item.RaceId))
                    {
                        item.IsSelected = true;
                        autoSelectedRaceIds.Add(item.RaceId);
                    }
                }
            }
        }

        if (autoSelectedRaceIds.Count > 0)
        {
            Log.Information(
                "[全レース追従] 新たに選択可能になったレースを自動選択しました: {RaceIds}",
                string.Join(",", autoSelectedRaceIds));
        }

        OnPropertyChanged(nameof(HasSelectedRace));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();

        // Columns are notified after the list-level properties, so their display reflects the
        // final selections.
        foreach (var column in CourseColumns)
        {
            column.NotifySelectionChanged();
        }

        // Ids in list order of the rows that this call selected; the list is empty when not
        // following or when nothing became usable.
        return autoSelectedRaceIds;
    }

    /// <summary>
    /// 指定されたレースの表示を要求するためのイベント。
    /// </summary>
    public event EventHandler<RaceDisplayRequestedEventArgs>? RaceDisplayRequested;

    /// <summary>
    /// 指定レースを表示対象として選択し、表示を要求する
    /// </summary>
    public void SelectRaceForDisplay(RaceListItem item)
    {
        // The item is stored before the event is raised, so handlers reading SelectedRaceListItem
        // see the requested race.
        if (item is null) throw new ArgumentNullException(nameof(item));
        SelectedRaceListItem = item;
        RaceDisplayRequested?.Invoke(this, new RaceDisplayRequestedEventArgs(item));
    }

    /// <summary>
    /// 表示中のレース項目を RaceId から同期する
    /// </summary>
    public void SyncSelectedRaceListItem(string? raceId)
    {
        // An id that matches no row clears the displayed item, as does a null or empty id.
        SelectedRaceListItem = string.IsNullOrEmpty(raceId) ? null : Races.FirstOrDefault(r => r.RaceId == raceId);
    }

    /// <summary>
    /// ヒートマップの表示モード
    /// </summary>
    public HeatmapMode SelectedHeatmapMode
    {
        get => _selectedHeatmapMode;
        set
        {
            // Nothing below runs unless the mode actually changes; a changed mode refreshes every
            // bound mode flag and legend text, then recomputes the heat levels of all rows.
            if (SetProperty(ref _selectedHeatmapMode, value))
            {
                OnPropertyChanged(nameof(IsEffectiveNumberMode));
                OnPropertyChanged(nameof(IsKLDivergenceMode));
                OnPropertyChanged(nameof(IsMaxExpectedValueMode));
                OnPropertyChanged(nameof(HeatmapLegendTitle));
                OnPropertyChanged(nameof(HeatmapLegendLabel0));
                OnPropertyChanged(nameof(HeatmapLegendLabel1));
                OnPropertyChanged(nameof(HeatmapLegendLabel2));
                OnPropertyChanged(nameof(HeatmapLegendLabel3));
                HeatLevelAssigner.AssignHeatLevels(Races, value);
            }
        }
    }

    /// <summary>
    /// 実効頭数モードか
    /// </summary>
    public bool IsEffectiveNumberMode
    {
        get => SelectedHeatmapMode == HeatmapMode.EffectiveNumber;
        set
        {
            // Setting false is ignored, so a mode can only be left by choosing another one.
            if (value)
                SelectedHeatmapMode = HeatmapMode.EffectiveNumber;
        }
    }

    /// <summary>
    /// KLダイバージェンスモードか
    /// </summary>
    public bool IsKLDivergenceMode
    {
        get => SelectedHeatmapMode == HeatmapMode.KLDivergence;
        set
        {
            if (value)
                SelectedHeatmapMode = HeatmapMode.KLDivergence;
        }
    }

    /// <summary>
    /// 最大期待値モードか
    /// </summary>
    public bool IsMaxExpectedValueMode
    {
        get => SelectedHeatmapMode == HeatmapMode.MaxExpectedValue;
        set
        {
            if (value)
                SelectedHeatmapMode = HeatmapMode.MaxExpectedValue;
        }
    }

    /// <summary>
    /// 凡例のタイトル
    /// </summary>
    public string HeatmapLegendTitle => HeatLevelAssigner.GetLegendText(SelectedHeatmapMode).Title;

    /// <summary>
    /// 凡例ラベル 0
    /// </summary>
    public string HeatmapLegendLabel0 => HeatLevelAssigner.GetLegendText(SelectedHeatmapMode).Label0;
    /// <summary>
    /// 凡例ラベル 1
    /// </summary>
    public string HeatmapLegendLabel1 => HeatLevelAssigner.GetLegendText(SelectedHeatmapMode).Label1;
    /// <summary>
    /// 凡例ラベル 2
    /// </summary>
    public string HeatmapLegendLabel2 => HeatLevelAssigner.GetLegendText(SelectedHeatmapMode).Label2;
    /// <summary>
    /// 凡例ラベル 3
    /// </summary>
    public string HeatmapLegendLabel3 => HeatLevelAssigner.GetLegendText(SelectedHeatmapMode).Label3;

    /// <summary>
    /// 予想結果から各レースの統計値を算出し、ヒートレベルを割り当てる
    /// </summary>
    public void UpdateStatistics(IReadOnlyList<PredictionResult> results)
    {
        // Statistics are cleared first, so rows without a successful result lose values from an
        // earlier run.
        ClearStatistics();

        foreach (var race in Races)
        {
            // Linear search per row; if several results share a race id, the first one is used.
            var prediction = results.FirstOrDefault(r => r.RaceId == race.RaceId);
            if (prediction?.IsSuccess == true)
            {
                race.ScoreVariance = RaceStatisticsCalculator.CalculateScoreVariance(prediction.Horses);
                race.ExpectedValueVariance = RaceStatisticsCalculator.CalculateExpectedValueVariance(prediction.Horses);
                race.MaxExpectedValue = RaceStatisticsCalculator.CalculateMaxExpectedValue(prediction.Horses);
                race.EffectiveNumberOfHorses = RaceStatisticsCalculator.CalculateEffectiveNumberOfHorses(prediction.Horses);
                race.KlDivergence = RaceStatisticsCalculator.CalculateKLDivergence(prediction.Horses);
                race.IsPredicted = true;
            }
        }

        // Heat levels are assigned over all rows in one pass, so each row's level can depend on
        // the values of the others.
        HeatLevelAssigner.AssignHeatLevels(Races, SelectedHeatmapMode);
    }

    /// <summary>
    /// 統計値をリセット
    /// </summary>
    public void ClearStatistics()
    {
        foreach (var race in Races)
        {
            race.ClearStatistics();
        }
    }

    /// <summary>
    /// モデルが必要とする情報をリセットし、すべて利用可能とする
    /// </summary>
    public void ResetModelRequirements()
    {
        // Every row becomes available regardless of data; selections are not changed, but the
        // counts and toggle are refreshed so grayed rows can become selectable again.
        foreach (var race in Races)
        {
            race.ModelRequiresHorseWeight = false;
            race.ModelRequiresOdds = false;
            race.IsHorseWeightAvailable = true;
            race.IsOddsAvailable = true;
        }

        OnPropertyChanged(nameof(SelectableCount));
        OnPropertyChanged(nameof(HasRealtimeDataPendingRaces));
        NotifyAllRacesSelectionChanged();
    }

    /// <summary>
    /// 利用可能な日付一覧
    /// </summary>
    public ObservableCollection<DateItem> AvailableDates { get; } = new();

    /// <summary>
    /// 開催場ごとのレースカラム
    /// </summary>
    public ObservableCollection<CourseRaceColumn> CourseColumns { get; } = new();

    /// <summary>
    /// 競馬場ごとのレース（<see cref="CourseColumns"/> から作る、レース一覧の表示用）。
    /// 年・会場バーで選んだ会場がこの日にあればその会場だけ、なければ全会場。
    /// </summary>
    public IReadOnlyList<VenueRaces> FilteredVenues => (CourseColumns.Any(c => c.JyoCd == SelectedFilterVenue?.JyoCd)
            ? CourseColumns.Where(c => c.JyoCd == SelectedFilterVenue?.JyoCd)
            : CourseColumns)
        .Select(c => new VenueRaces(c.CourseName, c.RaceSlots.Where(r => r != null).ToList()))
        .ToList();

    /// <summary>年・会場バーの会場の選択肢（先頭は全会場、続いて選択中の日の会場）。</summary>
    public IReadOnlyList<VenueFilterOption> VenuesForFilter =>
        [VenueFilterOption.All, .. CourseColumns.Select(c => new VenueFilterOption(c.CourseName, c.JyoCd))];

    /// <summary>年・会場バーで選んでいる会場（null は全会場）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredVenues))]
    private VenueFilterOption? _selectedFilterVenue = VenueFilterOption.All;

    public RaceListManager()
    {
        // These properties are computed on each read, so they are announced whenever the
        // collections they read from change.
        CourseColumns.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(VenuesForFilter));
            OnPropertyChanged(nameof(FilteredVenues));
        };
        AvailableDates.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(YearOptions));
            OnPropertyChanged(nameof(FilterYearDates));
        };
    }

    /// <summary>年・会場バーの年の選択肢（開催日のある年、<see cref="AvailableDates"/> の並び順）。</summary>
    public IReadOnlyList<int> YearOptions => AvailableDates.Select(d => d.Date.Year).Distinct().ToList();

    /// <summary>年・会場バーの日付の選択肢（<see cref="SelectedFilterYear"/> の開催日）。選ぶと <see cref="SelectedDate"/> になる。</summary>
    public IReadOnlyList<DateItem> FilterYearDates => AvailableDates.Where(d => d.Date.Year == SelectedFilterYear).ToList();

    /// <summary>
    /// 年・会場バーで選んでいる年（選択中の日付の年に追従する）。
    /// 選択中の日付と違う年を選ぶと、その年の開催日を自動ナビゲーションと同じ規則
    /// （今日以降の最初の日、なければ最終日）で選ぶ。
    /// </summary>
    [ObservableProperty]
    private int? _selectedFilterYear;

    partial void OnSelectedFilterYearChanged(int? value)
    {
        // The day list is replaced before a day of the new year is chosen, so the chosen day is among the choices.
        OnPropertyChanged(nameof(FilterYearDates));
        // Nothing else happens when the year is cleared, or when it already matches the selected
        // date, which is the case when OnSelectedDateChanged set it.
        if (value is not { } year || SelectedDate?.Date.Year == year) return;
        var dates = FilterYearDates;
        if (dates.Count == 0) return;
        var target = RaceDateNavigator.ChooseTargetDate(dates.Select(d => d.Date).ToList(), null);
        // Setting SelectedDate here runs OnSelectedDateChanged, which sets the same year again;
        // the value is unchanged, so this method does not run a second time.
        SelectedDate = dates.First(d => d.Date == target);
    }

    /// <summary>
    /// レース一覧
    /// </summary>
    public ObservableCollection<RaceListItem> Races { get; } = new();

    /// <summary>
    /// 追従評価の一時停止を解除する
    /// </summary>
    private sealed class FollowTrackingSuspension : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose, so disposing the same object twice lowers the count only
        /// once.
        /// </summary>
        private RaceListManager? _owner;

        public FollowTrackingSuspension(RaceListManager owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
                return;

            _owner = null;
            owner._followTrackingSuspendCount--;
            if (owner._followTrackingSuspendCount == 0)
            {
                // Only the disposal that brings the count to zero re-evaluates the follow state
                // and refreshes the toggle.
                owner.NotifyAllRacesSelectionChanged();
            }
        }
    }

    /// <summary>
    /// 選択中の日付
    /// </summary>
    [ObservableProperty]
    private DateItem? _selectedDate;

    /// <summary>
    /// 日付選択時に、画面側へ委ねるか、その日付のレース一覧を読み込む
    /// </summary>
    partial void OnSelectedDateChanged(DateItem? value)
    {
        // The year follows before the suppression check, so even silent date changes move the year
        // picker.
        if (value != null) SelectedFilterYear = value.Date.Year;
        if (_suppressDateSelectionCallback) return;
        if (value == null) return;

        if (DateSelectionRequested != null)
        {
            // The returned task is not awaited; the setter returns at once and the handler
            // finishes on its own.
            _ = DateSelectionRequested(value);
        }
        else if (_allRaces != null)
        {
            // Without a delegate and with no stored races, picking a date only moves the
            // selection.
            LoadRacesForDate(value.Date);
        }
    }

    /// <summary>
    /// 選択中のレース
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRace))]
    private RaceListItem? _selectedRace;

    /// <summary>
    /// 取得したレースの件数
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterSummary))]
    private int _totalRaceCount;

    /// <summary>
    /// フィルター適用後のレースの件数
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterSummary))]
    private int _filteredRaceCount;

    /// <summary>
    /// Backing field of IsFollowingAllRaces; SetFollowingAllRaces and RefreshFollowState are the
    /// only writers.
    /// </summary>
    private bool _isFollowingAllRaces;
    /// <summary>
    /// Count of live suspensions from SuspendFollowTracking; while it is above zero, the follow
    /// flag cannot be changed.
    /// </summary>
    private int _followTrackingSuspendCount;
    /// <summary>
    /// 表示中のレース項目
    /// </summary>
    [ObservableProperty]
    private RaceListItem? _selectedRaceListItem;
    /// <summary>
    /// Starts at the enum's default value until a mode is chosen.
    /// </summary>
    private HeatmapMode _selectedHeatmapMode;
}
