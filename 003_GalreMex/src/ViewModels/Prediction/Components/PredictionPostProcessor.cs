/*
 * Re-derives everything that depends on finished prediction results: plan-based race access,
 * refreshed win odds, re-applied probability calibration, the model's race filter and per-race
 * availability. Results live only in PredictionResultManager. Each method takes a snapshot from
 * GetAllResults and either edits horses in place or replaces the list. It then pushes the snapshot
 * into RaceListManager statistics and recomputes calibration UI enablement. ApplyModelFilter is
 * the widest entry point: it clears results and calibration, rebuilds the date's race list, then
 * runs ApplyRaceAccess and UpdateRaceAvailability in that order.
 */
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Services.License;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// ViewModel が担っていた「予測完了後の派生処理」を集約するコンポーネント。
/// 任意の時点で何度も再適用される以下の処理を責務とする:
/// <list type="bullet">
///   <item>プラン（ライセンス）に応じたレースアクセス制限の適用</item>
///   <item>最新オッズの再取り込み</item>
///   <item>確率キャリブレーション（温度 / ブレンド）の再適用</item>
///   <item>モデルのフィルタ設定に基づくレース一覧の再構築と予測可否の更新</item>
///   <item>フィルタ / アクセス制限適用後の再統計</item>
/// </list>
/// ビルド済みの予測結果は <see cref="PredictionResultManager"/> にのみ保持する。
/// </summary>
public sealed class PredictionPostProcessor
{
    private readonly IPredictionService _predictionService;
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly PredictionModelSelector _modelSelector;
    private readonly RaceListManager _raceList;
    private readonly PredictionResultManager _results;
    private readonly ProbabilityCalibrationManager _calibration;
    private readonly IFeatureGateService? _featureGate;
    private readonly PredictionSessionState _session;
    /// <summary>
    /// Called each time the full race list is needed rather than captured once, so callers here
    /// must cope with it returning null or an empty list.
    /// </summary>
    private readonly System.Func<IReadOnlyList<RA>?> _getAllRaces;

    public PredictionPostProcessor(
        IPredictionService predictionService,
        IRcvnSyncService rcvnSyncService,
        PredictionModelSelector modelSelector,
        RaceListManager raceList,
        PredictionResultManager results,
        ProbabilityCalibrationManager calibration,
        IFeatureGateService? featureGate,
        PredictionSessionState session,
        System.Func<IReadOnlyList<RA>?> getAllRaces)
    {
        _predictionService = predictionService;
        _rcvnSyncService = rcvnSyncService;
        _modelSelector = modelSelector;
        _raceList = raceList;
        _results = results;
        _calibration = calibration;
        _featureGate = featureGate;
        _session = session;
        _getAllRaces = getAllRaces;
    }

    /// <summary>
    /// プランで許可された範囲のレースだけを表示対象に保つ。
    /// レース一覧 (<see cref="RaceListManager"/>) の反映と、アクセス対象外レースの予測結果の除外を行う。
    /// </summary>
    public void ApplyRaceAccess()
    {
        // A missing feature gate counts as the Unlimited plan, so without a license service nothing is
        // restricted.
        var mode = _featureGate?.RaceAccess ?? RaceAccessMode.Unlimited;
        _raceList.ApplyRaceAccess(mode);
        EnforceRaceAccessOnResults();
    }

    /// <summary>
    /// 予測結果から、現在のプランでアクセス対象外のレースを取り除く。
    /// </summary>
    /// <remarks>
    /// None プランでは全レースを除く。それ以外の制限付きプランでは、1R と、
    /// 同日同場のレースから許可されたレース番号のみを残す。
    /// </remarks>
    public void EnforceRaceAccessOnResults()
    {
        // Read again here because this method is public and can run without ApplyRaceAccess having
        // been called first.
        var mode = _featureGate?.RaceAccess ?? RaceAccessMode.Unlimited;
        // The Unlimited plan never touches results, so the statistics and calibration state stay as they
        // are.
        if (mode == RaceAccessMode.Unlimited) return;

        var snapshot = _results.GetAllResults();
        if (snapshot.Count == 0) return;

        List<PredictionResult> kept;
        if (mode == RaceAccessMode.None)
        {
            // The None plan keeps no result, and because an empty snapshot already returned above,
            // the list is always replaced on this path.
            kept = new List<PredictionResult>();
        }
        else
        {
            var allRaces = _getAllRaces();
            kept = new List<PredictionResult>();
            foreach (var result in snapshot)
            {
                // Race 1 is kept on every restricted plan without consulting the race list.
                if (result.RaceNum == 1)
                {
                    kept.Add(result);
                    continue;
                }

                // Candidates are all races on the same date and venue code; if the race source
                // returns null or nothing matches, the result is dropped. For example, race 5 is
                // kept only if the allowed numbers chosen from that day's races at that venue
                // include 5.
                var candidates = allRaces?
                    .Where(r => r.RaceDate == result.RaceDate && r.JyoCd == result.JyoCd)
                    .Select(RaceAccessCandidate.FromRace)
                    .ToList();
                if (candidates is { Count: > 0 } &&
                    RaceAccessPolicy.SelectFreeAllowedRaceNumbers(candidates).Contains(result.RaceNum))
                {
                    kept.Add(result);
                }
            }
        }

        // When nothing was removed, the results, statistics and calibration state are left as they
        // are.
        if (kept.Count == snapshot.Count) return;

        // Statistics are rebuilt from the manager after the update, and calibration state
        // afterwards, because HasResult and CurrentResult may have changed.
        _results.UpdateResults(kept);
        _raceList.UpdateStatistics(_results.GetAllResults());
        UpdateCalibrationState();
    }

