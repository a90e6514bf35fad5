/*
 * Builds the snapshot of the selected date's runners for the today list.
 * RefreshAndBuildTodayListAsync first syncs realtime horse data for non-excluded races and applies
 * availability and odds updates on the dispatcher thread. It then calls BuildTodayListAsync, which
 * clones the current prediction results on the calling thread. On the thread pool, that method
 * reads each race's runners from the sync service and emits one item per horse. Items come from
 * the prediction when one succeeded for the race, otherwise from the stored runners with their win
 * odds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 本日一覧のスナップショット構築（同期→一覧構築）。
/// </summary>
public sealed class PredictionTodayListBuilder
{
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IPredictionService _predictionService;
    private readonly IDispatcher _dispatcher;
    private readonly RaceListManager RaceList;
    private readonly PredictionResultManager Results;
    private readonly RaceDateNavigator _navigator;
    private readonly PredictionPostProcessor _post;
    /// <summary>
    /// Callback run on the dispatcher after a sync that did not abort without updating; the
    /// constructor requires it to be non-null.
    /// </summary>
    private readonly Action _onOddsRefreshed;

    public PredictionTodayListBuilder(
        IRcvnSyncService sync,
        IPredictionService prediction,
        IDispatcher dispatcher,
        RaceListManager races,
        PredictionResultManager results,
        RaceDateNavigator navigator,
        PredictionPostProcessor post,
        Action onOddsRefreshed)
    {
        _rcvnSyncService = sync;
        _predictionService = prediction;
        _dispatcher = dispatcher;
        RaceList = races;
        Results = results;
        _navigator = navigator;
        _post = post;
        _onOddsRefreshed = onOddsRefreshed ?? throw new ArgumentNullException(nameof(onOddsRefreshed));
    }

    public async Task<TodayListSnapshot> RefreshAndBuildTodayListAsync(IProgress<string> progress)
    {
        // 一覧構築の前に、馬体重・オッズ・成績を更新する。
        var raList = RaceList.GetAllNonExcludedRAs();
        // With no non-excluded races the sync is skipped and the list is built from existing data.
        if (raList.Count > 0)
        {
            progress.Report($"馬体重・オッズ・成績を更新中... ({raList.Count}レース)");
            var syncResult = await _rcvnSyncService.SyncRealtimeDataAsync(raList, progress);
            // A failed sync or a null value skips all post-processing, but the list is still
            // built.
            if (syncResult.IsSuccess && syncResult.Value is { } rtResult)
            {
                var notifyOddsRefreshed = !RealtimeSyncStatusMessage.IsAbortedWithoutUpdate(rtResult);

                // Post-processing touches shared UI-bound state, so it runs synchronously through
                // the dispatcher before the list is built. Odds are refreshed only when a
                // prediction result exists.
                _dispatcher.Invoke(() =>
                {
                    _post.UpdateRaceAvailability();

                    if (Results.HasResult)
                    {
                        _post.RefreshPredictionOdds(notifyOddsRefreshed);
                    }

                    if (notifyOddsRefreshed)
                    {
                        _onOddsRefreshed();
                    }
                });
            }
        }

        progress.Report("一覧データを構築中...");
        return await BuildTodayListAsync();
    }

    public async Task<TodayListSnapshot> BuildTodayListAsync()
    {
        var selected = RaceList.SelectedDate;
        if (selected == null)
        {
            // No selected date yields a snapshot with a null date and an empty list.
            return new TodayListSnapshot(null, new List<TodayListItem>());
        }

        var raceDate = selected.Date.Date;
        var allRaces = _navigator.AllRaces;
        if (allRaces == null)
        {
            return new TodayListSnapshot(raceDate, new List<TodayListItem>());
        }

        // Races are matched by the integer date form from RaceIdHelper.ToDateInt, compared against
        // each race's RaceDate.
        var targetDateInt = RaceIdHelper.ToDateInt(selected.Date);
        var todayRaces = allRaces.Where(r => r.RaceDate == targetDateInt).ToList();

        // 呼び出し元スレッド（UI）で予測結果をクローンしてから、
        // DB取得は ThreadPool に逃がす。
        var predictions = Results.GetAllResults()
            .Select(result => result.WithClonedHorses())
            .ToList();

        // ToDictionary throws if two results share a RaceId.
        var predictionMap = predictions.ToDictionary(r => r.RaceId);

        var items = await Task.Run(async () =>
        {
            var result = new List<TodayListItem>();

            // A race with neither a successful prediction nor fetched runners adds no items.
            foreach (var race in todayRaces)
            {
                // DB から出走馬を取得
                var horsesResult = await _rcvnSyncService.GetRaceHorsesAsync(race.Id);
                var horses = horsesResult.IsSuccess ? horsesResult.Value : null;
                // A race counts as finished when any runner has a KakuteiJyuni above zero. If the
                // horse fetch failed, horses is null and the race is treated as unfinished.
                var isResultAvailable = horses != null && horses.Any(s => s.KakuteiJyuni > 0);

                // まず PredictionResult（予測済みレースのみ部分的に存在しうる）を確認
                if (predictionMap.TryGetValue(race.Id, out var pred)
                    && pred.IsSuccess)
                {
                    foreach (var horse in pred.Horses)
                    {
                        var actual = 0;
                        if (isResultAvailable && horses != null)
                        {
                            // The actual finishing position is matched by Umaban; it stays 0 when
                            // the race is unfinished or no runner matches.
                            var se = horses.FirstOrDefault(s => s.Umaban == horse.Umaban);
                            if (se != null) actual = se.KakuteiJyuni;
                        }

                        result.Add(new TodayListItem(pred, horse, isResultAvailable, actual));
                    }
                }
                else if (horses != null)
                {
                    // 未予測レースも DB から出走馬一覧を表示する
                    var odds = _predictionService.GetWinOdds(race.Id);
                    foreach (var horse in horses)
                    {
                        decimal? winOdds = null;
                        // Only positive odds are shown; missing, zero or negative odds leave
                        // winOdds null.
                        if (odds != null && odds.TryGetValue(horse.Umaban, out var o) && o > 0)
                        {
                            winOdds = o;
                        }

                        result.Add(new TodayListItem(race, horse, isResultAvailable, winOdds));
                    }
                }
            }

            return result;
        });

        return new TodayListSnapshot(raceDate, items);
    }
}
