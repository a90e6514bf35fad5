/*
 * Refreshes horse weights, odds, meeting data and results for the WIN5 races currently on screen.
 * It first checks that info is loaded and collects its races. It calls the sync service and routes
 * progress text to the session status through the dispatcher. On success it refetches info for the
 * same date and applies it. If a prediction result exists, it then syncs that result to the new
 * info, refreshes the odds and reoptimizes. Execution is disabled for the whole call. Every
 * UI-side step is skipped once the owner reports it is disposed.
 */
using JvLinkWrapper.Contracts.Utils;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.Services.Win5.Models;
using Serilog;
using Nordatra.WpfFoundation.Threading;
using System.Threading.Tasks;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5 予測のリアルタイム（馬体重/オッズ）更新を担います。
/// 実行制御は <see cref="Win5PredictionRunner"/>、表示情報は <see cref="Win5InfoCoordinator"/> へ委譲します。
/// </summary>
public sealed class Win5RealtimeSyncHandler
{
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly PredictionSessionState _session;
    private readonly Win5InfoCoordinator _info;
    private readonly Win5PredictionRunner _runner;
    private readonly Win5OptimizationManager _optimization;
    /// <summary>
    /// Both callbacks are supplied by the owner and evaluated at the moment of use, so they see the
    /// current state rather than state at construction.
    /// </summary>
    private readonly Func<bool> _getHasPredictionResult;
    private readonly Func<bool> _isDisposed;

    /// <summary>
    /// リアルタイム更新処理を初期化します。
    /// </summary>
    public Win5RealtimeSyncHandler(
        IRcvnSyncService rcvnSyncService,
        IDispatcher dispatcher,
        PredictionSessionState session,
        Win5InfoCoordinator info,
        Win5PredictionRunner runner,
        Win5OptimizationManager optimization,
        Func<bool> getHasPredictionResult,
        Func<bool> isDisposed)
    {
        _rcvnSyncService = rcvnSyncService;
        _dispatcher = dispatcher;
        _session = session;
        _info = info;
        _runner = runner;
        _optimization = optimization;
        _getHasPredictionResult = getHasPredictionResult;
        _isDisposed = isDisposed;
    }

    /// <summary>
    /// 馬体重・開催情報・WIN5成績を更新し、WIN5情報・予測パネルのオッズを再読み込みします。
    /// </summary>
    public async Task RefreshRealtimeDataAsync()
    {
        if (_info.Current is null || _info.Current.Races.Count == 0)
        {
            _session.StatusMessage = "WIN5情報を先に読み込んでください";
            return;
        }

        // Captured before any await so the refetch targets the date shown when the refresh began.
        var displayedDate = _info.Current.Date;

        // 表示中WIN5の対象レースのみ更新（JVInit・開催日再検索は再実行しない）
        var races = _info.Current.Races
            .Where(r => r.Race is not null)
            .Select(r => r.Race!)
            .ToList();

        if (races.Count == 0)
        {
            _session.StatusMessage = "対象レースが見つかりません";
            return;
        }

        try
        {
            // Commands are disabled before a fresh token is made, so no second refresh can start
            // while this one runs.
            _session.CanExecute = false;
            _session.ResetCancellationToken();
            _session.StatusMessage = $"馬体重・オッズ・開催情報・成績を更新中... ({races.Count}レース)";

            // Progress callbacks are marshalled through the dispatcher and dropped after disposal.
            var progress = new Progress<string>(message =>
                _dispatcher.Invoke(() =>
                {
                    if (!_isDisposed())
                    {
                        _session.StatusMessage = message;
                    }
                }));

            var result = await _rcvnSyncService.SyncRealtimeDataAsync(races, progress, _session.Token);

            // Success needs both a success flag and a value; anything else reports
            // result.Exception as a failure.
            if (result.IsSuccess && result.Value is not null)
            {
                // The fetch runs outside the dispatcher; only applying its result happens there.
                var refreshed = await _info.FetchInfoAsync(displayedDate);

                _dispatcher.Invoke(() =>
                {
                    if (_isDisposed())
                    {
                        return;
                    }

                    _info.ApplyRefreshedDisplay(refreshed);

                    // The order matters. The refreshed info is applied first so that Current is
                    // the latest info. The stored predictions are synced to it next. Only then are
                    // the odds refreshed and the combination reoptimized on top of it.
                    if (_getHasPredictionResult() && _optimization.Result is not null)
                    {
                        if (_info.Current is not null)
                        {
                            Win5InfoCoordinator.SyncPredictionsToLatestInfo(_optimization.Result, _info.Current);
                        }

                        _runner.RefreshWin5PredictionOdds();
                        _runner.ReoptimizeAfterOddsRefresh();
                    }

                    _session.StatusMessage = RealtimeSyncStatusMessage.BuildCompletionStatus(result.Value);
                });
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    if (!_isDisposed())
                    {
                        _session.StatusMessage = RealtimeSyncStatusMessage.BuildFailureStatus(result.Exception);
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                {
                    _session.StatusMessage = "更新がキャンセルされました";
                }
            });
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the status line shows only generic
            // guidance.
            Log.Error(ex, "馬体重・オッズ更新中にエラー");
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                {
                    _session.StatusMessage = $"エラー: {JvLinkErrorGuidance.GetFailureMessage()}";
                }
            });
        }
        finally
        {
            // Re-enabling and disposing the token happen only if the owner is not disposed;
            // otherwise CanExecute stays false.
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                {
                    _session.CanExecute = true;
                    _session.DisposeToken();
                }
            });
        }
    }
}