    /// <summary>
    /// すべての予測結果の馬オッズを最新の単勝オッズで再取り込みし、
    /// キャリブレーションが有効ならブレンドを再計算する。
    /// </summary>
    /// <param name="suppressCalibrationNotification">キャリブレーションのプロパティ通知を抑止するか</param>
    public void RefreshPredictionOdds(bool suppressCalibrationNotification = false)
    {
        var snapshot = _results.GetAllResults();
        foreach (var result in snapshot)
        {
            // A race with no odds map, or an empty one, keeps the odds it already had.
            var latestOddsMap = _predictionService.GetWinOdds(result.RaceId);
            if (latestOddsMap == null || latestOddsMap.Count == 0)
                continue;

            foreach (var horse in result.Horses)
            {
                // Only strictly positive odds for a matching horse number overwrite the stored
                // value and clear the status; other horses keep their old odds and status.
                if (latestOddsMap.TryGetValue(horse.Umaban, out var odds) && odds > 0m)
                {
                    horse.Odds = odds;
                    horse.OddsStatus = string.Empty;
                }
            }
        }

        // A non-default calibration blends odds into probabilities, so it is recomputed from the
        // new odds; ApplyCalibration also refreshes statistics and the current result itself.
        if (!_calibration.IsDefault) ApplyCalibration(suppressCalibrationNotification);
        else
        {
            _raceList.UpdateStatistics(snapshot);
            _results.RefreshCurrentResult();
        }

        // New odds can make odds blending possible, so enablement is checked again.
        UpdateCalibrationState();
    }

    /// <summary>
    /// 確率キャリブレーションをすべての予測結果に適用し、結果の表示状態を更新する。
    /// </summary>
    public void ApplyCalibration(bool suppressNotification = false)
    {
        var snapshot = _results.GetAllResults();
        foreach (var result in snapshot)
        {
            // Failed or empty results are skipped and keep their earlier probabilities and ranks.
            if (!result.IsSuccess || result.Horses.Count == 0) continue;

            // The probability calculations below receive every horse, scratched ones included, but
            // only non-scratched horses get a new probability and rank.
            var horses = result.Horses.Where(h => !h.IsScratched).ToList();
            if (horses.Count == 0) continue;

            // 確率キャリブレーションを適用
            var modelProbs = ProbabilityCalibrationService.CalculateModelProbabilities(
                result.Horses, result.TaskType, _calibration.Temperature, result.TargetType, result.ScoreDirection);
            var oddsProbs = ProbabilityCalibrationService.CalculateOddsMarketProbabilities(result.Horses);
            var blendedProbs = ProbabilityCalibrationService.BlendProbabilities(
                modelProbs, oddsProbs, _calibration.OddsBlendAlpha);

            foreach (var horse in horses)
            {
                // A horse missing from the blended map keeps its previous probability, yet it is
                // still ranked below.
                if (blendedProbs.TryGetValue(horse.Umaban, out var prob))
                {
                    horse.NormalizedProbability = prob;
                }
            }

            // 予測順位を再計算
            var rankedHorses = horses.OrderByDescending(h => h.NormalizedProbability).ToList();
            for (int i = 0; i < rankedHorses.Count; i++)
            {
                rankedHorses[i].PredictedRank = i + 1;
            }
        }

        _raceList.UpdateStatistics(snapshot);
        _results.RefreshCurrentResult();
        // Suppressing only skips the content-changed notification; statistics and the current
        // result are still refreshed.
        if (!suppressNotification) _results.NotifyResultsContentChanged();
    }

