/*
 * Runs a WIN5 prediction over the races of the loaded WIN5 info, then turns the per-race win
 * probabilities into a set of tickets through the optimization service. It can also re-run
 * optimization or refresh win odds on the result it keeps. Budget, input mode, target probability
 * and optimization mode are read through delegates from the owning view model, and shared UI state
 * (session, progress, race list, optimization manager) is changed through the dispatcher.
 * RunPredictionAsync checks its preconditions, takes an optional execution lease, and predicts
 * each race on a background task. It publishes results only after TryApplyForCurrentInfo confirms
 * that the loaded info, selected date, model choices and optimization settings have not changed
 * since the run began. RunOptimizationAsync and ReoptimizeAfterOddsRefresh reuse the stored race
 * predictions with settings captured at call time.
 */
using GalreMex.Services.Prediction;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.ViewModels.Prediction.Components;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5の予測実行・買い目最適化・単勝オッズ再取得のワークフローを担う。
/// </summary>
public sealed class Win5PredictionRunner
{
    private readonly IPredictionService _predictionService;
    private readonly IWin5OptimizationService _optimizationService;
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly PredictionModelSelector _modelSelector;
    private readonly PredictionModelSelector _noHorseWeightModelSelector;
    /// <summary>
    /// Optional; when null, RunPredictionAsync skips the lease step and does not serialize against
    /// other prediction runs.
    /// </summary>
    private readonly PredictionExecutionGate? _executionGate;
    /// <summary>
    /// Optional; when absent, ModelNotSelectedMessage assumes trained models exist.
    /// </summary>
    private readonly Func<bool>? _getHasAnyModel;
    private readonly Win5RaceListManager _raceList;
    private readonly Win5OptimizationManager _optimization;
    private readonly Win5ProgressTracker _progress;
    private readonly PredictionSessionState _session;
    private readonly Win5InfoCoordinator _info;
    /// <summary>
    /// Compared before and after a run; a different value means the user switched the WIN5 date
    /// meanwhile.
    /// </summary>
    private readonly Func<long> _getSelectedDateGeneration;
    /// <summary>
    /// These getters are read only inside CaptureOptimizationSettings, so each capture reflects the
    /// UI values at that moment.
    /// </summary>
    private readonly Func<int> _getBudget;
    private readonly Func<Win5OptimizationInputMode> _getInputMode;
    private readonly Func<float> _getTargetProbabilityPercent;
    private readonly Func<Win5OptimizationMode> _getOptimizationMode;
    private readonly Func<bool> _getHasPredictionResult;
    private readonly Func<bool> _getHasWin5Info;
    /// <summary>
    /// Written on the dispatcher in every path that clears or publishes results, so the flag stays
    /// in step with the optimization manager.
    /// </summary>
    private readonly Action<bool> _setHasPredictionResult;

    public Win5PredictionRunner(
        IPredictionService predictionService,
        IWin5OptimizationService optimizationService,
        IRcvnSyncService rcvnSyncService,
        IDispatcher dispatcher,
        PredictionModelSelector modelSelector,
        PredictionModelSelector noHorseWeightModelSelector,
        Win5RaceListManager raceList,
        Win5OptimizationManager optimization,
        Win5ProgressTracker progress,
        PredictionSessionState session,
        Win5InfoCoordinator info,
        Func<long> getSelectedDateGeneration,
        Func<int> getBudget,
        Func<Win5OptimizationInputMode> getInputMode,
        Func<float> getTargetProbabilityPercent,
        Func<Win5OptimizationMode> getOptimizationMode,
        Func<bool> getHasPredictionResult,
        Action<bool> setHasPredictionResult,
        Func<bool> getHasWin5Info,
        PredictionExecutionGate? executionGate = null,
        Func<bool>? getHasAnyModel = null)
    {
        _predictionService = predictionService;
        _optimizationService = optimizationService;
        _rcvnSyncService = rcvnSyncService;
        _dispatcher = dispatcher;
        _modelSelector = modelSelector;
        _noHorseWeightModelSelector = noHorseWeightModelSelector;
        _raceList = raceList;
        _optimization = optimization;
        _progress = progress;
        _session = session;
        _info = info;
        _getSelectedDateGeneration = getSelectedDateGeneration;
        _getBudget = getBudget;
        _getInputMode = getInputMode;
        _getTargetProbabilityPercent = getTargetProbabilityPercent;
        _getOptimizationMode = getOptimizationMode;
        _getHasPredictionResult = getHasPredictionResult;
        _setHasPredictionResult = setHasPredictionResult;
        _getHasWin5Info = getHasWin5Info;
        _executionGate = executionGate;
        _getHasAnyModel = getHasAnyModel;
    }

