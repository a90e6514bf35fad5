/*
 * Loads the list of WIN5 dates, loads or refreshes the WIN5 info for the selected date, and pushes
 * the outcome into the race list, the optimization predictions and view-model state that is
 * reached only through the constructor's delegates. Each public loader follows the same path:
 * service or JV-Link reads run through the background runner, then UI-bound changes go through the
 * dispatcher, and every dispatched block first checks the disposed callback and does nothing if it
 * is true. Current is the shared state: it is replaced by each load or refresh and then handed to
 * the race list and the prediction sync. RefreshResultsAsync refuses to run until a successful
 * LoadWin5InfoAsync has set the has-info flag. ReloadCurrentResultsIfLoadedAsync discards its
 * result if the displayed date changed while it was fetching.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JvLinkWrapper.Contracts.Utils;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;
using GalreMex.ViewModels.Prediction.Components;
using Serilog;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5対象日一覧の読み込み、選択日のWIN5情報の読み込み、レース結果の再取得を担当する。
/// ViewModelの状態への反映は、コンストラクタで受け取るコールバック経由で行う。
/// </summary>
public sealed class Win5InfoCoordinator
{
    private readonly IWin5Service _win5Service;
    private readonly IDispatcher _dispatcher;
    private readonly IBackgroundWorkRunner _backgroundWorkRunner;
    private readonly Win5RaceListManager _raceList;
    private readonly Win5OptimizationManager _optimization;
    private readonly PredictionSessionState _session;
    private readonly ObservableCollection<string> _availableDates;
    /// <summary>
    /// These getter and setter pairs read and write view-model properties, so this class never
    /// holds its own copy of the selected date or of the has-info flag.
    /// </summary>
    private readonly Func<string> _getSelectedDate;
    private readonly Action<string> _setSelectedDate;
    private readonly Func<bool> _getHasWin5Info;
    private readonly Action<bool> _setHasWin5Info;
    private readonly Action<string> _setCarryoverDisplay;
    private readonly Action _notifyResultPropertiesChanged;
    private readonly Action<Win5Info> _showWin5CancelledNotice;
    /// <summary>
    /// Checked first in every dispatched block, because async work can finish after the owning view
    /// model has been disposed.
    /// </summary>
    private readonly Func<bool> _isDisposed;

    /// <summary>
    /// 中止されたWIN5を開いた場合に表示するダイアログのタイトル。
    /// </summary>
    internal const string CancelledNoticeTitle = "WIN5中止";

    /// <summary>
    /// 現在読み込んでいるWIN5情報。未読込の場合は <c>null</c>。
    /// </summary>
    public Win5Info? Current { get; private set; }

    /// <summary>
    /// The constructor only stores dependencies and does no loading, so the view model must call a
    /// Load method afterwards.
    /// </summary>
    public Win5InfoCoordinator(
        IWin5Service win5Service,
        IDispatcher dispatcher,
        Win5RaceListManager raceList,
        Win5OptimizationManager optimization,
        PredictionSessionState session,
        ObservableCollection<string> availableDates,
        Func<string> getSelectedDate,
        Action<string> setSelectedDate,
        Func<bool> getHasWin5Info,
        Action<bool> setHasWin5Info,
        Action<string> setCarryoverDisplay,
        Action notifyResultPropertiesChanged,
        Action<Win5Info> showCancelledNotice,
        IBackgroundWorkRunner backgroundWorkRunner,
        Func<bool> isDisposed)
    {
        _win5Service = win5Service;
        _dispatcher = dispatcher;
        _raceList = raceList;
        _optimization = optimization;
        _session = session;
        _availableDates = availableDates;
        _getSelectedDate = getSelectedDate;
        _setSelectedDate = setSelectedDate;
        _getHasWin5Info = getHasWin5Info;
        _setHasWin5Info = setHasWin5Info;
        _setCarryoverDisplay = setCarryoverDisplay;
        _notifyResultPropertiesChanged = notifyResultPropertiesChanged;
        _showWin5CancelledNotice = showCancelledNotice;
        _backgroundWorkRunner = backgroundWorkRunner;
        _isDisposed = isDisposed;
    }

    /// <summary>中止されたWIN5を開いた際に表示するダイアログ本文を組み立てる。</summary>
    internal static string BuildCancelledNoticeMessage(Win5Info info)
        => $"{info.DateDisplay} のWIN5は中止されています。\n" +
           "予測を実行することはできません。";

    /// <summary>
    /// WIN5対象日の一覧を読み込み、日付選択肢に反映する。
    /// </summary>
    public async Task LoadAvailableWin5DatesAsync()
    {
        // Any exception from the fetch or the UI update is logged and becomes a status message, so
        // callers never see it.
        try
        {
            // DBアクセスのみのため、UIスレッド外で実行（UIスレッド占有を避ける）
            var fetchedDates = await _backgroundWorkRunner.RunAsync(
                () => _win5Service.GetAvailableWin5Dates());

            // The dates collection is bound to the UI, so it is replaced only on the dispatcher
            // thread.
            _dispatcher.Invoke(() =>
            {
                // 読込中に破棄された場合はUIを一切触らない
                if (_isDisposed())
                    return;

                // The list is rebuilt in full on every call, so an empty fetch leaves it empty.
                _availableDates.Clear();
                foreach (var date in fetchedDates)
                    _availableDates.Add(date);
                // 再読み込み時も現在の選択済み日付が一覧内にあれば選択を維持する。
                var previousSelection = _getSelectedDate();
                // For example, if "A" was selected and the new list is ["B", "A"], "A" stays
                // selected; if "A" is missing, "B" is selected; if the list is empty, the
                // selection is left unchanged.
                if (_availableDates.Count > 0)
                    _setSelectedDate(
                        !string.IsNullOrEmpty(previousSelection) &&
                        _availableDates.Contains(previousSelection)
                            ? previousSelection
                            : _availableDates[0]);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WIN5日付一覧の読み込みに失敗");
            _dispatcher.Invoke(() =>
            {
                if (_isDisposed())
                    return;

                _session.StatusMessage = "WIN5日付一覧の読み込みに失敗しました";
            });
        }
    }

    /// <summary>
    /// 表示中のWIN5情報を再取得して画面へ反映する。
    /// 未読込の場合や、取得中に破棄・表示日付の変更があった場合は何もしない。
    /// </summary>
    public async Task ReloadCurrentResultsIfLoadedAsync()
    {
        // The date is read on the dispatcher thread, so the has-info flag and Current are checked
        // together against the same UI state.
        string? displayedDate = null;
        _dispatcher.Invoke(() =>
        {
            if (_isDisposed())
                return;

            if (_getHasWin5Info() && Current is not null)
                displayedDate = Current.Date;
        });

        // This returns early if the view model is disposed, nothing is loaded, or Current has an
        // empty date.
        if (string.IsNullOrEmpty(displayedDate))
            return;

        try
        {
            var refreshed = await _backgroundWorkRunner.RunAsync(
                () => _win5Service.GetWin5Info(displayedDate!));

            // A null result keeps the current display instead of clearing it.
            if (refreshed is null)
                return;

            _dispatcher.Invoke(() =>
            {
                // This is a staleness check. If a reload started for date A and the user has since
                // loaded date B, Current.Date is B, not A, so the refreshed A data is dropped.
                if (_isDisposed()
                    || !_getHasWin5Info()
                    || Current is null
                    || Current.Date != displayedDate)
                    return;

                Current = refreshed;
                _raceList.LoadFromWin5Info(Current);

                // 最適化結果があれば最新のWIN5情報へ同期して更新
                if (_optimization.HasResult && _optimization.Result is not null)
                {
                    // Predictions are re-pointed at the refreshed races and odds before the race
                    // list reads the optimization result, so the list shows the latest values.
                    SyncPredictionsToLatestInfo(_optimization.Result, Current);
                    _raceList.UpdateFromOptimizationResult(_optimization.Result);
                }

                _notifyResultPropertiesChanged();
            });
        }
        catch (Exception ex)
        {
            // This runs as an automatic refresh, so a failure is only logged and the status
            // message is left as it was.
            Log.Warning(ex, "WIN5結果の自動再読込に失敗");
        }
    }

    /// <summary>
    /// 選択日のWIN5情報を同期・読み込みし、画面へ反映する。
    /// </summary>
    public async Task LoadWin5InfoAsync()
    {
        // The statements before the first await write session state directly, without the
        // dispatcher, on the caller's thread.
        var selectedDate = _getSelectedDate();
        if (string.IsNullOrEmpty(selectedDate))
        {
            _session.StatusMessage = "WIN5日付を選択してください";
            return;
        }

        try
        {
            // Execution stays disabled for the whole load and is turned back on in the finally
            // block.
            _session.CanExecute = false;
            _session.StatusMessage = "WIN5情報を読み込んでいます...";

            // WIN5速報データをリアルタイム取得
            var (synced, winInfoErrorCode) = await _win5Service.SyncRealtimeWin5Async(selectedDate);
            // A failed sync does not stop the load; whatever data is already stored is still read
            // below.
            if (!synced)
            {
                Log.Debug("WIN5速報データの同期に失敗（データが存在しない可能性）: ErrorCode={ErrorCode}",
                    winInfoErrorCode);
            }
            // JV-Linkエラーで同期できなかった場合は、原因の案内を表示する
            string? winInfoBlockingMessage = null;
            // A message is kept only when the error blocks sync and has known guidance. It then
            // replaces the status text chosen below, but the data is still loaded.
            if (winInfoErrorCode is { } winInfoError
                && ErrorCodes.IsSyncBlockingError(winInfoError)
                && JvLinkErrorGuidance.TryGetUserMessage(winInfoError, out var guidance))
            {
                LogJvLinkFailure("WIN5速報データの同期が JV-Link エラーで失敗: ErrorCode={ErrorCode}", winInfoError);
                winInfoBlockingMessage = guidance;
            }

            // Core層からデータ取得（JV-Linkファイルはバックグラウンドスレッドで読む）
            var fetched = await _backgroundWorkRunner.RunAsync(
                () => _win5Service.GetWin5Info(selectedDate));

            // UI更新はUIスレッドで実行
            _dispatcher.Invoke(() =>
            {
                if (_isDisposed())
                    return;

                // Current is overwritten even with null, so a date with no data leaves Current
                // null.
                Current = fetched;

                // With no data or zero races, the has-info flag is cleared, and
                // RefreshResultsAsync then refuses to run.
                if (Current is null || Current.Races.Count == 0)
                {
                    _session.StatusMessage = winInfoBlockingMessage ?? "指定日のWIN5情報が見つかりません";
                    _setHasWin5Info(false);
                    return;
                }

                // The race list and the carryover text are filled before the flag is set to true,
                // so anything bound to the flag finds them already populated.
                _raceList.LoadFromWin5Info(Current);
                _setCarryoverDisplay(Current.CarryoverDisplay);
                _setHasWin5Info(true);
                _notifyResultPropertiesChanged();

                // 中止されたWIN5を開いた場合は、中止と表示しダイアログで案内する。
                if (Current.IsCancelled)
                {
                    // For a cancelled WIN5, the data stays loaded but the status is marked as
                    // cancelled and a dialog is shown. The method returns before the normal status
                    // text is set.
                    _session.StatusMessage =
                        winInfoBlockingMessage
                        ?? "WIN5情報を読み込みました: " + Current.DateDisplay + "（中止）";
                    _showWin5CancelledNotice(Current);
                    return;
                }

                // Example: a confirmed date with 5 races gives "(5レース)（確定済）" after the date.
                var confirmedSuffix = Current.IsConfirmed ? "（確定済）" : "";
                _session.StatusMessage = winInfoBlockingMessage
                    ?? $"WIN5情報を読み込みました: {Current.DateDisplay} ({Current.Races.Count}レース){confirmedSuffix}";
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WIN5情報読み込みに失敗");
            _dispatcher.Invoke(() =>
            {
                if (_isDisposed())
                    return;

                // The UI flag is cleared on failure. Current keeps whatever value it last had.
                _session.StatusMessage = "WIN5情報の読み込みに失敗しました。\n\n" + JvLinkErrorGuidance.GetFailureMessage();
                _setHasWin5Info(false);
            });
        }
        finally
        {
            // This runs on every path, including exceptions, so the disabled state set above is
            // always restored unless the view model has been disposed.
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                    _session.CanExecute = true;
            });
        }
    }

    /// <summary>
    /// レース結果を再取得して画面を更新する。
    /// </summary>
    public async Task RefreshResultsAsync()
    {
        // WIN5情報が読み込まれていない状態での結果更新は行わない。
        var selectedDate = _getSelectedDate();
        // Both a selected date and a loaded WIN5 are required; an empty selection counts as
        // missing.
        if (string.IsNullOrEmpty(selectedDate) || !_getHasWin5Info())
        {
            _session.StatusMessage = "WIN5情報を先に読み込んでください";
            return;
        }

        try
        {
            _session.CanExecute = false;
            _session.StatusMessage = "レース結果を読み込んでいます...";

            // レース結果とWIN5速報データを同期
            var (_, quickinfoError) = await _win5Service.SyncRealtimeRaceResultAsync(selectedDate);
            if (quickinfoError is { } quickinfoCode
                && ErrorCodes.IsSyncBlockingError(quickinfoCode)
                && JvLinkErrorGuidance.TryGetUserMessage(quickinfoCode, out var quickinfoGuidance))
            {
                LogJvLinkFailure("WIN5レース結果取得が JV-Link エラーで失敗: ErrorCode={ErrorCode}", quickinfoCode);
                // The guidance is posted through the dispatcher, and the early return still passes
                // through finally, which turns execution back on.
                _dispatcher.Invoke(() => { if (!_isDisposed()) _session.StatusMessage = quickinfoGuidance; });
                return;
            }
            var (_, winInfoError) = await _win5Service.SyncRealtimeWin5Async(selectedDate);
            if (winInfoError is { } winInfoCode
                && ErrorCodes.IsSyncBlockingError(winInfoCode)
                && JvLinkErrorGuidance.TryGetUserMessage(winInfoCode, out var winInfoGuidance))
            {
                LogJvLinkFailure("WIN5結果更新が JV-Link エラーで失敗: ErrorCode={ErrorCode}", winInfoCode);
                _dispatcher.Invoke(() => { if (!_isDisposed()) _session.StatusMessage = winInfoGuidance; });
                return;
            }

            // Core層からデータ取得（JV-Linkファイルはバックグラウンドスレッドで読む）
            var fetched = await _backgroundWorkRunner.RunAsync(
                () => _win5Service.GetWin5Info(selectedDate));

            _dispatcher.Invoke(() =>
            {
                if (_isDisposed())
                    return;

                // When the fetch returns null, Current becomes null and nothing else in this block
                // runs.
                Current = fetched;

                if (Current is not null)
                {
                    _raceList.LoadFromWin5Info(Current);

                    // 最適化結果があれば更新
                    if (_optimization.HasResult && _optimization.Result is not null)
                    {
                        // As in the automatic reload, predictions are synced before the race list
                        // reads the optimization result.
                        SyncPredictionsToLatestInfo(_optimization.Result, Current);
                        _raceList.UpdateFromOptimizationResult(_optimization.Result);
                    }

                    _notifyResultPropertiesChanged();

                    // Example: three races finished gives "(3/5レース確定)". The denominator is fixed
                    // at five.
                    var confirmedCount = Current.Races.Count(r => r.IsFinished);
                    _session.StatusMessage = $"結果を更新しました（{confirmedCount}/5レース確定）";
                }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "結果読み込みに失敗");
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                    _session.StatusMessage = "WIN5結果の読み込みに失敗しました。\n\n" + JvLinkErrorGuidance.GetFailureMessage();
            });
        }
        finally
        {
            _dispatcher.Invoke(() =>
            {
                if (!_isDisposed())
                    _session.CanExecute = true;
            });
        }
    }

    /// <summary>
    /// 指定日のWIN5情報をバックグラウンドで取得する（画面への反映は行わない）。
    /// </summary>
    public Task<Win5Info?> FetchInfoAsync(string date)
        => _backgroundWorkRunner.RunAsync(() => _win5Service.GetWin5Info(date));

    /// <summary>
    /// 最適化結果には触れず、WIN5表示情報だけを差し替える。
    /// </summary>
    public void ApplyRefreshedDisplay(Win5Info refreshed)
    {
        // Unlike the loaders, this does not use the dispatcher or check the has-info flag, and it
        // leaves optimization predictions untouched.
        if (_isDisposed() || refreshed is null)
            return;

        Current = refreshed;
        _raceList.LoadFromWin5Info(Current);
        _notifyResultPropertiesChanged();
    }

    /// <summary>
    /// 最適化結果が内包する予測の<see cref="Win5RacePrediction.RaceInfo"/>を、
    /// 最新のWIN5情報の同じレースへ差し替える。
    /// </summary>
    public static void SyncPredictionsToLatestInfo(
        Win5OptimizationResult result,
        Win5Info latest)
        => SyncPredictionsToLatestInfo((IEnumerable<Win5RacePrediction>)result.RacePredictions, latest);

    /// <inheritdoc cref="SyncPredictionsToLatestInfo(Win5OptimizationResult, Win5Info)"/>
    /// <param name="racePredictions">対象レースの予測群</param>
    public static void SyncPredictionsToLatestInfo(
        IEnumerable<Win5RacePrediction> racePredictions,
        Win5Info latest)
    {
        // Predictions are matched to races by RaceIndex. A prediction with no matching race keeps
        // its previous RaceInfo and odds.
        foreach (var prediction in racePredictions)
        {
            // If RaceIndex appears more than once, the first matching race wins.
            var latestRace = latest.Races.FirstOrDefault(r => r.RaceIndex == prediction.RaceIndex);
            if (latestRace is null)
                continue;

            // RaceInfo is replaced before the odds refresh, which reads the same latest race.
            prediction.RaceInfo = latestRace;
            RefreshPredictionOdds(prediction, latestRace);
        }
    }

    /// <summary>
    /// 差し替え後のレース情報の最新単勝オッズを、予測の各馬の<see cref="Win5HorsePrediction.WinOdds"/>へ反映する。
    /// 最新オッズが無い馬、または0以下の馬は0とする。最新オッズが1件も無い場合は何もしない。
    /// </summary>
    private static void RefreshPredictionOdds(Win5RacePrediction prediction, Win5RaceInfo latest)
    {
        // An empty odds map, for example before odds are published, keeps the previously stored
        // odds instead of zeroing them.
        if (latest.WinOdds.Count == 0)
            return;

        // Example: odds {3: 4.5, 5: 0} give horse 3 the value 4.5, horse 5 the value 0, and horse
        // 7, which is absent, also 0.
        foreach (var horse in prediction.HorsePredictions)
            horse.WinOdds = latest.WinOdds.TryGetValue(horse.Umaban, out var odds) && odds > 0 ? odds : 0;
    }

    /// <summary>
    /// JV-Link失敗時の警告ログを出力する。
    /// </summary>
    private static void LogJvLinkFailure(string messageTemplate, int errorCode)
    {
        // The error code fills the single placeholder in the template as a structured property.
        Log.Warning(messageTemplate, errorCode);
    }
}