    /// <summary>
    /// 確率キャリブレーション UI（強さ ON/OFF・ブレンド ON/OFF）の有効/無効状態を更新する。
    /// </summary>
    public void UpdateCalibrationState()
    {
        // Calibration controls are enabled whenever any result exists, even a failed one.
        _calibration.IsEnabled = _results.HasResult;
        if (_results.CurrentResult is { IsSuccess: true } r)
        {
            // Blending needs at least one non-scratched horse in the current result with positive
            // odds.
            _calibration.IsOddsBlendEnabled = r.Horses.Any(h => !h.IsScratched && h.Odds.HasValue && h.Odds.Value > 0m);
        }
        else
        {
            _calibration.IsOddsBlendEnabled = false;
        }
    }

    /// <summary>
    /// 選択されたモデルのフィルタ設定に基づいてレース一覧をフィルタリングする。
    /// 予測結果とキャリブレーションはリセットし、アクセス制限と予測可否を再適用する。
    /// </summary>
    public void ApplyModelFilter()
    {
        var allRaces = _getAllRaces();
        // With no races, the method returns before clearing, so existing results and calibration
        // survive.
        if (allRaces == null || allRaces.Count == 0) return;

        // 結果とキャリブレーションをクリア
        _results.Clear();
        _calibration.Reset();

        // The filter is null when no model is selected or the model has none, and that null is
        // passed on to ShowRacesForDate.
        var filter = _modelSelector.SelectedModel?.TrainingFilter;
        var selectedDate = _raceList.SelectedDate;
        // Without a selected date the list is not rebuilt, but access and availability are still
        // reapplied to the current list.
        if (selectedDate != null)
        {
            _raceList.ShowRacesForDate(allRaces, selectedDate.Date, filter);
        }

        ApplyRaceAccess();
        UpdateRaceAvailability();

        if (filter != null)
        {
            _session.StatusMessage = $"フィルタ適用: {_raceList.FilteredRaceCount}/{_raceList.TotalRaceCount}レースが条件に合致";
        }
    }

    /// <summary>
    /// 現在選択中のモデルの必須データ要件に基づいて、各レースが予測可能かを更新する。
    /// モデル未選択時はモデル要件をリセットする。
    /// </summary>
    public IReadOnlyList<string> UpdateRaceAvailability()
    {
        var model = _modelSelector.SelectedModel;
        // Stays empty when no model is selected.
        IReadOnlyList<string> notApplicableRaces = System.Array.Empty<string>();
        if (model != null)
        {
            notApplicableRaces = _raceList.UpdateAvailability(
                _rcvnSyncService, model.RequiresHorseWeight, model.RequiresOdds);

            // A breakdown is logged only when some listed races are not selectable.
            if (_raceList.SelectableCount < _raceList.Races.Count)
            {
                var excluded = _raceList.Races.Count - _raceList.SelectableCount;
                var races = _raceList.Races;
                // Each count excludes races matched by an earlier reason in the order cancelled,
                // plan, filter, entry pending, weight, odds, so a race counts at most once. For
                // example, a cancelled race that is also plan-locked counts only as cancelled.
                var cancelled = races.Count(r => r.IsCancelled);
                var planLocked = races.Count(r => !r.IsCancelled && r.IsLockedByPlan);
                var filteredOut = races.Count(r => !r.IsCancelled && !r.IsLockedByPlan && r.IsExcludedByFilter);
                var entryPending = races.Count(r => !r.IsCancelled && !r.IsLockedByPlan && !r.IsExcludedByFilter && r.IsEntryListPending);
                var noWeight = races.Count(r => !r.IsCancelled && !r.IsLockedByPlan && !r.IsExcludedByFilter && !r.IsEntryListPending && r.ModelRequiresHorseWeight && !r.IsHorseWeightAvailable);
                // Odds are blamed only when horse weight is not required or is available.
                var noOdds = races.Count(r => !r.IsCancelled && !r.IsLockedByPlan && !r.IsExcludedByFilter && !r.IsEntryListPending && (!r.ModelRequiresHorseWeight || r.IsHorseWeightAvailable) && r.ModelRequiresOdds && !r.IsOddsAvailable);
                Serilog.Log.Information(
                    "予想対象外のレース: {Count}件 (レース中止={Cancelled} プラン制限={PlanLocked} モデル対象外={Filtered} 出馬表未確定={EntryPending} 馬体重未発表={NoWeight} オッズ未発表={NoOdds})",
                    excluded, cancelled, planLocked, filteredOut, entryPending, noWeight, noOdds);
            }
        }
        else
        {
            _raceList.ResetModelRequirements();
        }

        return notApplicableRaces;
    }
}
