/*
 * Loads race-day data from the sync service and pushes it into the race list, results, calibration
 * and status views on the dispatcher thread. RefreshRacesAsync fetches the available dates, picks
 * a target day with ChooseTargetDate and then loads that day. OnUserDateSelected loads a chosen
 * day directly. Per-day lists are cached, and concurrent loads of the same day share one fetch.
 * Three generation counters make older refreshes, older date loads and cache writes made before a
 * clear drop their results instead of overwriting newer state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Models;
using Serilog;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.WpfFoundation.Threading;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 日付選択・レース一覧読込・自動ナビゲーションを 1 箇所に集約する。
/// 日付変更時は <see cref="RaceListManager.ShowRacesForDate"/> で一覧を先に出す。
/// </summary>
public sealed class RaceDateNavigator
{
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly RaceListManager _raceList;
    private readonly PredictionModelSelector _modelSelector;
    private readonly PredictionResultManager _results;
    private readonly ProbabilityCalibrationManager _calibration;
    private readonly PredictionSessionState _session;
    private readonly PredictionPostProcessor _post;

    /// <summary>現在の日付で読み込んだ全レース（ソート・選択の基準）。</summary>
    public IReadOnlyList<RA>? AllRaces { get; private set; }

    /// <summary>
    /// Keys are always date-only values, because LoadRacesForDateAsync truncates the date before
    /// using it; every refresh empties this cache.
    /// </summary>
    private readonly ConcurrentDictionary<DateTime, IReadOnlyList<RA>> _racesByDateCache = new();
    /// <summary>
    /// Holds in-flight fetches per day, so callers asking for the same day while a fetch runs await
    /// the same task rather than starting another.
    /// </summary>
    private readonly ConcurrentDictionary<DateTime, Lazy<Task<IReadOnlyList<RA>>>> _raceLoadsByDate = new();
    private readonly object _raceCacheLock = new();
    /// <summary>
    /// Bumped under _raceCacheLock on every cache clear; a load records it before fetching and
    /// stores its result only if it is unchanged.
    /// </summary>
    private int _raceCacheGeneration;
    /// <summary>
    /// Bumped by each refresh and by each user date selection, so a user pick makes any running
    /// refresh stop at its next check.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Only the load holding the latest value may touch AllRaces and the views; a newer load or
    /// refresh makes older ones return silently.
    /// </summary>
    private int _dateLoadGeneration;

    /// <summary>直近の開催日一覧更新が成功し、古い世代の処理に上書きされていないか。</summary>
    public bool LastRefreshSucceeded { get; private set; }

    public RaceDateNavigator(
        IRcvnSyncService rcvnSyncService,
        IDispatcher dispatcher,
        RaceListManager raceList,
        PredictionModelSelector modelSelector,
        PredictionResultManager results,
        ProbabilityCalibrationManager calibration,
        PredictionSessionState session,
        PredictionPostProcessor post)
    {
        _rcvnSyncService = rcvnSyncService;
        _dispatcher = dispatcher;
        _raceList = raceList;
        _modelSelector = modelSelector;
        _results = results;
        _calibration = calibration;
        _session = session;
        _post = post;
    }

    /// <summary>開催日一覧を取得し、現在選択中の日付を優先してレースを表示する（自動ナビゲーション用）。</summary>
    public Task RefreshRacesAsync() => RefreshRacesAsync(_raceList.SelectedDate?.Date);

    /// <summary>開催日一覧を取得し、指定日があればその日、なければ今日以降の最初の日（なければ最終日）を表示する。</summary>
    public async Task RefreshRacesAsync(DateTime? preferredDate)
    {
        // Reset first so that a failed, empty or superseded refresh leaves it false.
        LastRefreshSucceeded = false;
        var refreshGeneration = Interlocked.Increment(ref _refreshGeneration);
        // Invalidates any date load already in flight, so it cannot overwrite what this refresh
        // shows.
        Interlocked.Increment(ref _dateLoadGeneration);
        // The clear and the generation bump share the lock used by cache reads and writes, so a
        // load cannot read the old generation and then find the cache emptied.
        _dispatcher.Invoke(() =>
        {
            lock (_raceCacheLock)
            {
                _racesByDateCache.Clear();
                Interlocked.Increment(ref _raceCacheGeneration);
            }
            _raceLoadsByDate.Clear();
        });
        try
        {
            // The service call runs on a pool thread; after each await the refresh generation is
            // checked again, because a newer refresh or user pick may have started.
            var raceDatesResult = await Task.Run(() => _rcvnSyncService.GetAvailableRaceDatesAsync());
            if (refreshGeneration != Volatile.Read(ref _refreshGeneration)) return;
            if (!raceDatesResult.IsSuccess || raceDatesResult.Value == null)
            {
                _dispatcher.Invoke(() =>
                {
                    if (refreshGeneration != Volatile.Read(ref _refreshGeneration)) return;
                    _session.StatusMessage = "レース開催日一覧の取得に失敗しました";
                });
                return;
            }

            var dates = raceDatesResult.Value;
            DateTime? targetDate = null;
            _dispatcher.Invoke(() =>
            {
                if (refreshGeneration != Volatile.Read(ref _refreshGeneration)) return;
                _raceList.SetAvailableDates(dates);

                if (dates.Count == 0)
                {
                    // No dates at all: results and calibration are dropped and an empty list is
                    // shown for today, and targetDate stays null so nothing is loaded.
                    AllRaces = null!;
                    _results.Clear();
                    _calibration.Reset();
                    _raceList.ShowRacesForDate(System.Array.Empty<RA>(), System.DateTime.Today, _modelSelector.SelectedModel?.TrainingFilter);
                    _session.StatusMessage = "レースデータがありません。データ同期ページでデータを同期してください。";
                    return;
                }

                targetDate = ChooseTargetDate(dates, preferredDate);
            });

            // targetDate is also null when the generation check inside the dispatcher call
            // returned early.
            if (refreshGeneration != Volatile.Read(ref _refreshGeneration)) return;

            if (targetDate is { } date)
                await LoadRacesForDateAsync(date, selectInDropdown: true);
            // Set even if the date load returned early because a newer one superseded it; only a
            // newer refresh or user pick blocks it.
            if (refreshGeneration == Volatile.Read(ref _refreshGeneration))
                LastRefreshSucceeded = true;
        }
        catch (Exception ex)
        {
            _dispatcher.Invoke(() =>
            {
                if (refreshGeneration != Volatile.Read(ref _refreshGeneration)) return;
                _session.StatusMessage = "レース一覧の取得に失敗しました";
            });
            Log.Warning(ex, "レース一覧の取得に失敗");
        }
    }

    /// <summary>
    /// Example with dates 6/1, 6/8 and 6/15: a preferred date of 6/8 gives 6/8. With no match and
    /// today 6/10, the answer is 6/15, the earliest day not before today. With today 6/20 nothing
    /// is upcoming, so the latest day, 6/15, is used.
    /// </summary>
    internal static DateTime ChooseTargetDate(IReadOnlyList<DateTime> dates, DateTime? preferredDate)
    {
        if (preferredDate is { } preferred
            && dates.Any(d => d.Date == preferred.Date))
            return preferred.Date;

        var today = DateTime.Today;
        var upcoming = dates.Where(d => d.Date >= today).ToList();
        return upcoming.Count > 0 ? upcoming.Min() : dates.Max();
    }

    /// <summary>ユーザーが選択した日付のレースを読み込み、一覧表示を更新する。</summary>
    public async Task OnUserDateSelected(DateItem item)
    {
        // Supersedes any running refresh, so it cannot later navigate away from the user's choice.
        Interlocked.Increment(ref _refreshGeneration);
        var generation = Interlocked.Increment(ref _dateLoadGeneration);
        try
        {
            await LoadRacesForDateAsync(item.Date, selectInDropdown: false, requestedGeneration: generation);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "日付変更時のレース読み込みに失敗: {Date}", item.Date);
            _dispatcher.Invoke(() =>
            {
                if (generation != Volatile.Read(ref _dateLoadGeneration)) return;
                _session.StatusMessage = "レースの読み込みに失敗しました";
            });
        }
    }

    /// <param name="selectInDropdown">true のみ開催日ドロップダウンにも反映する（自動ナビゲーション用）。</param>
    private async Task LoadRacesForDateAsync(DateTime date, bool selectInDropdown, int? requestedGeneration = null)
    {
        date = date.Date;
        // The user path passes the generation it already took; the refresh path takes a fresh one
        // here.
        var generation = requestedGeneration ?? Interlocked.Increment(ref _dateLoadGeneration);
        IReadOnlyList<RA> races;
        int cacheGeneration;
        bool cacheHit;
        // The generation is read together with the lookup, so a later store can tell whether a
        // clear happened in between.
        lock (_raceCacheLock)
        {
            cacheGeneration = Volatile.Read(ref _raceCacheGeneration);
            cacheHit = _racesByDateCache.TryGetValue(date, out races!);
        }

        if (!cacheHit)
        {
            // The Lazy with ExecutionAndPublication runs the fetch once per entry, even if
            // GetOrAdd calls the factory twice under contention.
            var load = _raceLoadsByDate.GetOrAdd(
                date,
                key => new Lazy<Task<IReadOnlyList<RA>>>(
                    async () =>
                    {
                        var racesResult = await Task.Run(() => _rcvnSyncService.GetRacesByDateAsync(key));
                        if (!racesResult.IsSuccess || racesResult.Value == null)
                            throw new InvalidOperationException(racesResult.ErrorMessage ?? "レースの取得に失敗しました");
                        return racesResult.Value;
                    },
                    LazyThreadSafetyMode.ExecutionAndPublication));
            try
            {
                races = await load.Value;
                lock (_raceCacheLock)
                {
                    if (cacheGeneration == Volatile.Read(ref _raceCacheGeneration))
                        _racesByDateCache[date] = races;
                }
            }
            finally
            {
                // The key-value overload removes only this exact Lazy, so a newer entry added
                // after a clear stays. Failed fetches are removed too, so the next request
                // retries.
                _raceLoadsByDate.TryRemove(new KeyValuePair<DateTime, Lazy<Task<IReadOnlyList<RA>>>>(date, load));
            }
        }

        if (generation != Volatile.Read(ref _dateLoadGeneration))
            return;

        _dispatcher.Invoke(() =>
        {
            if (generation != Volatile.Read(ref _dateLoadGeneration))
                return;
            AllRaces = races;

            // 今回表示しないレースの結果が残っていれば、全結果を破棄して確率補正をリセットする。
            var visibleRaceIds = races.Select(r => r.Id).ToHashSet(System.StringComparer.Ordinal);
            // For example, results kept for races of a different day cause all results to be
            // cleared and calibration to be reset.
            if (_results.GetAllResults().Any(r => !visibleRaceIds.Contains(r.RaceId)))
            {
                _results.Clear();
                _calibration.Reset();
            }

            var filter = _modelSelector.SelectedModel?.TrainingFilter;

            // 一覧・サマリーを先に更新する
            _raceList.ShowRacesForDate(races, date, filter);
            if (selectInDropdown)
            {
                // match is null when the day is not among the available dates.
                var match = _raceList.AvailableDates.FirstOrDefault(d => d.Date == date);
                _raceList.SetSelectedDateSilently(match);
            }
            _post.ApplyRaceAccess();
            _post.UpdateRaceAvailability();
            if (_results.HasResult)
                _raceList.UpdateStatistics(_results.GetAllResults());
            _raceList.SyncSelectedRaceListItem(_results.CurrentResult?.RaceId);
            _session.StatusMessage = races.Count > 0
                ? $"{date:M/d} のレース: {races.Count}件"
                : $"{date:M/d} のレースデータがありません";
        });
    }
}