    /// <summary>
    /// Picks between asking the user to choose a model and telling them no trained model exists; a
    /// missing delegate counts as having models.
    /// </summary>
    private string ModelNotSelectedMessage()
    {
        var hasModel = _getHasAnyModel?.Invoke() ?? true;
        return hasModel ? "モデルを選択してください" : "学習済みモデルがまだありません。学習ページで学習を実行してください";
    }

    /// <summary>
    /// Returns true only when all five races were predicted and the optimization result was
    /// applied; every other path sets StatusMessage and returns false.
    /// </summary>
    public async Task<bool> RunPredictionAsync()
    {
        var currentInfo = _info.Current;
        // Captured before any await so that TryApplyForCurrentInfo can detect a date change made
        // while work is running.
        var selectedDateGeneration = _getSelectedDateGeneration();
        if (!_getHasWin5Info() || currentInfo is null)
        {
            _session.StatusMessage = "WIN5情報を先に読み込んでください";
            return false;
        }

        if (currentInfo.IsCancelled)
        {
            _session.StatusMessage = "このWIN5は中止されているため予測できません。";
            return false;
        }


        // Checking settings before any prediction work lets a bad budget or target fail fast; they
        // are checked again on a fresh snapshot before optimizing.
        var optimizationSettingsError = GetOptimizationSettingsError(CaptureOptimizationSettings());
        if (optimizationSettingsError is not null)
        {
            _session.StatusMessage = optimizationSettingsError;
            return false;
        }
        if (!_modelSelector.HasSelectedModel)
        {
            _session.StatusMessage =ModelNotSelectedMessage();
            return false;
        }

        if (!_modelSelector.IsModelUsableForPrediction)
        {
            // モデル選択UIだけでは、可用性判定ルールが2境界で同一であることを静的に保証しない。
            // 万一の分岐外れを検知して、予測前に確定的に止める。
            _session.StatusMessage = _modelSelector.SelectionBlockReason;
            return false;
        }
        // The no-horse-weight selector matters only when some race lacks horse weight; an empty
        // reason string means the selection is usable.
        if (currentInfo.HasHorseWeightUnannouncedRace)
        {
            var noHorseWeightMessage = Win5NoHorseWeightModelRule.GetUsageBlockReason(_noHorseWeightModelSelector);
            if (noHorseWeightMessage.Length > 0)
            {
                _session.StatusMessage = noHorseWeightMessage;
                return false;
            }
        }
        // The lease is taken after all the cheap checks, so a rejected run never holds the gate; a
        // null lease means another run holds it.
        IDisposable? executionLease = null;
        if (_executionGate is not null)
        {
            executionLease = await _executionGate.TryAcquireAsync();
            if (executionLease is null)
            {
                _session.StatusMessage = "他の予測実行が進行中です。しばらくしてから再度お試しください。";
                return false;
            }
        }
        try
        {
            // Disables re-entry for the whole run; finally restores it and disposes the token
            // created here.
            _session.CanExecute = false;
            _session.ResetCancellationToken();
            _progress.Start();

            // Both models are read once, so all five races use the same choice, and these
            // references are later compared to detect selection changes.
            var announcedModel = _modelSelector.SelectedModel;
            var unannouncedModel = _noHorseWeightModelSelector.SelectedModel;
            var cancellationToken = _session.Token;
            var racePredictions = new List<Win5RacePrediction>();
            // These counters and the flag only choose which failure message is shown when fewer
            // than five races succeed.
            var horseWeightBlockedRaces = 0;
            var otherFailedRaces = 0;
            var scratchInfoUnavailable = false;

            // The list is filled only inside this task and read after the await, so it is not
            // accessed from two threads at once.
            await Task.Run(async () =>
            {
                for (var i = 0; i < currentInfo.Races.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var raceInfo = currentInfo.Races[i];

                    // Progress is UI state, so it is updated through the dispatcher; i + 1 is the
                    // 1-based position, e.g. the first race reports 1.
                    _dispatcher.Invoke(() => _progress.UpdateRaceProgress(i + 1, raceInfo.RaceName));

                    // A missing race or empty field counts as an ordinary failure, not as a
                    // horse-weight block.
                    if (raceInfo.Race == null || raceInfo.Horses.Count == 0)
                    {
                        Log.Warning("Race {RaceIndex} has no race or horses", i + 1);
                        otherFailedRaces++;
                        continue;
                    }
                    var (model, modelRole) = ResolveModel(raceInfo, announcedModel, unannouncedModel);
                    // When no unannounced model is selected, ResolveModel returns the announced
                    // model even for a race without weights, so a model that needs weights is
                    // skipped here and counted separately to trigger the remedy guidance.
                    if (!raceInfo.IsHorseWeightAnnounced && model.RequiresHorseWeight)
                    {
                        Log.Information("WIN5 Race {RaceIndex} ({RaceName}): 馬体重未発表のため予測しません (モデル: {ModelName})",
                            i + 1, raceInfo.RaceName, model.Name);
                        horseWeightBlockedRaces++;
                        continue;
                    }
                    // Per-race changes are fetched on this background thread and passed into the
                    // prediction request.
                    var raceChanges = _rcvnSyncService.GetRaceChanges(raceInfo.RaceId);
                    var requestResult = await _predictionService.GeneratePredictionAsync(
                        model,
                        raceInfo.Race,
                        raceInfo.Horses,
                        raceChanges,
                        cancellationToken);
                    // Checked again after the await so that a cancel arriving during the request
                    // does not add a result.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!requestResult.IsSuccess)
                    {
                        // An exact match on the failure summary sets the flag; the or-assignment
                        // keeps it true once any race matches.
                        scratchInfoUnavailable |= requestResult.FailureSummary
                            == "出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。";
                        Log.Warning("WIN5 Race {RaceIndex} ({RaceName}): 予測失敗 - {Reason} (モデル: {ModelName})",
                            i + 1, raceInfo.RaceName, requestResult.ErrorMessage, model.Name);
                        otherFailedRaces++;
                        continue;
                    }

                    // A horse missing from the odds map gets 0m instead of failing the race.
                    var winOdds = _predictionService.GetWinOdds(raceInfo.RaceId);

                    var horsePredictions = requestResult.Horses.Select(p => new Win5HorsePrediction
                    {
                        Umaban = p.Umaban,
                        Bamei = p.HorseName,
                        WinProbability = (float)p.NormalizedProbability,
                        WinOdds = winOdds.TryGetValue(p.Umaban, out var odds) ? odds : 0m
                    }).ToList();

                    var modelRace = new Win5RacePrediction
                    {
                        RaceIndex = raceInfo.RaceIndex,
                        RaceInfo = raceInfo,
                        HorsePredictions = horsePredictions,
                        ModelName = model.Name,
                        ModelRole = modelRole
                    };

                    racePredictions.Add(modelRace);
                }
            }, cancellationToken);

            // Releasing the lease as soon as prediction ends lets another prediction start while
            // this one optimizes; nulling it keeps finally from disposing it twice.
            cancellationToken.ThrowIfCancellationRequested();
            executionLease?.Dispose();
            executionLease = null;

            // WIN5 needs a prediction for each of five races, so any shortfall stops here before
            // optimization.
            if (racePredictions.Count != 5)
            {
                // WIN5は1レースでも予測できなければ、最適化しても有効な購入対象を作れない。
                if (!TryApplyForCurrentInfo(currentInfo, selectedDateGeneration, announcedModel, unannouncedModel, () =>
                {
                    _setHasPredictionResult(false);
                    _optimization.Clear();
                    _raceList.ApplyPartialPredictions(currentInfo.Date, racePredictions);
                }))
                {
                    return false;
                }

                // The horse-weight-only message is used when every race was blocked for weight,
                // e.g. 5 blocked and 0 other failures; 3 blocked plus 2 empty fields falls to the
                // generic message with guidance.
                if (racePredictions.Count == 0 && horseWeightBlockedRaces > 0 && otherFailedRaces == 0)
                {
                    _session.StatusMessage = "馬体重データが未発表のため、このモデルでは予測できません。" + HorseWeightRemedyGuidance;
                    _progress.Error("馬体重データ未発表");
                }
                else
                {
                    // Guidance is appended to the partial-failure message whenever at least one
                    // race was weight-blocked.
                    var hwMsg = horseWeightBlockedRaces > 0 ? " " + HorseWeightRemedyGuidance : string.Empty;
                    _session.StatusMessage = $"一部のレースの予測に失敗しました（{racePredictions.Count}/5レース）{hwMsg}";
                    _progress.Error("予測に失敗したレースがあります");
                }

                // Appended to whichever message was chosen above.
                if (scratchInfoUnavailable)
                    _session.StatusMessage += " 出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。";
                return false;
            }

            var expectedInfo = currentInfo;
            var expectedSelectedDateGeneration = selectedDateGeneration;
            var expectedAnnouncedModel = announcedModel;
            var expectedUnannouncedModel = unannouncedModel;
            Action applyRaceList = () =>
            {
            };
            // Confirms nothing changed during prediction before spending time on optimization.
            if (!TryApplyForCurrentInfo(expectedInfo, expectedSelectedDateGeneration, expectedAnnouncedModel, expectedUnannouncedModel, applyRaceList))
            {
                return false;
            }
            // A new snapshot is taken because the settings may have changed while prediction ran.
            var optimizationSettings = CaptureOptimizationSettings();
            // キャプチャ中に設定が変わっても、開始前に確定したスナップショットの値で検証する。
            var capturedSettingsError = GetOptimizationSettingsError(optimizationSettings);
            if (capturedSettingsError is not null)
            {
                _session.StatusMessage = capturedSettingsError;
                _progress.Error(capturedSettingsError);
                return false;
            }
            _dispatcher.Invoke(() => _progress.StartOptimization());

            // The settings snapshot is passed in, so the background optimization never calls the
            // UI delegates.
            var optimizationResult = await Task.Run(
                () => ExecuteOptimization(racePredictions, currentInfo.CarryoverAmountInitial, optimizationSettings),
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Passing the snapshot here makes the final check also discard the result if the
            // settings changed during optimization.
            if (!TryApplyForCurrentInfo(currentInfo, selectedDateGeneration, announcedModel, unannouncedModel, () =>
            {
                _raceList.UpdateFromOptimizationResult(optimizationResult);
                _optimization.UpdateResult(optimizationResult);
                _setHasPredictionResult(true);
                _progress.Complete();
            }, optimizationSettings))
            {
                return false;
            }
            _session.StatusMessage = $"予測・最適化が完了しました（{optimizationResult.CombinationCountDisplay}）";
            return true;
        }
        catch (OperationCanceledException)
        {
            // 失敗予測の残骸を残さない。UI反映は必ずディスパッチ必須。
            _dispatcher.Invoke(() =>
            {
                // Clears the partial results so stale predictions from a cancelled run are not
                // shown.
                _setHasPredictionResult(false);
                _optimization.Clear();
                _raceList.ClearPredictions();
            });
            _session.StatusMessage = "予測がキャンセルされました";
            // Reset rather than Error, so cancellation is not shown as a failure.
            _progress.Reset();
            return false;
        }
        catch (Exception ex)
        {
            // 失敗予測の残骸を残さない。UI反映は必ずディスパッチ必須。
            _dispatcher.Invoke(() =>
            {
                _setHasPredictionResult(false);
                _optimization.Clear();
                _raceList.ClearPredictions();
            });
            Log.Error(ex, "予測実行に失敗");
            _session.StatusMessage = "予測を実行できませんでした。5レースすべてに予測結果があるか、モデルとデータを確認してください。";
            // The status text doubles as the progress error text.
            _progress.Error(_session.StatusMessage);
            return false;
        }
        finally
        {
            // Covers exception paths that occur before the early release; after that release the
            // field is null and this call does nothing.
            executionLease?.Dispose();
            _session.CanExecute = true;
            // The next run creates a new token through ResetCancellationToken.
            _session.DisposeToken();
        }
    }

    /// <summary>
    /// On the dispatcher, compares the live state with the values captured at the start; on any
    /// mismatch it clears predictions, optimization and the result flag and skips apply. Afterwards
    /// it picks a single status message, with settings ranked above date, date above model, and
    /// model above an info refresh.
    /// </summary>
    private bool TryApplyForCurrentInfo(
        Win5Info expected,
        long expectedSelectedDateGeneration,
        SavedModelInfo? expectedAnnouncedModel,
        SavedModelInfo? expectedUnannouncedModel,
        Action apply,
        OptimizationSettings? expectedOptimizationSettings = null)
    {
        var applied = false;
        var selectedDateChanged = false;
        var modelSelectionChanged = false;
        var optimizationSettingsChanged = false;
        _dispatcher.Invoke(() =>
        {
            // The announced selector is compared when some race has weights or no unannounced
            // model was chosen; e.g. if all five races lack weights and an unannounced model is
            // set, changing the announced model does not discard the run.
            var unannouncedModelIsRelevant = expected.Races.Any(race => race.IsHorseWeightAnnounced) || expectedUnannouncedModel is null;
            modelSelectionChanged =
                (unannouncedModelIsRelevant && !ReferenceEquals(_modelSelector.SelectedModel, expectedAnnouncedModel))
                || (expected.HasHorseWeightUnannouncedRace && !ReferenceEquals(_noHorseWeightModelSelector.SelectedModel, expectedUnannouncedModel));
            // Settings are compared only when a snapshot is passed, which happens on the final
            // apply after optimization.
            optimizationSettingsChanged = expectedOptimizationSettings is { } expectedSettings
                && !UsesSameOptimizationSettings(CaptureOptimizationSettings(), expectedSettings);
            selectedDateChanged = _getSelectedDateGeneration() != expectedSelectedDateGeneration;
            // Reference comparison means a reloaded info object counts as a change even if its
            // contents are equal.
            if (!ReferenceEquals(_info.Current, expected) || selectedDateChanged
                || modelSelectionChanged || optimizationSettingsChanged)
            {
                _setHasPredictionResult(false);
                _optimization.Clear();
                _raceList.ClearPredictions();
                return;
            }
            apply();
            applied = true;
        });
        if (applied)
            return true;

        if (optimizationSettingsChanged)
        {
            Log.Information("WIN5 optimization settings changed while optimization was running; discarding old result");
            _session.StatusMessage = "最適化設定が変更されたため結果を破棄しました。もう一度予測を実行してください。";
        }
        else if (selectedDateChanged)
        {
            Log.Information("WIN5 selected date changed while prediction was running; discarding old result");
            _session.StatusMessage = "WIN5日付が変更されたため予測を中止しました。選択日の" +
                "読込完了後にもう一度予測を実行してください。";
        }
        else if (modelSelectionChanged)
        {
            Log.Information("WIN5 model selection changed while prediction was running; discarding old result");
            _session.StatusMessage = "予測モデルが変更されたため予測を中止しました。もう一度予測を実行してください。";
        }
        else
        {
            Log.Information("WIN5 information was refreshed while prediction was running; discarding old result");
            _session.StatusMessage = "WIN5情報が更新されたため予測を中止しました。もう一度予測を実行してください。";
        }
        // Progress is reset rather than marked as an error, because the run was discarded and did
        // not fail.
        _progress.Reset();
        return false;
    }

    /// <summary>
    /// Appended to horse-weight messages to point at the unannounced-model setting or waiting for
    /// weights.
    /// </summary>
    private static string HorseWeightRemedyGuidance =>
        "「馬体重未発表用モデル」に馬体重を使わないモデルを指定するか、馬体重発表後に再度お試しください。";

    /// <summary>
    /// 属レース単位で使用モデルを解決する。未発表レースに馬体重未発表用モデルが指定済みであれば
    /// その役割を割当、それ以外（未指定・発表済みレース）は発表済みモデルを適用する。
    /// </summary>
    internal static (SavedModelInfo Model, Win5PredictionModelRole ModelRole) ResolveModel(
        Win5RaceInfo raceInfo,
        SavedModelInfo announcedModel,
        SavedModelInfo? unannouncedModel)
    {
        // WIN5は馬体重の有無で複数のモデルを使い分ける。発表済みレースに未発表モデルを適用しない。
        if (!raceInfo.IsHorseWeightAnnounced && unannouncedModel is not null)
            return (unannouncedModel, Win5PredictionModelRole.HorseWeightUnannounced);
        // Races with weights, and races without weights when no unannounced model is set, fall
        // back here; the caller still checks RequiresHorseWeight.
        return (announcedModel, Win5PredictionModelRole.HorseWeightAnnounced);
    }

    /// <summary>
    /// Re-runs optimization on the race predictions stored in the current result, using settings
    /// captured now; it requires an earlier successful prediction.
    /// </summary>
    public async Task<bool> RunOptimizationAsync()
    {
        if (!_getHasPredictionResult() || _optimization.Result is null)
        {
            _session.StatusMessage = "先に予測を実行してください";
            return false;
        }
        try
        {
            _session.CanExecute = false;
            _progress.StartReoptimization();
            var racePredictions = _optimization.Result.RacePredictions;
            // Kept so that if a new prediction replaces the result meanwhile, this recomputed
            // result is discarded instead of overwriting it.
            var sourceResult = _optimization.Result;
            var currentInfo = _info.Current;
            // Falls back to zero carryover when no info is loaded.
            var carryover = _info.Current?.CarryoverAmountInitial ?? 0;
            var optimizationSettings = CaptureOptimizationSettings();
            var result = await Task.Run(() =>
                ExecuteOptimization(racePredictions.ToList(), carryover, optimizationSettings));
            var applied = false;
            // Applies the result only if the info, the source result and the relevant settings are
            // all unchanged.
            _dispatcher.Invoke(() =>
            {
                if (!ReferenceEquals(_info.Current, currentInfo)
                    || !ReferenceEquals(_optimization.Result, sourceResult)
                    || !UsesSameOptimizationSettings(CaptureOptimizationSettings(), optimizationSettings))
                    return;

                _raceList.UpdateFromOptimizationResult(result);
                _optimization.UpdateResult(result);
                _progress.Complete();
                applied = true;
            });
            if (!applied)
            {
                Log.Information("WIN5 optimization inputs changed while reoptimization was running; discarding old result");
                _session.StatusMessage = "最適化設定またはWIN5情報が変更されたため結果を破棄しました。もう一度最適化を実行してください。";
                _progress.Reset();
                return false;
            }
            _session.StatusMessage = $"最適化を再実行しました（{result.CombinationCountDisplay}）";
            return true;
        }
        catch (Exception ex)
        {
            // Any optimization exception leaves the previous result in place and only reports the
            // failure.
            Log.Error(ex, "最適化再実行に失敗");
            _session.StatusMessage = "買い目を最適化できませんでした。5レースすべてに予測結果があるか、設定を確認してください。";
            _progress.Error(_session.StatusMessage);
            return false;
        }
        finally
        {
            // Only CanExecute is restored here; this path creates no cancellation token.
            _session.CanExecute = true;
        }
    }

    /// <summary>
    /// Chooses the optimization by input mode; only the fields of the active mode are used.
    /// </summary>
    private Win5OptimizationResult ExecuteOptimization(
        IReadOnlyList<Win5RacePrediction> racePredictions,
        long carryoverAmount,
        OptimizationSettings settings)
    {
        if (settings.InputMode == Win5OptimizationInputMode.TargetProbabilityBased)
        {
            // Converts the percent to a fraction, e.g. 25 becomes 0.25.
            var targetProbability = settings.TargetProbabilityPercent / 100f;
            return _optimizationService.OptimizeByTargetProbability(racePredictions, targetProbability, carryoverAmount);
        }

        return _optimizationService.Optimize(racePredictions, settings.Budget, carryoverAmount, settings.OptimizationMode);
    }

    /// <summary>
    /// Target mode requires 0 &lt; target ≤ 100, so 0 or 120 is rejected; other modes require a
    /// budget of at least 100 yen. Each mode ignores the other mode's field.
    /// </summary>
    private static string? GetOptimizationSettingsError(OptimizationSettings settings)
    {
        // ViewModel内での最適化処理のみを対象とする境界検証なので、ここでは最適化サービスへもアクセスしない。
        if (settings.InputMode == Win5OptimizationInputMode.TargetProbabilityBased)
            return settings.TargetProbabilityPercent is > 0 and <= 100 ? null : "目標確率は0%より大きく100%以下で入力してください。";

        if (settings.Budget < 100)
            return $"予算は{100}円以上で入力してください。";
        return null;
    }

    /// <summary>
    /// 予算・入力モード・目標確率・最適化モードの現在値を1度だけ読む。
    /// </summary>
    private OptimizationSettings CaptureOptimizationSettings()
        => new(
            _getBudget(),
            _getInputMode(),
            _getTargetProbabilityPercent(),
            _getOptimizationMode());

    /// <summary>
    /// 開始時と完了時の最適化設定が一致するかを判定する。
    /// 目標確率モードでは目標確率を、それ以外では予算と最適化モードを比較する。
    /// </summary>
    private static bool UsesSameOptimizationSettings(in OptimizationSettings current, in OptimizationSettings expected)
    {
        // A mode switch always counts as a settings change.
        if (current.InputMode != expected.InputMode)
            return false;

        // Fields that the active mode does not use are ignored, so editing the budget in target
        // mode keeps the result; the target uses exact float equality.
        return current.InputMode switch
        {
            Win5OptimizationInputMode.TargetProbabilityBased => current.TargetProbabilityPercent.Equals(expected.TargetProbabilityPercent),
            _ => current.Budget == expected.Budget && current.OptimizationMode == expected.OptimizationMode,
        };
    }

    /// <summary>
    /// A value snapshot taken once per capture, so later UI edits cannot alter the values an
    /// optimization already received.
    /// </summary>
    private readonly record struct OptimizationSettings(
        int Budget,
        Win5OptimizationInputMode InputMode,
        float TargetProbabilityPercent,
        Win5OptimizationMode OptimizationMode);

    /// <summary>
    /// 単勝オッズのみを再取得し、買い目の再推奨は行わず、既存の推奨結果を維持する。
    /// 呼出元で再最適化中でないことを確認すること。
    /// </summary>
    public void RefreshWin5PredictionOdds()
    {
        // With no result there is nothing to refresh.
        if (_optimization.Result is null)
            return;

        foreach (var racePrediction in _optimization.Result.RacePredictions)
        {
            var freshOdds = _predictionService.GetWinOdds(racePrediction.RaceInfo.RaceId);
            // A null or empty odds map leaves that race's existing odds untouched.
            if (freshOdds is not { Count: > 0 })
                continue;

            foreach (var horse in racePrediction.HorsePredictions)
            {
                // Odds are updated in place on the horse objects held by the current result;
                // horses missing from the fresh map keep their old odds.
                if (freshOdds.TryGetValue(horse.Umaban, out var odds))
                    horse.WinOdds = odds;
            }
        }
    }

    /// <summary>
    /// 現在の予測結果と設定で最適化を再実行し、推奨結果を更新する。
    /// 呼出元で再最適化中でないことを確認すること。
    /// </summary>
    public void ReoptimizeAfterOddsRefresh()
    {
        // Without a result or loaded info there is no input to optimize.
        if (_optimization.Result is null || _info.Current is null)
            return;

        var predictions = _optimization.Result.RacePredictions;
        // Runs synchronously on the caller's thread with no staleness check, unlike
        // RunOptimizationAsync.
        var optimizationSettings = CaptureOptimizationSettings();
        var newResult = ExecuteOptimization(
            predictions.ToList(),
            _info.Current.CarryoverAmountInitial,
            optimizationSettings);

        // The race list and the stored result are both replaced so they stay consistent.
        _raceList.UpdateFromOptimizationResult(newResult);
        _optimization.UpdateResult(newResult);
    }

}
