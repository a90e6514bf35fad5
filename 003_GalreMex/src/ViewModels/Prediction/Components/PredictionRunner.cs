/*
 * Starts a prediction for the chosen races and writes the outcome into the shared result,
 * progress, calibration and session state. RunPredictionAsync first runs cheap guards: the session
 * is free, a usable model is chosen, at least one race is targeted, no entry list is pending and a
 * compute device resolves. It then takes an optional exclusive lease, marks the session busy,
 * syncs realtime data, and calls the prediction service for one race or as a batch. The date, race
 * ids, model instance and display generation are snapshotted at the start. MatchesCurrentDisplay
 * checks that snapshot on the UI thread before resetting the display and again before applying
 * results, so stale results are discarded. FindTodayEdgeBetsAsync repeats the guards, clears
 * results, runs with the EdgeFinder trigger and returns whatever results remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JvLinkWrapper.Models;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Infrastructure;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Prediction;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 「レース内容を予測」「（体験版）今すぐ妙味を見つける」の予測開始トランザクション。
/// ModelRecommended 利用時の残りの予測起動経路 (PredictionQueueCoordinator / MVP 自動予測) が依存する。
/// 選択レース取得 → UI 状態リセット → 予測呼出し → 結果反映 → 例外時の復元、を一個所にまとめる。
/// </summary>
public sealed class PredictionRunner
{
    private readonly IPredictionService _predictionService;
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly PredictionModelSelector _modelSelector;
    private readonly RaceListManager _raceList;
    private readonly PredictionResultManager _results;
    private readonly PredictionProgressTracker _progress;
    private readonly ProbabilityCalibrationManager _calibration;
    private readonly PredictionSessionState _session;
    private readonly PredictionPostProcessor _post;
    private readonly RealtimeSyncCoordinator _sync;
    private readonly IDeviceSelectionService _deviceSelectionService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Optional exclusive gate. When it is null, no lease is taken and only _session.CanExecute
    /// keeps runs from overlapping.
    /// </summary>
    private readonly PredictionExecutionGate? _executionGate;

    // 「モデル未選択」表示はその直前に学習済みモデルが 1 件でもあるかで切り分ける
    // (学習済みモデル 0 件 → 学習ページの案内 / 候補はあるが選択できていない → 通常の選択案内)。
    private readonly System.Func<bool>? _getHasAnyModel;

    // 出馬表未発表時の中断メッセージ (RunPrediction / FindTodayEdgeBets 共通)。
    private const string EntryListPendingMessage = "枠番・馬番が未確定のため予測できません。「データ同期」ページでデータ同期を実行してください。";

    /// <summary>直近のRunPredictionAsync呼び出しが専有ガードのスキップで中断したか。</summary>
    public bool LastRunFailedDueToGateBusy { get; private set; }

    /// <summary>
    /// Stores dependencies without null checks. Later code uses the device and dialog services
    /// through null checks, so passing null for them skips device resolution and warning dialogs.
    /// </summary>
    public PredictionRunner(
        IPredictionService predictionService,
        IRcvnSyncService rcvnSyncService,
        IDispatcher dispatcher,
        PredictionModelSelector modelSelector,
        RaceListManager raceList,
        PredictionResultManager results,
        PredictionProgressTracker progress,
        ProbabilityCalibrationManager calibration,
        PredictionSessionState session,
        PredictionPostProcessor post,
        RealtimeSyncCoordinator sync,
        IDeviceSelectionService deviceSelectionService,
        IDialogService dialogService,
        PredictionExecutionGate? executionGate = null,
        System.Func<bool>? getHasAnyModel = null)
    {
        _predictionService = predictionService;
        _rcvnSyncService = rcvnSyncService;
        _dispatcher = dispatcher;
        _modelSelector = modelSelector;
        _raceList = raceList;
        _results = results;
        _progress = progress;
        _calibration = calibration;
        _session = session;
        _post = post;
        _sync = sync;
        _deviceSelectionService = deviceSelectionService;
        _dialogService = dialogService;
        _executionGate = executionGate;
        _getHasAnyModel = getHasAnyModel;
    }

    /// <summary>
    /// With no callback, the ?? true picks the ordinary selection prompt. Only a callback that
    /// returns false switches to the training-page guidance.
    /// </summary>
    private string ModelNotSelectedMessage()
        => (_getHasAnyModel?.Invoke() ?? true)
            ? "モデルを選択してください"
            : "学習済みモデルがまだありません。学習ページで学習を実行してください";

    /// <summary>
    /// 予測を実行する。
    /// 実行開始時点の表示対象を記録し、予測結果の反映時に表示対象が変わっていれば結果を破棄する。
    /// </summary>
    /// <param name="trigger">実行起点。結果表示の保持挙動を決める。</param>
    /// <param name="targetRaces">
    /// 実行対象レースの明示指定。指定時はラジオ（表示対象）・チェックボックス（対象）の状態に依存せず、
    /// この一覧をそのまま実行対象とする。指定なしなら従来通りチェックボックス選択レースを実行対象とする。
    /// </param>
    /// <param name="preferredDisplayRaceId">
    /// 再実行後に同じ対象レースへ戻したい表示対象。複合グループの個別再実行など、
    /// 実行の途中で表示対象ラジオを別ラベルへ切り替える経路から明示する。
    /// </param>
    /// <param name="onStarted">
    /// 出馬表同期を含む実行開始直後に一度だけ呼ぶ。
    /// </param>
    public async Task RunPredictionAsync(
        PredictionTrigger trigger,
        string? preferredDisplayRaceId = null,
        System.Action? onStarted = null,
        IReadOnlyList<RA>? targetRaces = null)
    {
        Serilog.Log.Information("[RunPrediction] 開始 (起点: {Trigger})", trigger.ToDisplayName());

        // 呼出し側(MVP/Queue)が「開始境界に到達できたか」を判定できるよう、
        // 専有ガードスキップ時のみフラグを立てる。
        LastRunFailedDueToGateBusy = false;

        // CanExecute stays false from the start of the try block until the finally block of a
        // running call. Returning here leaves LastRunFailedDueToGateBusy false, so callers can
        // tell this skip apart from a gate conflict.
        if (!_session.CanExecute)
        {
            Serilog.Log.Warning("[RunPrediction] 既に実行中のためスキップ");
            // 「実行中のためスキップ」を予測システムの状態として必ず画面へ返す。
            _session.StatusMessage = "予測実行中です";
            return;
        }

        if (!_modelSelector.HasSelectedModel)
        {
            Serilog.Log.Warning("[RunPrediction] モデル未選択");
            _session.StatusMessage = ModelNotSelectedMessage();
            return;
        }

        Serilog.Log.Information("[RunPrediction] 選択モデル: {ModelName}", _modelSelector.SelectedModel?.Name);

        // 利用不可マーク済みモデルは予測の起動段階で中断する。
        if (!_modelSelector.IsModelUsableForPrediction)
        {
            Serilog.Log.Warning("[RunPrediction] モデルが使用不可: {Reason}", _modelSelector.SelectionBlockReason);
            // The null-forgiving operator relies on SelectionBlockReason being set whenever
            // IsModelUsableForPrediction is false.
            _session.StatusMessage = _modelSelector.SelectionBlockReason!;
            return;
        }

        // An explicit list wins over the checkbox selection even when it is empty. An empty
        // explicit list therefore reaches the zero-count branch and does not fall back to the
        // checkboxes.
        var selectedRaces = targetRaces ?? _raceList.GetSelectedRAs();
        // These four values form the snapshot that MatchesCurrentDisplay later compares against,
        // together with modelForGate. Only the AutoPredictQueue trigger keeps results for races
        // outside this run; every other trigger replaces the whole result set.
        var selectedDateAtStart = _raceList.SelectedDate?.Date;
        var selectedRaceIds = selectedRaces.Select(race => race.Id).ToArray();
        var preserveOtherResults = trigger == PredictionTrigger.AutoPredictQueue;
        var displayGenerationAtStart = _raceList.DisplayGeneration;

        Serilog.Log.Information("[RunPrediction] 対象レース数: {Count} (指定方法: {Source})",
            selectedRaces.Count, targetRaces != null ? "明示指定" : "チェックボックス選択");

        // The message depends on the list state. When nothing is selectable and some races still
        // await their entry list, the sync guidance is shown instead of the plain selection
        // prompt.
        if (selectedRaces.Count == 0)
        {
            Serilog.Log.Warning("[RunPrediction] レース未選択");
            _session.StatusMessage = NoSelectableRaceMessage();
            return;
        }

        // 出馬表未発表のレースを含める実行を事前に止める。
        // 発走30分前までに出馬表同期が走るが、それ以前は枠番・馬番が SE テーブルに未確定のため、
        // IsPredictable は true が付いても予測計算は枠番 0 / 馬番 0 となり失敗する。
        // 同期前に確実に判定するため、ここで先に取得した selectedRaces を判定する。
        var pendingEntryRaces = selectedRaces.Where(RaceEntryListStatus.IsEntryListPending).ToList();
        // A single pending race blocks the whole run, even if the other selected races are ready.
        // With no dialog service, only the status message reports it.
        if (pendingEntryRaces.Count > 0)
        {
            Serilog.Log.Warning(
                "[RunPrediction] 予測中断: 出馬表未発表のレースが選択されている: {Count}件, RaceIds={RaceIds}",
                pendingEntryRaces.Count,
                string.Join(",", pendingEntryRaces.Select(r => r.Id)));
            _dialogService?.ShowWarning(
                $"選択中の{pendingEntryRaces.Count}レースは枠番・馬番が未確定です。\n\n" +
                "「データ同期」ページでデータ同期を実行してから予測してください。",
                "先にデータ同期が必要です");
            _session.StatusMessage = EntryListPendingMessage;
            return;
        }

        // 予測開始トランザクション: UI状態の反映は認可が通った後にまとめて行う。
        // モデル情報はデバイス判定の前に確定させる。
        var modelForGate = _modelSelector.SelectedModel;

        // TorchSharp 系の学習・予測は GPU 加速を要求する。検出結果に従って実行デバイスを確定し、
        // 利用不能ならこの時点で停止する。
        if (_deviceSelectionService != null)
        {
            // Ordinal comparison is case-sensitive, so only the exact backend string "TorchSharp"
            // counts as a TorchSharp model.
            bool isTorchSharp = string.Equals(modelForGate.Backend, "TorchSharp", System.StringComparison.Ordinal);
            var deviceResult = _deviceSelectionService.Resolve(isTorchSharp);
            if (!deviceResult.CanProceed)
            {
                Serilog.Log.Warning("[RunPrediction] 予測キャンセル: {Reason}", deviceResult.Reason);
                _dialogService?.ShowWarning(
                    deviceResult.Reason + "\n\n" + deviceResult.Guidance,
                    "GPU 加速が利用できません");
                _session.StatusMessage = "予測キャンセル: GPU 加速が利用できません";
                return;
            }
            Serilog.Log.Information(
                "[RunPrediction] 実行デバイス決定: {Device} ({Reason})",
                deviceResult.Device, deviceResult.Reason);
        }
        // The lease is requested only after every cheap check has passed.
        IDisposable? executionLease = null;
        if (_executionGate != null)
        {
            executionLease = await _executionGate.TryAcquireAsync().ConfigureAwait(true);
            // A null lease means another run holds the gate. The method returns before the try
            // block, so the finally block does not run and CanExecute and the token are left
            // untouched. The busy flag is set only on this path.
            if (executionLease == null)
            {
                Serilog.Log.Warning("[RunPrediction] 他の予測実行と競合しているためスキップ");
                _session.StatusMessage = "他の予測実行が進行中です。しばらくしてから再度お試しください。";
                LastRunFailedDueToGateBusy = true;
                return;
            }
        }
        try
        {
            // Marks the session busy and creates a fresh token before anything reads
            // _session.Token. The finally block always reverses both steps.
            _session.CanExecute = false;
            _session.ResetCancellationToken();
            _progress.Start();
            // Runs once, after progress has started but before the realtime sync, so callers see
            // the start even when the sync takes a long time.
            onStarted?.Invoke();

            // The sync gets a callback that re-evaluates the snapshot, so it can test whether the
            // display is still current while it works.
            await _sync.AutoSyncRealtimeDataBeforePredictionAsync(selectedRaces, _session.Token,
                () => MatchesCurrentDisplay(
                    selectedDateAtStart,
                    selectedRaceIds,
                    modelForGate,
                    displayGenerationAtStart));

            // 表示対象がまだ一致しているかを UI スレッドで確認し、一致していれば今回の対象分の表示をリセットする。
            var displayStillCurrent = false;
            string? displayedRaceIdBeforeRun = null;
            // Invoke runs synchronously on the UI thread, so displayStillCurrent and
            // displayedRaceIdBeforeRun are already set when the check below reads them. If the
            // display changed, the results are wiped only when other results need not be kept. If
            // it still matches, the race to show afterwards comes from preferredDisplayRaceId or
            // else the current result. Then either this run's races or all results are cleared.
            _dispatcher.Invoke(() =>
            {
                displayStillCurrent = MatchesCurrentDisplay(
                    selectedDateAtStart,
                    selectedRaceIds,
                    modelForGate,
                    displayGenerationAtStart);
                if (!displayStillCurrent)
                {
                    if (!preserveOtherResults)
                    {
                        ClearPredictionDisplayState();
                    }
                    return;
                }

                displayedRaceIdBeforeRun = string.IsNullOrEmpty(preferredDisplayRaceId)
                    ? _results.CurrentResult?.RaceId
                    : preferredDisplayRaceId;
                if (preserveOtherResults)
                {
                    ClearPredictionDisplayState(selectedRaceIds);
                    return;
                }
                _results.Clear();
            });
            // Aborting here resets progress but leaves the status message as it is. The finally
            // block still releases the lease and the token.
            if (!displayStillCurrent)
            {
                Serilog.Log.Information(
                    "[RunPrediction] 自動同期中に表示対象が変更されたため予測を中止: RaceIds={RaceIds}",
                    string.Join(",", selectedRaceIds));
                _progress.Reset();
                return;
            }

            // 前回レース分が残ったまま新規生成を始めない。
            var model = modelForGate;
            Serilog.Log.Information(
                "[RunPrediction] モデル情報: Name={Name}, Backend={Backend}, TaskType={TaskType}",
                model.Name, model.Backend, model.TaskType);

            // Read after ResetCancellationToken, so both the single and batch paths observe the
            // token belonging to this run.
            var cancellationToken = _session.Token;

            if (selectedRaces.Count == 1)
            {
                var race = selectedRaces[0];
                Serilog.Log.Information("[RunPrediction] 単一レース予測: RaceId={RaceId}, RaceName={RaceName}",
                    race.Id, race.Hondai?.Trim() ?? $"{race.RaceNum}R");

                // The label falls back to the race number, for example RaceNum 11 gives "11R" when
                // Hondai is null. TryApplyForCurrentDisplay compares the status against this exact
                // string.
                var runningStatus = "予測中: " + (race.Hondai?.Trim() ?? $"{race.RaceNum}R");
                _session.StatusMessage = runningStatus;

                Serilog.Log.Information("[RunPrediction] 出走馬情報を取得中...");
                // The token reaches only Task.Run and not the fetch itself. The explicit check
                // after the await therefore turns a cancellation that arrived during the fetch
                // into an OperationCanceledException.
                var horsesResult = await Task.Run(() => _rcvnSyncService.GetRaceHorsesAsync(race.Id), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                Serilog.Log.Information("[RunPrediction] 出走馬情報取得結果: IsSuccess={IsSuccess}, Count={Count}",
                    horsesResult.IsSuccess, horsesResult.IsSuccess ? horsesResult.Value?.Count ?? 0 : 0);

                // A failed or empty fetch ends the run with a status message. This run's results
                // were already cleared above, so nothing stale remains on screen.
                if (!horsesResult.IsSuccess || horsesResult.Value == null)
                {
                    Serilog.Log.Error("[RunPrediction] 出走馬情報の取得に失敗: {ErrorMessage}", horsesResult.ErrorMessage);
                    _session.StatusMessage = "出走馬情報の取得に失敗しました";
                    _progress.Reset();
                    return;
                }

                // Change info is read and the service is called on a pool thread. The token is
                // passed both to Task.Run and to GeneratePredictionAsync.
                var result = await Task.Run(async () =>
                {
                    var changes = _rcvnSyncService.GetRaceChanges(race.Id);
                    Serilog.Log.Information("[RunPrediction] 変更情報: JC={JcCount}, WE={HasWeather}, CC={HasCc}, AV={AvCount}",
                        changes.JockeyChanges.Count, changes.Weather != null, changes.CourseChange != null, changes.ScratchedHorses.Count);
                    Serilog.Log.Information("[RunPrediction] 予測サービスを呼び出し中...");
                    return await _predictionService.GeneratePredictionAsync(model, race, horsesResult.Value, changes, cancellationToken);
                }, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                Serilog.Log.Information("[RunPrediction] 予測結果: IsSuccess={IsSuccess}, HorseCount={HorseCount}",
                    result.IsSuccess, result.Horses?.Count ?? 0);

                // The running status is passed along so that a discarded result overwrites the
                // status only if no newer message has replaced it.
                TryApplyForCurrentDisplay(selectedDateAtStart, selectedRaceIds, model, displayGenerationAtStart, runningStatus, () =>
                {
                    _progress.Complete();
                    _calibration.Reset();
                    // This merge replaces only this run's entries. For example, with existing
                    // results for A, B and C and a run for B, the list becomes A, C and the new B,
                    // and the new B is selected for display.
                    if (preserveOtherResults)
                    {
                        _results.UpdateResults(_results.GetAllResults()
                            .Where(existing => !selectedRaceIds.Contains(existing.RaceId))
                            .Append(result)
                            .ToList(), result.RaceId);
                    }
                    else
                    {
                        _results.UpdateResult(result);
                    }
                    _raceList.UpdateStatistics(_results.GetAllResults());
                    _post.UpdateCalibrationState();
                    // FailureSummary is shown in preference to ErrorMessage. ErrorMessage is used
                    // only when the summary is blank or whitespace.
                    _session.StatusMessage = result.IsSuccess
                        ? "予測完了: " + result.RaceName
                        : "予測失敗: " + (string.IsNullOrWhiteSpace(result.FailureSummary) ? result.ErrorMessage : result.FailureSummary);
                    Serilog.Log.Information("[RunPrediction] UI更新完了: StatusMessage={StatusMessage}", _session.StatusMessage);
                }, preserveOtherResults);
            }
            else
            {
                Serilog.Log.Information("[RunPrediction] 一括予測開始: {Count}レース", selectedRaces.Count);

                var runningStatus = $"一括予測中... ({selectedRaces.Count}レース)";
                _session.StatusMessage = runningStatus;

                // Progress<T> raises its handler on the context captured when it is constructed.
                // Dispatcher.Invoke additionally forces the tracker update onto the UI thread,
                // whichever thread reports.
                var percentProgress = new Progress<PredictionProgress>(p =>
                {
                    _dispatcher.Invoke(() =>
                    {
                        _progress.Update(p.CurrentRaceIndex, p.TotalRaces, p.Message);
                    });
                });

                // Unlike the single-race path, no horse list is fetched here. The service receives
                // the races and a lookup that returns change info for each race id.
                var batchResult = await _predictionService.GenerateBatchPredictionsAsync(
                    model,
                    selectedRaces,
                    raceId => _rcvnSyncService.GetRaceChanges(raceId),
                    percentProgress,
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                Serilog.Log.Information("[RunPrediction] 一括予測結果: IsSuccess={IsSuccess}, SuccessCount={SuccessCount}, FailedCount={FailedCount}",
                    batchResult.IsSuccess, batchResult.SuccessCount, batchResult.FailedCount);

                TryApplyForCurrentDisplay(selectedDateAtStart, selectedRaceIds, model, displayGenerationAtStart, runningStatus, () =>
                {
                    _progress.Complete();
                    _calibration.Reset();

                    // 結果保持ポリシー: チェック除外レースの結果は履歴として再表示できるよう残す。
                    var mergedResults = preserveOtherResults
                        ? _results.GetAllResults()
                            .Where(existing => !selectedRaceIds.Contains(existing.RaceId))
                            .Concat(batchResult.Results)
                            .ToList()
                        : batchResult.Results;

                    _results.UpdateResults(mergedResults, displayedRaceIdBeforeRun);
                    _raceList.UpdateStatistics(_results.GetAllResults());

                    // Calibration state is recomputed only when at least one result exists after
                    // the merge.
                    if (_results.HasResult)
                    {
                        _post.UpdateCalibrationState();
                    }

                    // 失敗件数と原因の概要をステータスに表示する。
                    var failureSummary = batchResult.GetFailureSummary(2);
                    // A successful batch with an empty failure summary shows only the success
                    // count. Otherwise the failure count and the summary are appended. An
                    // unsuccessful batch points the user to the log.
                    _session.StatusMessage = batchResult.IsSuccess
                        ? (failureSummary.Length == 0
                            ? $"一括予測完了: 成功 {batchResult.SuccessCount}件"
                            : $"一括予測完了: 成功 {batchResult.SuccessCount}件, 失敗 {batchResult.FailedCount}件 — {failureSummary}")
                        : "一括予測失敗: 予測処理に失敗しました。詳細はログを確認してください。";
                    Serilog.Log.Information("[RunPrediction] UI更新完了: StatusMessage={StatusMessage}", _session.StatusMessage);
                }, preserveOtherResults);
            }
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Information("[RunPrediction] キャンセルされました");
            // 結果保持ポリシー: チェック除外レースの履歴は残す。
            _dispatcher.Invoke(() => ClearPredictionDisplayState(preserveOtherResults ? selectedRaceIds : null));
            _session.StatusMessage = "予測がキャンセルされました";
            _progress.Reset();
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error(ex, "[RunPrediction] 予測実行中にエラーが発生しました");
            _dispatcher.Invoke(() => ClearPredictionDisplayState(preserveOtherResults ? selectedRaceIds : null));
            _session.StatusMessage = "予測処理に失敗しました。詳細はログを確認してください。";
            _progress.Reset();
        }
        finally
        {
            // Reached by every path that entered the try block, including the early returns after
            // the sync and after a failed horse fetch. It releases the lease, reopens the session
            // and disposes the token.
            executionLease?.Dispose();
            _session.CanExecute = true;
            _session.DisposeToken();
        }
    }

    /// <summary>
    /// Runs the check and the apply step together inside one synchronous UI-thread Invoke, so the
    /// display cannot change between them. On a mismatch it discards instead of applying and
    /// reports through the return value. The callers in this class ignore that value.
    /// </summary>
    private bool TryApplyForCurrentDisplay(
        DateTime? expectedDate,
        System.Collections.Generic.IReadOnlyCollection<string> expectedRaceIds,
        SavedModelInfo expectedModel,
        long expectedDisplayGeneration,
        string runningStatus,
        System.Action apply,
        bool preserveOtherResults)
    {
        var applied = false;
        _dispatcher.Invoke(() =>
        {
            if (!MatchesCurrentDisplay(expectedDate, expectedRaceIds, expectedModel, expectedDisplayGeneration))
            {
                // 結果保持ポリシー: 自動予測キュー経由の実行では対象外レースの履歴を残す。
                if (!preserveOtherResults)
                {
                    ClearPredictionDisplayState();
                }
                _progress.Reset();
                // Replaces the status only if it still shows this run's running message, so a
                // message written by a newer action is not overwritten.
                if (string.Equals(_session.StatusMessage, runningStatus, System.StringComparison.Ordinal))
                {
                    _session.StatusMessage = "表示対象が変更されたため予測結果を破棄しました";
                }
                return;
            }

            apply();
            applied = true;
        });
        if (!applied)
        {
            Serilog.Log.Information("[RunPrediction] 表示対象が変更されたため結果を破棄: RaceIds={RaceIds}",
                string.Join(",", expectedRaceIds));
        }
        return applied;
    }

    /// <summary>
    /// A null argument clears every result. Otherwise only results for the given race ids are
    /// removed and no result is selected for display. Either way, calibration is reset and the race
    /// list statistics are recomputed from the results that remain.
    /// </summary>
    private void ClearPredictionDisplayState(System.Collections.Generic.IReadOnlyCollection<string>? raceIds = null)
    {
        if (raceIds == null)
        {
            _results.Clear();
        }
        else
        {
            _results.UpdateResults(
                _results.GetAllResults()
                    .Where(result => !raceIds.Contains(result.RaceId))
                    .ToList(),
                null);
        }
        _calibration.Reset();
        _raceList.UpdateStatistics(_results.GetAllResults());
    }

    /// <summary>
    /// The model is compared by reference, so selecting an equal but different instance still
    /// counts as a change. The date is compared by its date part, and the generation must be
    /// exactly equal.
    /// </summary>
    private bool MatchesCurrentDisplay(
        DateTime? expectedDate,
        System.Collections.Generic.IReadOnlyCollection<string> expectedRaceIds,
        SavedModelInfo expectedModel,
        long expectedDisplayGeneration)
    {
        if (!ReferenceEquals(_modelSelector.SelectedModel, expectedModel)
            || _raceList.DisplayGeneration != expectedDisplayGeneration)
        {
            return false;
        }

        if (_raceList.SelectedDate?.Date != expectedDate) return false;
        // Requires only that every expected id is still listed; extra races in the list do not
        // matter. An empty expected set always passes this check.
        var currentRaceIds = _raceList.Races
            .Select(item => item.RaceId)
            .ToHashSet(System.StringComparer.Ordinal);
        return expectedRaceIds.All(currentRaceIds.Contains);
    }

    private string NoSelectableRaceMessage()
    {
        // The pending-entry-list message applies only when no race is selectable and at least one
        // race is waiting for its entry list.
        if (_raceList.SelectableCount == 0 && _raceList.HasEntryListPendingRaces)
        {
            return EntryListPendingMessage;
        }
        return "レースを選択してください";
    }

    /// <summary>
    /// 予測を実行可能か判定する（純粋判定メソッド — async void の操作メソッドと分離）。
    /// </summary>
    public bool CanExecutePrediction()
    {
        // Checks only that the session is idle and the checkbox count is non-zero. Model usability
        // and explicit target lists are left to RunPredictionAsync.
        return _session.CanExecute && _raceList.SelectedCount > 0;
    }

    /// <summary>
    /// 妙味探索（今日のValue探索）を実行可能か。予測実行中でなければ実行できる。
    /// </summary>
    public bool CanFindEdgeBets => _session.CanExecute;

    /// <summary>
    /// 今日のValue探索を実行し、生成した全結果を返す。
    /// </summary>
    public async Task<IReadOnlyList<PredictionResult>?> FindTodayEdgeBetsAsync()
    {
        Serilog.Log.Information("[FindTodayEdgeBets] 妙味ファインダーの実行要求を受け付け");
        if (!_modelSelector.HasSelectedModel)
        {
            Serilog.Log.Warning("[FindTodayEdgeBets] 中断: モデル未選択");
            _session.StatusMessage = ModelNotSelectedMessage();
            return null;
        }

        // EdgeFinder経路もRunPredictionAsync()と同じ利用不可マークの判定を通す。
        if (!_modelSelector.IsModelUsableForPrediction)
        {
            Serilog.Log.Warning("[FindTodayEdgeBets] 中断: モデルが使用不可: {Reason}", _modelSelector.SelectionBlockReason);
            _session.StatusMessage = _modelSelector.SelectionBlockReason!;
            return null;
        }

        // Uses the checkbox selection, because RunPredictionAsync is called below without explicit
        // targets.
        if (_raceList.GetSelectedRAs().Count == 0)
        {
            Serilog.Log.Warning("[FindTodayEdgeBets] 中断: レース未選択");
            _session.StatusMessage = NoSelectableRaceMessage();
            return null;
        }

        // 実行後に同じレースを表示できるよう、実行前の表示対象を記録する。
        var displayedRaceIdBeforeRun = _results.CurrentResult?.RaceId;
        _results.Clear();

        await RunPredictionAsync(
            PredictionTrigger.EdgeFinder,
            displayedRaceIdBeforeRun);

        // Results were cleared before the run. If the run is skipped or fails, this therefore
        // returns null rather than older results.
        var all = _results.GetAllResults();
        return all.Count > 0 ? all : null;
    }
}
