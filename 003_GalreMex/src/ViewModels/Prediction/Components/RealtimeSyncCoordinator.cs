/*
 * Runs realtime data syncs through IRcvnSyncService on three paths: a manual refresh of chosen
 * races, a timer-driven periodic sync, and a sync just before a prediction. Each path stamps a
 * shared completion time once the sync service returns. The periodic and pre-prediction paths skip
 * any run within 50 seconds of that stamp. The manual and periodic paths hold the session's
 * CanExecute at false while working, and the periodic path reads that flag as its busy signal.
 * After a successful sync that was not aborted, the dispatcher refreshes race availability and,
 * when results exist, prediction odds; the odds-refreshed callback fires only after CanExecute is
 * restored. StartPeriodicSync creates the token source that StopPeriodicSync and Dispose cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// リアルタイム更新の同期処理と周期的同期を管理するコーディネータークラス
/// </summary>
/// <remarks>
/// 
/// PredictionTabViewModel から切出し。
/// 予測ワークスペースの「選択レースの更新」ボタンから起動する手動リアルタイム更新と、
/// 周期的な自動同期を担当します。
/// 
/// 状態 (<see cref="PredictionSessionState"/>/<see cref="RaceListManager"/>/
/// <see cref="PredictionResultManager"/>) は引数で受け取り、それぞれの状態をVM側で持ち続けます。
/// 
/// 責務:
/// - 手動更新 (RefreshRealtimeDataAsync) の状態遷移・進捗報告
/// - 周期的リアルタイム自動同期の開始・停止
/// - 予測実行前の自動同期
/// - UI 側への後処理フック（オッズ再計算、一覧可用性更新、ステータスメッセージ更新）
/// </remarks>
public sealed class RealtimeSyncCoordinator : IDisposable
{
    /// <summary>
    /// 周期的な自動更新のデバウンス期間
    /// </summary>
    /// <remarks>
    /// 前回の同期完了から 50 秒未満であればスキップします。
    /// </remarks>
    private static readonly TimeSpan AutoSyncDebounceWindow = TimeSpan.FromSeconds(50);

    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly RaceListManager _raceList;
    private readonly PredictionResultManager _results;
    private readonly PredictionSessionState _session;
    private readonly PredictionPostProcessor _post;
    /// <summary>
    /// This is invoked at every periodic tick and every pre-prediction sync, so a change to the
    /// setting applies from the next call. The manual refresh never consults it.
    /// </summary>
    private readonly Func<bool> _isAutoSyncEnabled;
    /// <summary>
    /// Receives the local time as an HH:mm:ss string after each periodic sync that updates the UI.
    /// </summary>
    private readonly Action<string> _setLastAutoRefreshText;
    private readonly Action _onOddsRefreshed;
    /// <summary>
    /// May be null, and every check treats null as not under maintenance.
    /// </summary>
    private readonly MaintenanceState? _maintenanceState;
    private readonly IJvLinkAvailability? _jvLinkAvailability;

    // 周期的リアルタイム同期用タイマー
    private readonly RealtimeAutoSyncTimer _autoSyncTimer;
    // 周期的リアルタイム自動同期タスクのキャンセル用ソース
    private CancellationTokenSource? _autoSyncCts;
    // Dispose 済みフラグ (遅延タスクの処理を抑止するため)
    private volatile bool _disposed;

    // 最終同期完了時刻 (UTC Ticks, Interlocked アクセス)。
    // 更新完了から AutoSyncDebounceWindow 以内の連続呼び出しをスキップする判定に用いる
    private long _lastAutoSyncCompletedTicksUtc;

    /// <summary>
    /// Called right after SyncRealtimeDataAsync returns, whether the result is a success or a
    /// failure, so a failed sync also opens the debounce window. A thrown exception skips the
    /// stamp.
    /// </summary>
    private void MarkAutoSyncCompleted()
    {
        Interlocked.Exchange(ref _lastAutoSyncCompletedTicksUtc, DateTime.UtcNow.Ticks);
    }

    private DateTime? ReadLastAutoSyncCompletedAtUtc()
    {
        long ticks = Interlocked.Read(ref _lastAutoSyncCompletedTicksUtc);
        // The field starts at zero, so null means no sync has finished since construction and the
        // debounce check lets the next sync through.
        return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// RealtimeSyncCoordinator の新しいインスタンスを初期化します
    /// </summary>
    /// <param name="jvLinkAvailability">JVLink 可用性。未指定の場合は常に利用可能とみなします</param>
    public RealtimeSyncCoordinator(
        IRcvnSyncService rcvnSyncService,
        IDispatcher dispatcher,
        RaceListManager raceList,
        PredictionResultManager results,
        PredictionSessionState session,
        PredictionPostProcessor post,
        MaintenanceState? maintenanceState,
        int initialIntervalMinutes,
        Func<bool> isAutoSyncEnabled,
        Action<string> setLastAutoRefreshText,
        Action onOddsRefreshed,
        IJvLinkAvailability? jvLinkAvailability = null)
    {
        _jvLinkAvailability = jvLinkAvailability;
        _rcvnSyncService = rcvnSyncService;
        _dispatcher = dispatcher;
        _raceList = raceList;
        _results = results;
        _session = session;
        _post = post;
        _maintenanceState = maintenanceState;
        _isAutoSyncEnabled = isAutoSyncEnabled;
        _setLastAutoRefreshText = setLastAutoRefreshText;
        _onOddsRefreshed = onOddsRefreshed;
        // The timer is created stopped. Only StartPeriodicSync starts it, and each tick runs
        // RunPeriodicAutoSyncAsync.
        _autoSyncTimer = new RealtimeAutoSyncTimer(
            onTick: RunPeriodicAutoSyncAsync,
            intervalMinutes: initialIntervalMinutes);
    }

    /// <summary>
    /// 選択レースの馬体重・オッズ・開催情報・成績をリアルタイム更新
    /// </summary>
    public Task RefreshRealtimeDataAsync()
    {
        IReadOnlyList<RA> selectedRaces = _raceList.GetSelectedRAs();
        // With nothing selected, the refresh falls back to every non-excluded race in the list.
        return RefreshRealtimeDataAsync(
            selectedRaces.Count > 0 ? selectedRaces : _raceList.GetAllNonExcludedRAs());
    }

    /// <summary>
    /// 指定レースの馬体重・オッズ・開催情報・成績をリアルタイム更新
    /// 日付切替・通知反応から呼び出される場合は全レースを対象にできる
    /// </summary>
    public async Task RefreshRealtimeDataAsync(IReadOnlyList<RA> selectedRaces)
    {
        // An empty list only sets a message. CanExecute and the token are left untouched because
        // the try block is never entered.
        if (selectedRaces.Count == 0)
        {
            _session.StatusMessage = "更新するレースがありません";
            return;
        }

        // オッズ更新の通知は実行状態を戻した後に UI スレッド上で発火する
        bool shouldNotifyOddsRefreshed = false;
        try
        {
            _session.CanExecute = false;
            // Each run gets a fresh token, so a session cancel affects only this sync. The finally
            // block disposes the token.
            _session.ResetCancellationToken();

            _session.StatusMessage = $"馬体重・オッズ・開催情報・成績を更新中... ({selectedRaces.Count}レース)";

            // Progress callbacks go through the dispatcher, so status text is always set on the UI
            // side.
            var progress = new Progress<string>(message =>
            {
                _dispatcher.Invoke(() => { _session.StatusMessage = message; });
            });

            var result = await _rcvnSyncService.SyncRealtimeDataAsync(
                selectedRaces, progress, _session.Token);

            // The manual path records completion too, so a periodic tick or pre-prediction sync
            // within 50 seconds of it is skipped.
            MarkAutoSyncCompleted();

            if (result.IsSuccess && result.Value != null)
            {
                _rcvnSyncService.ClearAvailabilityCache();

                _dispatcher.Invoke(() =>
                {
                    _post.UpdateRaceAvailability();

                    // 予測済みの場合はオッズも更新
                    if (_results.HasResult)
                    {
                        // 中断時（DB更新0件・ブロッキングエラー）は勝率・EVを上書きしない
                        _post.RefreshPredictionOdds(
                            !RealtimeSyncStatusMessage.IsAbortedWithoutUpdate(result.Value));
                    }

                    // オッズ情報を画面に反映する保険経路（中断時はDB未更新のため通知不要）
                    if (!RealtimeSyncStatusMessage.IsAbortedWithoutUpdate(result.Value))
                    {
                        // Only the flag is set here; the callback itself waits until after the
                        // finally block.
                        shouldNotifyOddsRefreshed = true;
                    }
                    _session.StatusMessage = RealtimeSyncStatusMessage.BuildCompletionStatus(result.Value);
                });
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    _session.StatusMessage = RealtimeSyncStatusMessage.BuildFailureStatus(result.Exception);
                });
            }
        }
        catch (OperationCanceledException)
        {
            _session.StatusMessage = "更新がキャンセルされました";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "馬体重・オッズ更新中にエラー");
            _session.StatusMessage = $"更新失敗: {JvLinkErrorGuidance.GetFailureMessage()}";
        }
        finally
        {
            // Runs on success, failure and cancel, so the command is always re-enabled. The odds
            // notification comes after this, so its handlers see CanExecute as true.
            _session.CanExecute = true;
            _session.DisposeToken();
        }

        // オッズ情報が画面に反映されたことを通知する保険経路
        if (shouldNotifyOddsRefreshed)
        {
            _dispatcher.Invoke(() => _onOddsRefreshed());
        }
    }

    /// <summary>
    /// リアルタイム更新が現在実行可能か
    /// </summary>
    public bool CanRefreshRealtimeData()
    {
        // Requires JV-Link to be available and the session to be idle. After that, either a
        // selection or a race with pending realtime data enables the command; with neither, the
        // result is false.
        return IsJvLinkAvailable && _session.CanExecute && (_raceList.SelectedCount > 0 || _raceList.HasRealtimeDataPendingRaces);
    }

    /// <summary>
    /// JVLink 可用性ゲート
    /// </summary>
    /// <remarks>
    /// JVLink が利用できない場合はリアルタイム更新と周期的同期を抑止します。
    /// 可用性が注入されていない場合は常に可用扱い。
    /// </remarks>
    private bool IsJvLinkAvailable => _jvLinkAvailability?.IsAvailable ?? true;

    /// <summary>
    /// 予測実行前の自動同期
    /// </summary>
    /// <remarks>
    /// 「最新の馬体重・オッズで予測します」という UI 表示と実処理を一致させるため、
    /// 周期的な自動同期と同じ同期処理を予測実行前に本日開催レースに対して実行します。
    /// 同期に失敗しても予測は DB の既存データで続行します。
    /// </remarks>
    /// <param name="selectedRaces">予測実行の対象レース一覧</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <param name="canUpdateStatus">同期中のステータスメッセージ更新可否を返すガード（省略時は常に更新する）</param>
    public async Task AutoSyncRealtimeDataBeforePredictionAsync(
        IReadOnlyList<RA> selectedRaces,
        CancellationToken cancellationToken,
        Func<bool>? canUpdateStatus = null)
    {
        // The gates run in order: setting off, maintenance, no race today, then debounce. Each
        // returns without touching the status message or CanExecute, and this method never sets
        // CanExecute.
        if (!_isAutoSyncEnabled())
        {
            return;
        }

        // サーバーメンテナンス中は JV-Link へのダウンロードが失敗するため、自動同期を即時スキップします
        if (_maintenanceState?.IsUnderMaintenance == true)
        {
            Log.Information("[RunPrediction] 自動同期スキップ: サーバーメンテナンス中");
            return;
        }

        DateTime today = DateTime.Today;

        // 本日開催のレースのみを対象とする（前日以前のレースでは不要）
        List<RA> targetRaces = selectedRaces.Where(r => IsRaceDateToday(r, today)).ToList();
        if (targetRaces.Count == 0)
        {
            return;
        }

        // デバウンス判定 - 直近に同期が完了していればスキップします
        DateTime? lastSyncCompletedAtUtc = ReadLastAutoSyncCompletedAtUtc();
        if (lastSyncCompletedAtUtc.HasValue && DateTime.UtcNow - lastSyncCompletedAtUtc.Value < AutoSyncDebounceWindow)
        {
            Log.Information("[RunPrediction] 自動同期スキップ: 直近の同期完了からデバウンス期間内");
            return;
        }

        try
        {
            _session.StatusMessage = $"予測前に本日開催レースの速報データを自動同期中... ({targetRaces.Count}レース)";

            // canUpdateStatus が true のときのみステータスを更新する
            var progress = new Progress<string>(message =>
            {
                _dispatcher.Invoke(() =>
                {
                    // A null guard means the status is always updated. A guard that returns false
                    // keeps the caller's message while the sync reports progress.
                    if (canUpdateStatus?.Invoke() ?? true)
                    {
                        _session.StatusMessage = message;
                    }
                });
            });

            // After this await the method only logs and clears the cache, touching no UI state,
            // and it does not resume on the caller's context.
            var result = await _rcvnSyncService.SyncRealtimeDataAsync(targetRaces, progress, cancellationToken).ConfigureAwait(false);
            MarkAutoSyncCompleted();

            if (result.IsSuccess && result.Value != null)
            {
                _rcvnSyncService.ClearAvailabilityCache();

                // Aborted results are logged at information level because nothing was written.
                // Other successes log the horse weight and odds counts.
                if (RealtimeSyncStatusMessage.IsAbortedWithoutUpdate(result.Value))
                {
                    // メンテナンス・認証失敗で途中打ち切り - 1件も更新できていないため情報レベルで記録する
                    Log.Information(
                        "[RunPrediction] 自動同期を中断しました: IsMaintenance={IsMaintenance}, BlockingErrorCode={BlockingErrorCode}",
                        result.Value.IsMaintenance,
                        result.Value.BlockingErrorCode);
                }
                else
                {
                    Log.Information(
                        "[RunPrediction] 自動同期完了: 馬体重={HorseWeightCount}件, オッズ={OddsCount}件",
                        result.Value.HorseWeightSuccessCount,
                        result.Value.OddsSuccessCount);
                }
            }
            else
            {
                // 失敗でも処理を中断しない - DB の既存データで予測を続行
                Log.Warning(
                    "[RunPrediction] 自動同期に失敗しました (DBの既存データで予測を続行): {ErrorMessage}",
                    result.ErrorMessage);
            }
        }
        catch (OperationCanceledException)
        {
            // キャンセルは予測全体の失敗に見せず上位に伝播させる
            throw;
        }
        catch (Exception ex)
        {
            // 自動同期の失敗より予測を優先する方針のため、ここでもログのみで吸収する
            Log.Warning(ex, "[RunPrediction] 自動同期中に例外が発生しました (DBの既存データで予測を続行)");
        }
    }

    /// <summary>
    /// 本日開催かどうか
    /// </summary>
    private static bool IsRaceDateToday(RA race, DateTime today)
    {
        // Today's date is converted with RaceIdHelper.ToDateInt and compared for equality with
        // RA.RaceDate.
        int todayInt = RaceIdHelper.ToDateInt(today);
        return race.RaceDate == todayInt;
    }

    /// <summary>
    /// 周期的な自動同期の対象となる本日開催レースを取得
    /// </summary>
    /// <remarks>
    /// 選択中のレースに加えて、予測結果のあるレースも含めます。
    /// 翌日以降の選択が残っていても、本日開催レースがない日は対象にしません。
    /// </remarks>
    public IReadOnlyList<RA> GetPeriodicSyncTargetRaces()
    {
        DateTime today = DateTime.Today;
        // Holds the ids of races with a prediction result, matched ordinally, so predicted races
        // stay in the periodic sync even after they are deselected.
        HashSet<string> resultRaceIds = new(
            _results.GetAllResults().Select(r => r.RaceId),
            StringComparer.Ordinal);

        // A race qualifies when it is selected or predicted, and only if it runs today. A list
        // holding only tomorrow's selections yields an empty result, and ShouldSync then declines.
        return _raceList.Races
            .Where(item => (item.IsSelected || resultRaceIds.Contains(item.RaceId)) && IsRaceDateToday(item.RaceData, today))
            .Select(item => item.RaceData)
            .ToList();
    }

    /// <summary>
    /// 周期的に新着の速報を取得するタスク
    /// </summary>
    public async Task RunPeriodicAutoSyncAsync()
    {
        // After Dispose, a late tick returns at once.
        if (_disposed)
        {
            return;
        }

        IReadOnlyList<RA> targetRaces = GetPeriodicSyncTargetRaces();
        // If a manual refresh or another job holds CanExecute at false, this tick is skipped
        // rather than waiting.
        bool isBusy = !_session.CanExecute;
        bool isUnderMaintenance = _maintenanceState?.IsUnderMaintenance == true;

        // 自動同期の実行可否を判定します
        if (!RealtimeAutoSyncTimer.ShouldSync(
                autoSyncEnabled: _isAutoSyncEnabled(),
                isUnderMaintenance: isUnderMaintenance,
                targetRaceCount: targetRaces.Count,
                isBusy: isBusy,
                lastSyncCompletedAtUtc: ReadLastAutoSyncCompletedAtUtc(),
                nowUtc: DateTime.UtcNow,
                debounceWindow: AutoSyncDebounceWindow))
        {
            return;
        }

        // 同期開始時点のタイマー稼働状態を記録し、同期中にワークスペースが終了した場合は
        // UI 反映をスキップする
        bool wasTimerRunning = _autoSyncTimer.IsRunning;

        // ワークスペース終了時の Cancel で同期を中断できるようにする
        CancellationToken token = _autoSyncCts?.Token ?? CancellationToken.None;

        bool shouldNotifyOddsRefreshed = false;
        try
        {
            _session.CanExecute = false;

            // バックグラウンド処理へ渡すため、対象レースの必要な値だけを複製する
            IReadOnlyList<RA> snapshots = targetRaces.Select(race => new RA
            {
                Id = race.Id,
                RaceDate = race.RaceDate,
                HassoTime = race.HassoTime,
                DataKubun = race.DataKubun
            }).ToList();

            // 判定基準の現在時刻は呼び出し元スレッドで先に取得する
            DateTime now = DateTime.Now;
            // Schedule lookups run on a worker thread under the token. The loop throws on cancel,
            // and on Dispose it stops early and returns the ids gathered so far.
            HashSet<string> eligibleRaceIds = await Task.Run(() =>
            {
                HashSet<string> ids = new(StringComparer.Ordinal);
                foreach (var race in snapshots)
                {
                    token.ThrowIfCancellationRequested();
                    if (_disposed) break;

                    RaceScheduleStatus? _schedule = null;
                    try
                    {
                        _schedule = _rcvnSyncService.GetRaceScheduleStatus(race.Id);
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup for one race is logged and leaves the schedule null.
                        // That race is still passed to PredictionRealtimeWindow.Contains.
                        Log.Warning(ex, "周期同期のレース進行状況を取得できませんでした: {RaceId}", race.Id);
                    }

                    if (PredictionRealtimeWindow.Contains(race, _schedule, now))
                    {
                        ids.Add(race.Id);
                    }
                }

                return ids;
            }, token);

            // Checked again after the background step, because closing the workspace or disposing
            // can happen while it runs.
            if (_disposed || token.IsCancellationRequested || wasTimerRunning && !_autoSyncTimer.IsRunning)
            {
                return;
            }

            // 同期対象を速報取得の時間帯にあるレースに絞り込む
            IReadOnlyList<RA> filteredTargets = targetRaces.Where(r => eligibleRaceIds.Contains(r.Id)).ToList();

            if (filteredTargets.Count == 0)
            {
                return;
            }

            // Progress is null, so periodic syncs never change the session status message.
            GalreMex.Infrastructure.Result<RealtimeSyncResult> result = await _rcvnSyncService
                .SyncRealtimeDataAsync(filteredTargets, null, token)
                .ConfigureAwait(false);

            MarkAutoSyncCompleted();

            // A failed result is logged, and a success with no value returns quietly. Both keep
            // the debounce stamp set just above.
            if (!result.IsSuccess || result.Value == null)
            {
                if (!result.IsSuccess)
                {
                    Log.Warning("[PeriodicAutoSync] 周期同期に失敗しました: {ErrorMessage}", result.ErrorMessage);
                }
                return;
            }

            // 中断（DB更新0件）時は結果の表示を更新しない - 直前の表示を維持する
            if (RealtimeSyncStatusMessage.IsAbortedWithoutUpdate(result.Value))
            {
                return;
            }

            // 同期中にワークスペースが終了していたら UI 反映をスキップする
            if (wasTimerRunning && !_autoSyncTimer.IsRunning || token.IsCancellationRequested)
            {
                Log.Information("[PeriodicAutoSync] ワークスペース終了後に同期が完了したため UI 反映をスキップします");
                return;
            }

            Log.Information(
                "[PeriodicAutoSync] 周期同期完了: 馬体重={HorseWeightCount}件, オッズ={OddsCount}件",
                result.Value.HorseWeightSuccessCount,
                result.Value.OddsSuccessCount);

            _rcvnSyncService.ClearAvailabilityCache();

            _dispatcher.Invoke(() =>
            {
                _post.UpdateRaceAvailability();

                if (_results.HasResult)
                {
                    // 勝率・EV も更新する
                    _post.RefreshPredictionOdds(true);
                }

                // 最終同期完了時刻を表示に反映します
                _setLastAutoRefreshText(DateTime.Now.ToString("HH:mm:ss"));
            });

            shouldNotifyOddsRefreshed = true;
        }
        catch (OperationCanceledException)
        {
            // 周期的経路ではキャンセルはワークスペース終了に伴うものであり失敗ではないため、
            // 例外を呼び出し元に伝播させずに抜ける
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PeriodicAutoSync] 周期同期中に例外が発生しました");
        }
        finally
        {
            // Restored through the dispatcher. This also runs on the cancel and early-return
            // paths, so any run that passed ShouldSync always clears its busy flag.
            _dispatcher.Invoke(() => _session.CanExecute = true);
        }

        // オッズ情報が画面に反映されたことを UI スレッド上で通知する
        if (shouldNotifyOddsRefreshed)
        {
            // Skipped on every early return and on every exception path.
            _dispatcher.Invoke(() => _onOddsRefreshed());
        }
    }

    /// <summary>
    /// 自動同期タイマーを開始
    /// </summary>
    /// <remarks>
    /// JVLink が利用できない場合は開始しません。
    /// </remarks>
    public void StartPeriodicSync()
    {
        if (_disposed)
        {
            return;
        }

        // タイマー開始直後に即時 Tick が発火するため、開始前に可用性を判定する
        if (!IsJvLinkAvailable)
        {
            Log.Information("[PredictionTabViewModel] JV-Link が初期化されていないため周期的リアルタイム同期を開始しません (#2230)");
            return;
        }

        // When the timer is already running nothing changes, including the existing token source.
        if (_autoSyncTimer is { IsRunning: false })
        {
            // CTS は前回のワークスペース終了で Cancel/Dispose 済みのため、必ず新ソースへ置換する。
            _autoSyncCts?.Dispose();
            _autoSyncCts = new CancellationTokenSource();
            // The new token source exists before the immediate tick, so StopPeriodicSync can
            // cancel even the first periodic run.
            _autoSyncTimer.Start(fireImmediately: true);
            Log.Information(
                "[PredictionTabViewModel] 周期的リアルタイム同期を開始しました (間隔: {IntervalMinutes}分)",
                _autoSyncTimer.IntervalMinutes);
        }
    }

    /// <summary>
    /// 自動同期タイマーを停止し、実行中の周期同期をキャンセル
    /// </summary>
    public void StopPeriodicSync()
    {
        // The timer stops first so no new tick starts, then the in-flight run is cancelled.
        // Clearing the field makes later direct calls fall back to CancellationToken.None.
        _autoSyncTimer?.Stop();
        _autoSyncCts?.Cancel();
        _autoSyncCts?.Dispose();
        _autoSyncCts = null;
    }

    /// <summary>
    /// 自動同期間隔を変更します（タイマー動作中は新しい間隔で再スタートします）
    /// </summary>
    /// <param name="intervalMinutes">新しい自動同期間隔（分）。設定値の 1～30 に丸めます</param>
    public void UpdateInterval(int intervalMinutes)
    {
        _autoSyncTimer?.UpdateInterval(intervalMinutes);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Setting the flag first makes the worker loop and any later tick stop before the timer
        // and token source are torn down.
        _disposed = true;
        _autoSyncTimer?.Dispose();
        _autoSyncCts?.Cancel();
        _autoSyncCts?.Dispose();
        _autoSyncCts = null;
    }
}
