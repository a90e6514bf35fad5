/*
 * Coordinates JRA-VAN data sync for a bound view. It decides whether to run an initial setup,
 * resume an interrupted setup or run a differential sync, runs the JV-Link work off the UI thread
 * behind a progress dialog, and turns each result into StatusMessage, SyncLog and dialog text.
 * Setup and resume go through a SetupCoordinator built over an adapter around IRaceDataService.
 * Differential sync drives a SyncSession directly, one DataSpec at a time, and then prefetches
 * realtime WIN5 data. IsSyncing, IsSetupIncomplete and the optional MaintenanceState, which is fed
 * from JV-Link response codes, are shared across every path. SetUserInteraction must be called
 * first, or the dialog-driven entry points return without doing anything.
 */
using Serilog;
using GalreMex.Infrastructure;
using JvLinkWrapper.Contracts.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Services.Handlers;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Nordatra.WpfFoundation.ViewModels;
using MaintenanceOperation = Nordatra.WpfFoundation.ViewModels.MaintenanceOperation;
using JvLinkWrapper.Core.Utils;

namespace GalreMex.Services.Sync
{
    /// <summary>
    /// データ同期オーケストレーター
    /// View と IRaceDataService の間を仲介し、データ同期・セットアップロジックを担当
    /// </summary>
    public class DataSyncOrchestrator : IDataSyncOrchestrator, INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies per-DataSpec setup state, sync sessions, WIN5 fetches and cleanup. The same
        /// instance is also wrapped by the adapter the coordinator uses, so both paths read and
        /// write the same setup state.
        /// </summary>
        private readonly IRaceDataService _raceDataService;
        /// <summary>
        /// Called once for each setup, resume or differential run. The view model it returns is
        /// disposed in that run's finally block, so it is never reused.
        /// </summary>
        private readonly Func<ProgressWindowViewModel> _progressViewModelFactory;
        /// <summary>
        /// Optional. When it is null, every `?.IsUnderMaintenance == true` check is false, so no
        /// maintenance message or early stop ever happens.
        /// </summary>
        private readonly MaintenanceState? _maintenanceState;
        /// <summary>JV-Link の戻り値を <see cref="_maintenanceState"/> へ渡す（-504 でメンテナンス中、正常な応答で解除）。</summary>
        private readonly MaintenanceStateBridge? _maintenanceBridge;
        /// <summary>
        /// Optional. When it is null, IsJvLinkAvailable reports true and the unavailability gates
        /// never fire.
        /// </summary>
        private readonly IJvLinkAvailability? _jvLinkAvailability;

        /// <summary>同期状況表示用の JV-Link 非初期化ステータス</summary>
        private const string JvLinkUnavailableStatus = "JRA-VAN のデータを取得できません (JV-Link を初期化できませんでした)";

        /// <summary>JV-Link 非初期化を表すエラーコード</summary>
        private const int NotInitializedErrorCode = -1011;

        /// <summary>ディスクの空き容量不足を表すエラーコード</summary>
        private const int DiskFullErrorCode = -1013;

        /// <summary>差分同期で JVOpen に渡す通常データのオプション</summary>
        private const int NormalDataOption = 1;

        /// <summary>JV-Link が初期化に成功しているかどうか。availability 未注入時は従来どおり有効扱い。</summary>
        private bool IsJvLinkAvailable => _jvLinkAvailability?.IsAvailable ?? true;

        /// <summary>セットアップ・再開の JV-Link 呼び出しを束ねるコーディネータ。</summary>
        private readonly SetupCoordinator _coordinator;

        /// <summary>DataSpec ごとの SetupSpec を組み立てる。DataSpec 文字列は DefaultDataSpecConfigs から導く。</summary>
        private static SetupSpec Spec(JvDataSpec spec, IReadOnlyList<string>? includedRecordSpecs = null)
            => new(spec, DefaultDataSpecConfigs.For(spec).DataSpec, includedRecordSpecs);

        /// <summary>予想処理が使用するレース系レコード種</summary>
        internal static readonly IReadOnlyList<string> RaceRecordSpecsForPrediction = new List<string>
            { "RA", "SE", "HR", "O1", "O2", "O3", "O4", "O5", "O6", "JG", "WF" };

        /// <summary>Coordinator に渡す SetupSpec</summary>
        internal static readonly SetupSpec[] CoordinatorSpecs =
        {
            Spec(JvDataSpec.Diff),
            Spec(JvDataSpec.BlodDiff),
            Spec(JvDataSpec.WoodChip),
            Spec(JvDataSpec.Slop),
            Spec(JvDataSpec.O1),
            Spec(JvDataSpec.Race, RaceRecordSpecsForPrediction),
            Spec(JvDataSpec.Toku), Spec(JvDataSpec.O2), Spec(JvDataSpec.O3), Spec(JvDataSpec.O4),
            Spec(JvDataSpec.O5), Spec(JvDataSpec.O6),
        };

        /// <summary>セットアップ対象の DataSpec 一覧 (SetupSpec.Key)</summary>
        internal static readonly string[] SetupDataSpecs = CoordinatorSpecs.Select(s => s.Key).ToArray();

        /// <summary>
        /// Maps each SetupSpec key back to its enum value for session.SyncAsync. The differential
        /// loop indexes it directly, which only works because SetupDataSpecs comes from the same
        /// CoordinatorSpecs keys. Two specs with the same key would make ToDictionary throw during
        /// static initialization.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, JvDataSpec> DataSpecToJvDataSpec =
            CoordinatorSpecs.ToDictionary(s => s.Key, s => s.Spec, StringComparer.Ordinal);

        // TOKU の DataSpec 文字列は通常データの固定設定から導く。
        private static readonly string TokuDataSpec = DefaultDataSpecConfigs.For(JvDataSpec.Toku).DataSpec;

        /// <summary>DataSpec ごとの取込対象レコード種</summary>
        private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> IncludedRecordSpecsByDataSpec =
            CoordinatorSpecs.ToDictionary(s => s.Key, s => s.IncludedRecordSpecs, StringComparer.Ordinal);

        /// <summary>TOKU の差分 FROMTIME（2000年1月1日からの固定窓）。</summary>
        internal static readonly string TokuNormalDataFromTime = $"{2000:D4}0101000000";

        /// <summary>速報WIN5データ先読みの結果。</summary>
        private readonly record struct Win5PrefetchResult(
            int? GuidanceErrorCode,
            bool MaintenanceDetectedByWin5);

        // ===== プロパティ (DataBinding対応) =====
        #region Properties

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// passing a string.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Copies the event to the stack through `?.Invoke`, so having no subscribers is not an
        /// error.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs e)
            => PropertyChanged?.Invoke(this, e);

        /// <summary>
        /// Returns whether the value changed. IsSetupIncomplete uses that result to raise its
        /// dependent SyncButtonText notification only on a real change.
        /// </summary>
        private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses the default equality comparer, so setting an equal string or bool raises no
            // PropertyChanged event.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            // The field is assigned before the event is raised, so handlers that read the property
            // see the new value.
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// This text is shown until CheckSyncStatusAsync or a sync operation replaces it.
        /// </summary>
        private string _statusMessage = "準備完了";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Only grows, through AppendSyncLog. Each append replaces the whole string and raises one
        /// PropertyChanged event.
        /// </summary>
        private string _syncLog = string.Empty;
        public string SyncLog
        {
            get => _syncLog;
            set => SetProperty(ref _syncLog, value);
        }

        /// <summary>
        /// RefreshDataSpecMetadata clears and refills this collection. The reference itself never
        /// changes, so bindings to it stay valid.
        /// </summary>
        public ObservableCollection<JvLinkWrapper.Models.DataSpecMetadataDto> DataSpecMetadataList { get; } = new();

        private string _lastSyncTimeDisplay = "---";
        public string LastSyncTimeDisplay
        {
            get => _lastSyncTimeDisplay;
            set => SetProperty(ref _lastSyncTimeDisplay, value);
        }

        private string _dataCountDisplay = "---";
        public string DataCountDisplay
        {
            get => _dataCountDisplay;
            set => SetProperty(ref _dataCountDisplay, value);
        }

        /// <summary>
        /// Set to true at the start of every long-running operation and reset in its finally block.
        /// CanSyncData and CanCleanupTemporaryRecords read it to block a second operation from
        /// starting.
        /// </summary>
        private bool _isSyncing;
        public bool IsSyncing
        {
            get => _isSyncing;
            set => SetProperty(ref _isSyncing, value);
        }

        /// <summary>
        /// True means setup stopped partway, and the next SyncDataAsync resumes it rather than
        /// starting a new setup.
        /// </summary>
        private bool _isSetupIncomplete;
        public bool IsSetupIncomplete
        {
            get => _isSetupIncomplete;
            set
            {
                // SyncButtonText has no backing field, so its change notification is raised by
                // hand, and only when SetProperty reports an actual change.
                if (SetProperty(ref _isSetupIncomplete, value))
                {
                    OnPropertyChanged(nameof(SyncButtonText));
                }
            }
        }

        /// <summary>
        /// Derived on every read. It changes the label from starting a sync to continuing setup
        /// when IsSetupIncomplete is true.
        /// </summary>
        public string SyncButtonText => IsSetupIncomplete ? "セットアップ継続" : "データ同期を開始";

        #endregion

        // ===== ダイアログコールバック (View から注入) =====
        private IUserInteraction? _userInteraction;

        /// <summary>ダイアログ表示を担うユーザー操作インターフェースを設定する</summary>
        public void SetUserInteraction(IUserInteraction userInteraction)
        {
            // Null is rejected here, so the later `_userInteraction is null` checks only guard
            // against this method never having been called.
            _userInteraction = userInteraction ?? throw new ArgumentNullException(nameof(userInteraction));
        }

        /// <summary>データ同期完了時に発火するイベント（ViewModel側でデータ再読み込みに使用）</summary>
        public event Action? SyncCompleted;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DataSyncOrchestrator(
            IRaceDataService raceDataService,
            Func<ProgressWindowViewModel> progressViewModelFactory,
            ILoggerFactory? loggerFactory = null,
            MaintenanceState? maintenanceState = null,
            IJvLinkAvailability? jvLinkAvailability = null,
            MaintenanceStateBridge? maintenanceBridge = null)
        {
            // raceDataService and progressViewModelFactory are required. The other dependencies
            // are optional and each one degrades to a no-op when missing.
            _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
            _progressViewModelFactory = progressViewModelFactory ?? throw new ArgumentNullException(nameof(progressViewModelFactory));
            _maintenanceState = maintenanceState;
            _jvLinkAvailability = jvLinkAvailability;
            _maintenanceBridge = maintenanceBridge;

            // One adapter fills both the session-factory role and the state-store role, so the
            // coordinator opens sessions and saves or reads SetupFromTime through the same
            // service.
            var adapter = new RaceDataServiceCoordinatorAdapter(_raceDataService);
            // The coordinator gets a null logger when no logger factory was injected.
            _coordinator = new SetupCoordinator(adapter, adapter, loggerFactory?.CreateLogger<SetupCoordinator>());
        }

        /// <summary>
        /// データ同期を開始（状態に応じて初回/継続/差分を自動判別）
        /// </summary>
        public async Task SyncDataAsync()
        {
            // The checks run in this order: JV-Link unavailable stops everything; a known
            // interrupted setup resumes; any DataSpec not yet complete starts initial setup;
            // otherwise a differential sync runs. For example, with IsSetupIncomplete false and
            // one spec not complete, initial setup runs.
            if (await ReportJvLinkUnavailableAsync("データ同期").ConfigureAwait(true)) return; // セットアップ系の起動前に検知

            // Relies on the flag that CheckSyncStatusAsync or an earlier failed or cancelled setup
            // left behind, not on querying the service again.
            if (IsSetupIncomplete)
            {
                await ResumeSetupAsync();
                return;
            }

            // A single incomplete or unreadable spec is enough to send the whole run to initial
            // setup, and that path shows the year-selection dialog.
            if (!CheckAllDataSpecsSetupCompleted())
            {
                // 初回セットアップ
                await PerformInitialSetupAsync(forceReSetup: false);
                return;
            }

            // 差分同期
            await PerformDifferentialSyncAsync();
        }

        /// <summary>
        /// データ同期が実行可能かどうか
        /// </summary>
        public bool CanSyncData() => !IsSyncing && IsJvLinkAvailable;

        /// <summary>JV-Link 非初期化時にセットアップ系操作を止めて利用者へ伝える。</summary>
        private async Task<bool> ReportJvLinkUnavailableAsync(string operationName)
        {
            // When availability is not injected this is always true, so the method returns false
            // and the caller goes ahead.
            if (IsJvLinkAvailable)
            {
                return false;
            }

            AppendSyncLog("JV-Link を初期化できていないため、この操作は行えません。");
            // Reuses the not-initialized error code so the user sees the same guidance dialog a
            // real JV-Link failure would show.
            await ReportJvLinkGuidanceAsync(NotInitializedErrorCode, operationName).ConfigureAwait(true);
            // Set after the guidance call, because ReportJvLinkGuidanceAsync writes its own
            // generic status first and this replaces it.
            StatusMessage = JvLinkUnavailableStatus;
            return true;
        }

        /// <summary>
        /// 確定済みレースの一時レコード削除が実行可能かどうか
        /// </summary>
        public bool CanCleanupTemporaryRecords() => !IsSyncing;

        /// <summary>
        /// 再セットアップ / リビルドの選択ダイアログを表示し、選択内容でセットアップを実行する。
        /// </summary>
        public async Task SetupMaintenanceAsync()
        {
            // Does nothing before SetUserInteraction has been called, because the operation
            // depends on a dialog.
            if (_userInteraction is null) return;

            // Checked before the maintenance dialog opens, so the user is not asked to choose an
            // operation that cannot run.
            if (await ReportJvLinkUnavailableAsync("再セットアップ").ConfigureAwait(true)) return; // セットアップ系の起動前に検知

            // The dialog returns whether it was confirmed, the chosen operation and a start year.
            // The year feeds straight into the setup.
            var (confirmed, selectedOperation, selectedYear) =
                await _userInteraction.ShowSetupMaintenanceDialogAsync();

            if (!confirmed)
            {
                StatusMessage = "再セットアップをキャンセルしました。";
                return;
            }

            // Any choice other than Rebuild is treated as a re-setup.
            var isRebuild = selectedOperation == MaintenanceOperation.Rebuild;
            // The same display name is used in status, log and dialog text all through
            // ExecuteSetupCoreAsync.
            var setupTypeName = isRebuild ? "リビルド" : "再セットアップ";

            // Skips PerformInitialSetupAsync's year dialog because the maintenance dialog already
            // supplied a year. forceReSetup is always true here.
            await ExecuteSetupCoreAsync(selectedYear, forceReSetup: true, isRebuild, setupTypeName);
        }

        /// <summary>
        /// 確定済みレースの一時レコード（WH、WE、AV、JC、TC、CC）を削除
        /// </summary>
        public async Task CleanupTemporaryRecordsAsync()
        {
            // No dialog means no confirmation, so the cleanup never starts.
            if (_userInteraction is null) return;

            // A declined confirmation only updates the status; IsSyncing is never set.
            if (!await _userInteraction.ShowCleanupTemporaryRecordsConfirmDialogAsync())
            {
                StatusMessage = "一時レコード削除がキャンセルされました。";
                return;
            }

            try
            {
                // Set inside the try, so the finally block resets it on every exit, including the
                // early return after success.
                IsSyncing = true;
                AppendSyncLog("一時レコード削除を開始します");

                // 一時レコード削除・容量回収は所要時間を規定できない処理なので、
                // 専用ヘルパーで経過秒を進捗表示する。
                var result = await DatabaseMaintenanceUi.RunAsync(
                    () => _raceDataService.CleanupTemporaryRecordsAsync(),
                    elapsed => StatusMessage = $"一時レコードの削除・ファイル縮小中（経過 {elapsed.TotalSeconds:N0} 秒）");

                // A failed result gives null here, so the success test needs the result, the
                // response object and the response's own Success flag all to hold.
                var response = result.GetValueOrDefault(null);
                if (result.IsSuccess && response is not null && response.Success)
                {
                    // A null Compaction gives `null == false`, which is false, so a missing
                    // compaction report counts as complete.
                    var compactionIncomplete = response.Compaction?.Success == false;
                    StatusMessage = compactionIncomplete
                        ? "データ削除完了・ファイル縮小は未完了"
                        : $"削除・容量回収完了: 合計 {response.TotalDeletedCount} 件";
                    // The log gets the same text as the status line.
                    AppendSyncLog(StatusMessage);

                    // Per-type counts use N0 formatting, so large counts show group separators.
                    // The compaction summary is appended at the end.
                    var cleanupSummary =
                        $"確定済みレースの一時レコード削除が完了しました。\n\n" +
                        $"削除件数:\n" +
                        $"  馬体重（WH）: {response.DeletedWhCount:N0} 件\n" +
                        $"  天候・馬場（WE）: {response.DeletedWeCount:N0} 件\n" +
                        $"  出走取消（AV）: {response.DeletedAvCount:N0} 件\n" +
                        $"  騎手変更（JC）: {response.DeletedJcCount:N0} 件\n" +
                        $"  発走時刻変更（TC）: {response.DeletedTcCount:N0} 件\n" +
                        $"  コース変更（CC）: {response.DeletedCcCount:N0} 件\n" +
                        $"  合計: {response.TotalDeletedCount:N0} 件\n\n"
                        + DatabaseMaintenanceUi.FormatResult(response.Compaction);
                    // The caption tells a full success apart from a run where records were deleted
                    // but the file was not shrunk.
                    _userInteraction.ShowMessage(
                        cleanupSummary,
                        compactionIncomplete ? "削除完了（ファイル縮小は未完了）" : "削除完了");
                    // Returns inside the try, so only the finally block runs afterwards and the
                    // failure reporting below is skipped.
                    return;
                }

                // 一時レコード削除失敗は DB を検査・復旧できる状態なので Warning にする。
                Log.Warning("一時レコード削除失敗: {ErrorMessage}", response?.ErrorMessage ?? result.ErrorMessage);
                // response is null when the service call itself failed, so the message is built
                // from a null error code.
                var message = JvLinkErrorGuidance.GetFailureMessage(response?.ErrorCode);
                StatusMessage = $"一時レコード削除に失敗: {message}";
                AppendSyncLog($"一時レコード削除に失敗: {message}");

                // ユーザーへのエラー通知
                _userInteraction.ShowMessage(
                    $"一時レコードの削除に失敗しました。\n\n{message}",
                    "エラー");
            }
            catch (Exception ex)
            {
                // Exceptions get a generic failure message with no error code, and are reported to
                // the user the same way as a returned failure.
                Log.Error(ex, "一時レコード削除中にエラーが発生しました");
                StatusMessage = "一時レコードの削除に失敗しました。";
                var failureMessage = $"一時レコードの削除に失敗しました。\n\n{JvLinkErrorGuidance.GetFailureMessage()}";
                AppendSyncLog(failureMessage);
                _userInteraction.ShowMessage(failureMessage, "エラー");
            }
            finally
            {
                // Resets the flag after success, failure and exceptions alike.
                IsSyncing = false;
            }
        }


        #region 初回セットアップ

        /// <summary>
        /// 全 DataSpec のセットアップが完了しているかチェック
        /// </summary>
        private bool CheckAllDataSpecsSetupCompleted()
        {
            // Checks every spec in SetupDataSpecs and stops at the first one that is not complete.
            foreach (var dataSpec in SetupDataSpecs)
            {
                var isCompleted = _raceDataService.IsSetupCompleted(dataSpec);
                // A failed lookup defaults to false, so an unreadable state counts as incomplete
                // rather than complete.
                if (!isCompleted.GetValueOrDefault(false))
                {
                    return false;
                }
            }
            // Reached only when every spec reported true.
            return true;
        }

        /// <summary>
        /// 全 DataSpec の SetupFromTime から最も早い年を取得
        /// </summary>
        /// <returns>最も早い年、判定できない場合は null</returns>
        private int? GetEarliestSetupFromTimeYear()
        {
            // Stays null when no spec has a FromTime whose first four characters parse as a
            // number.
            int? earliest = null;

            // Looks at every spec, complete or not, so a spec that is still mid-setup also counts
            // toward the earliest year.
            foreach (var dataSpec in SetupDataSpecs)
            {
                var fromTimeResult = _raceDataService.GetSetupFromTime(dataSpec);
                var fromTime = fromTimeResult.GetValueOrDefault(null);

                // SetupFromTime は "yyyyMMddHHmmss" 形式なので、年を抽出
                if (!string.IsNullOrEmpty(fromTime) && fromTime.Length >= 4)
                {
                    // Only the first four characters are parsed. FromTime values starting with
                    // 2015 and 2008 give 2008, and a value shorter than four characters is
                    // skipped.
                    if (int.TryParse(fromTime.Substring(0, 4), out var year))
                    {
                        // Keeps the minimum seen so far, starting from the first year that parses.
                        if (!earliest.HasValue || year < earliest.Value)
                        {
                            earliest = year;
                        }
                    }
                }
            }

            // ExecuteSetupCoreAsync compares this year with the year the user selected.
            return earliest;
        }

        /// <summary>初回セットアップを実行（年選択ダイアログ付き）</summary>
        private async Task PerformInitialSetupAsync(bool forceReSetup = false, bool isRebuild = false)
        {
            // Rebuild takes precedence over re-setup, which takes precedence over initial setup,
            // when choosing the name used in messages.
            var setupTypeName = isRebuild ? "リビルド" : forceReSetup ? "再セットアップ" : "初回セットアップ";

            // Without a dialog there is no year, so the method returns before any state changes.
            if (_userInteraction is null) return;

            // 年選択ダイアログを表示
            var (dialogResult, selectedYear) = await _userInteraction.ShowSetupYearSelectionDialogAsync();

            // False means the user closed the year dialog without choosing.
            if (!dialogResult)
            {
                // Only a cancelled first-time setup marks setup as incomplete, so the button
                // offers to continue. A forced re-setup leaves the existing state alone.
                if (!forceReSetup)
                {
                    IsSetupIncomplete = true;
                }
                StatusMessage = $"{setupTypeName}がキャンセルされました。";
                _userInteraction.ShowMessage($"{setupTypeName}がキャンセルされました。", "キャンセル");
                return;
            }

            // forceReSetup and isRebuild pass through unchanged, so this path also serves re-setup
            // callers.
            await ExecuteSetupCoreAsync(selectedYear, forceReSetup, isRebuild, setupTypeName);
        }

        /// <summary>
        /// 年選択済みのセットアップ本処理（JVOpen のみヘルパーでオフスレッド実行）。
        /// </summary>
        private async Task ExecuteSetupCoreAsync(int selectedYear, bool forceReSetup, bool isRebuild, string setupTypeName)
        {
            // Guards direct callers, because the method shows dialogs both before and after the
            // work.
            if (_userInteraction is null) return;

            // 再セットアップ前の不要性チェック（リビルドは明示的な操作なのでスキップ）
            if (forceReSetup && !isRebuild)
            {
                // Done only for a plain re-setup, because a rebuild is an explicit request and
                // always runs.
                var existingSetupYear = GetEarliestSetupFromTimeYear();
                // Warns when the existing data already starts in or before the selected year and
                // every spec is complete. Existing 2010 with selected 2015 warns; selected 2005
                // does not, because it widens the range.
                if (existingSetupYear.HasValue && existingSetupYear.Value <= selectedYear &&
                    CheckAllDataSpecsSetupCompleted())
                {
                    // 既存年が選択年以前 = 同じ範囲
                    Serilog.Log.Information("再セットアップ不要の可能性: 既存={ExistingYear}年, 選択={SelectedYear}年",
                        existingSetupYear.Value, selectedYear);

                    // Declining the warning cancels the run before IsSyncing is set or a progress
                    // view model is created.
                    if (!await _userInteraction.ShowReSetupUnnecessaryWarningDialogAsync(existingSetupYear.Value, selectedYear))
                    {
                        StatusMessage = "再セットアップがキャンセルされました。";
                        AppendSyncLog($"再セットアップ不要: 既に{existingSetupYear.Value}年からセットアップ済み");
                        return;
                    }

                    Serilog.Log.Information("ユーザーが再セットアップの続行を選択しました");
                }
            }

            // Set before the progress view model is created and before the try block. The finally
            // block resets it once the work starts.
            IsSyncing = true;
            StatusMessage = $"{setupTypeName}中（{selectedYear}年～）...";
            AppendSyncLog($"{setupTypeName}: {selectedYear}年1月1日から同期します");

            // セットアップ起点（選択年の1月1日）
            var fromTime = $"{selectedYear}0101000000";

            // Title is set before the view model is handed to the worker task and to the dialog.
            var progressViewModel = _progressViewModelFactory();
            progressViewModel.Title = setupTypeName;

            try
            {
                // Starts the work first and then awaits the modal progress dialog, so the JV-Link
                // calls run on a pool thread while the UI stays responsive.
                var syncTask = Task.Run(() =>
                    ExecuteMultiDataSpecSetupAsync(progressViewModel, fromTime, setupTypeName, forceReSetup, isRebuild));

                try
                {
                    // If the dialog throws, the error is logged and swallowed so the running sync
                    // is still awaited and its result still handled.
                    await _userInteraction.ShowProgressDialogAsync(progressViewModel);
                }
                catch (Exception dialogEx)
                {
                    Log.Error(dialogEx, "進捗ダイアログ表示中にエラーが発生しました");
                }

                // isCancelled comes from the coordinator. The dialog's own WasCancelled flag is
                // checked as well in the branch below.
                var (success, count, errorCode, isCancelled) = await syncTask;

                if (success)
                {
                    // Only a successful setup clears the incomplete flag and raises SyncCompleted.
                    IsSetupIncomplete = false;
                    AppendSyncLog($"{setupTypeName}完了: {count}件のレコードを処理しました");
                    StatusMessage = $"{setupTypeName}完了: {count}件";
                    RefreshDataSpecMetadata();
                    SyncCompleted?.Invoke();
                    _userInteraction.ShowMessage($"{setupTypeName}完了: {count}件のレコードを処理しました", "セットアップ完了");
                }
                else if (isCancelled || progressViewModel.WasCancelled)
                {
                    // A cancelled setup is marked incomplete, so the next sync resumes instead of
                    // starting over.
                    IsSetupIncomplete = true;
                    StatusMessage = $"{setupTypeName}がキャンセルされました。";
                    AppendSyncLog($"{setupTypeName}がキャンセルされました");
                    _userInteraction.ShowMessage($"{setupTypeName}がキャンセルされました。", "キャンセル");
                }
                else
                {
                    // Any failure also leaves setup marked incomplete.
                    IsSetupIncomplete = true;
                    // Maintenance reporting comes first. If there is none, guidance for a
                    // user-fixable code is shown. The generic failure text is written only when
                    // neither applies.
                    if (!ReportMaintenanceIfActive() &&
                        !(await ReportJvLinkGuidanceAsync(errorCode, setupTypeName).ConfigureAwait(true)))
                    {
                        AppendSyncLog($"{setupTypeName}に失敗しました");
                        StatusMessage = $"{setupTypeName}失敗";
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the worker task is rethrown here by `await syncTask`, after
                // RunCoordinatorAsync has already marked the dialog failed.
                Log.Error(ex, "{SetupTypeName}中にエラーが発生しました", setupTypeName);
                AppendSyncLog($"{setupTypeName}に失敗しました。\n\n{JvLinkErrorGuidance.GetFailureMessage()}");
                StatusMessage = $"{setupTypeName}エラー";
                IsSetupIncomplete = true;
            }
            finally
            {
                // Disposed on every path once the dialog and the task have both finished.
                progressViewModel.Dispose();
                IsSyncing = false;
            }
        }

        /// <summary>
        /// セットアップを継続（JVOpen のみヘルパーでオフスレッド実行）
        /// </summary>
        private async Task ResumeSetupAsync()
        {
            const string operationName = "セットアップ継続";
            string? resumeFromTime = null;
            // Finds the first incomplete spec that has a stored SetupFromTime. The value is used
            // only for the displayed start year and the log, because the coordinator resumes each
            // spec from its own stored time.
            foreach (var dataSpec in SetupDataSpecs)
            {
                var isCompleted = _raceDataService.IsSetupCompleted(dataSpec);
                // A failed completion lookup counts as incomplete, and only then is its FromTime
                // read.
                if (!isCompleted.GetValueOrDefault(false))
                {
                    var fromTimeResult = _raceDataService.GetSetupFromTime(dataSpec);
                    var fromTime = fromTimeResult.GetValueOrDefault(null);
                    if (!string.IsNullOrEmpty(fromTime))
                    {
                        resumeFromTime = fromTime;
                        break;
                    }
                }
            }

            // Incomplete specs with no stored start time cannot be resumed, so the flag is cleared
            // and a normal initial setup with the year dialog runs.
            if (string.IsNullOrEmpty(resumeFromTime))
            {
                Log.Warning("再開情報 (SetupFromTime) が見つかりません。通常のセットアップを実行します。");
                IsSetupIncomplete = false;
                // If that setup is cancelled, PerformInitialSetupAsync sets IsSetupIncomplete back
                // to true.
                await PerformInitialSetupAsync(false, false);
                return;
            }

            // 年を抽出
            int startYear = 2000;
            // Falls back to the default year when the first four characters do not parse. Only the
            // status text uses this value.
            if (resumeFromTime.Length >= 4 && int.TryParse(resumeFromTime.Substring(0, 4), out var year))
            {
                startYear = year;
            }

            // From here the flow matches ExecuteSetupCoreAsync: set the flag, create the progress
            // view model, run the work off-thread, show the dialog.
            IsSyncing = true;
            StatusMessage = $"セットアップを継続します（{startYear}年～）...";
            AppendSyncLog($"セットアップ継続: {resumeFromTime}から同期を再開します");
            Log.Information("セットアップを継続: FromTime={FromTime}", resumeFromTime);

            // A new progress view model for this run only. It is disposed in the finally block.
            var progressViewModel = _progressViewModelFactory();
            progressViewModel.Title = "セットアップ継続";

            try
            {
                // No start time is passed because the coordinator reads each spec's saved
                // SetupFromTime itself.
                var syncTask = Task.Run(() => ExecuteResumeViaCoordinatorAsync(progressViewModel));

                try
                {
                    // Without a dialog the task is still awaited below. Nothing is shown while it
                    // runs.
                    if (_userInteraction is not null)
                    await _userInteraction.ShowProgressDialogAsync(progressViewModel);
                }
                catch (Exception dialogEx)
                {
                    Log.Error(dialogEx, "進捗ダイアログ表示中にエラーが発生しました");
                }

                // Same result shape as setup, so the same success, cancelled and failed branches
                // follow.
                var (success, count, errorCode, isCancelled) = await syncTask;

                if (success)
                {
                    // The only place a resume clears the incomplete flag.
                    IsSetupIncomplete = false;
                    AppendSyncLog($"セットアップ継続完了: {count}件のレコードを処理しました");
                    StatusMessage = $"セットアップ完了: {count}件";
                    RefreshDataSpecMetadata();
                    SyncCompleted?.Invoke();
                    _userInteraction?.ShowMessage($"セットアップ完了: {count}件のレコードを処理しました", "セットアップ完了");
                }
                else if (isCancelled || progressViewModel.WasCancelled)
                {
                    // IsSetupIncomplete is left as it was, so the button still offers to continue.
                    StatusMessage = "セットアップ継続がキャンセルされました。";
                    AppendSyncLog("セットアップ継続がキャンセルされました");
                    _userInteraction?.ShowMessage("セットアップ継続がキャンセルされました。", "キャンセル");
                }
                else
                {
                    // Same reporting order as setup: maintenance first, then guidance, then
                    // generic text. The incomplete flag is not changed on failure here.
                    if (!ReportMaintenanceIfActive() &&
                        !(await ReportJvLinkGuidanceAsync(errorCode, operationName).ConfigureAwait(true)))
                    {
                        AppendSyncLog($"{operationName}に失敗しました");
                        StatusMessage = "セットアップ失敗";
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike setup, an exception here does not change IsSetupIncomplete.
                Log.Error(ex, "セットアップ継続中にエラーが発生しました");
                AppendSyncLog($"{operationName}に失敗しました。\n\n{JvLinkErrorGuidance.GetFailureMessage()}");
                StatusMessage = "セットアップエラー";
            }
            finally
            {
                // Dispose and the IsSyncing reset run on every path, so the button becomes usable
                // again.
                progressViewModel.Dispose();
                IsSyncing = false;
            }
        }

        #endregion

        #region 差分同期

        /// <summary>
        /// 差分同期を実行（JVOpen のみヘルパーでオフスレッド実行）
        /// </summary>
        private async Task PerformDifferentialSyncAsync()
        {
            // Set outside the try block. Nothing between here and the try is expected to throw.
            IsSyncing = true;
            StatusMessage = "差分同期中...";
            AppendSyncLog("差分同期を開始します");

            // A new progress view model for this run only. It is disposed in the finally block.
            var progressViewModel = _progressViewModelFactory();
            progressViewModel.Title = "差分同期";

            try
            {
                // The operation name passed here becomes the prefix of the per-spec status lines
                // in the dialog.
                var syncTask = Task.Run(() =>
                    ExecuteMultiDataSpecDifferentialSyncAsync(progressViewModel, "差分同期"));

                try
                {
                    // Without a dialog the sync still runs and is awaited below.
                    if (_userInteraction is not null)
                        await _userInteraction.ShowProgressDialogAsync(progressViewModel);
                }
                catch (Exception dialogEx)
                {
                    Log.Error(dialogEx, "進捗ダイアログ表示中にエラーが発生しました");
                }

                // The fourth element is the WIN5 prefetch result rather than a cancellation flag,
                // so cancellation is detected through the progress view model.
                var (success, count, errorCode, win5Result) = await syncTask;

                if (success)
                {
                    // Metadata refresh and SyncCompleted happen on every success, before the
                    // maintenance and WIN5 outcomes decide which message to show.
                    RefreshDataSpecMetadata();
                    SyncCompleted?.Invoke();

                    // メンテナンス中はWIN5プリフェッチの結果如何によらずメンテナンス中表示を
                    // 優先する（メンテナンス起因のエラーをユーザー案内エラーにすり替えない）。
                    if (_maintenanceState?.IsUnderMaintenance == true)
                    {
                        // Tells apart maintenance that the WIN5 responses themselves detected from
                        // maintenance that was already in effect or was set by another response.
                        if (win5Result.MaintenanceDetectedByWin5)
                        {
                            // No completion dialog is shown in the maintenance case. Only the log
                            // and the status record the outcome.
                            AppendSyncLog($"差分同期は完了しました ({count}件) が、速報WIN5データの先読みはサーバーメンテナンス中のため取得できませんでした");
                            // メンテナンス以外に先行して検知していたガイダンス対象エラーは、
                            // 原因の切り分けのためにログ欄へ補足する。
                            if (win5Result.GuidanceErrorCode.HasValue &&
                                win5Result.GuidanceErrorCode.Value != ErrorCodes.MaintenanceDetected &&
                                JvLinkErrorGuidance.TryGetUserMessage(win5Result.GuidanceErrorCode.Value, out var guidanceMessage))
                            {
                                // A guidance code recorded before maintenance was seen is shown
                                // alongside, provided it has a user message and is not the
                                // maintenance code itself.
                                AppendSyncLog($"速報WIN5先読みで先行して検知したエラー: {guidanceMessage}");
                            }
                        }
                        else
                        {
                            AppendSyncLog($"差分同期は完了しました ({count}件)。現在、サーバーメンテナンス中です");
                        }
                        // Returns before the normal completion dialog, so the maintenance status
                        // is the last status written.
                        StatusMessage = "メンテナンス中";
                        return;
                    }

                    // 速報WIN5データの取得エラーは差分同期の成功を覆さず、利用者へは案内のみにする。
                    if (await ReportJvLinkGuidanceAsync(win5Result.GuidanceErrorCode, "速報WIN5データの先読み").ConfigureAwait(true))
                    {
                        // The guidance call already set the status and showed the dialog, so only
                        // a log line is added and the success dialog is skipped.
                        AppendSyncLog($"差分同期は完了しました ({count}件) が、速報データを取得できませんでした");
                        return;
                    }

                    // Reached only when there is no maintenance and no WIN5 guidance code.
                    AppendSyncLog($"差分同期完了: {count}件のレコードを処理しました");
                    StatusMessage = $"同期完了: {count}件";
                    _userInteraction?.ShowMessage($"差分同期完了: {count}件のレコードを処理しました", "同期完了");
                }
                else if (progressViewModel.WasCancelled)
                {
                    // A cancelled differential sync shows no dialog, only a log line and a status.
                    AppendSyncLog("差分同期がキャンセルされました");
                    StatusMessage = "同期キャンセル";
                }
                else
                {
                    // Same reporting order as setup: maintenance, then guidance for the failing
                    // spec's code, then generic text.
                    if (!ReportMaintenanceIfActive() &&
                        !(await ReportJvLinkGuidanceAsync(errorCode, "差分同期").ConfigureAwait(true)))
                    {
                        AppendSyncLog("差分同期に失敗しました");
                        StatusMessage = "同期失敗";
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the worker task, including a failure to open the session, end up
                // here.
                Log.Error(ex, "差分同期中にエラーが発生しました");
                AppendSyncLog($"差分同期に失敗しました。\n\n{JvLinkErrorGuidance.GetFailureMessage()}");
                StatusMessage = "同期エラー";
            }
            finally
            {
                // Dispose and the IsSyncing reset run after every outcome.
                progressViewModel.Dispose();
                IsSyncing = false;
            }
        }

        #endregion

        #region JV-Link実行


        /// <summary>
        /// セットアップ（コーディネータ委譲）: 選択されたモードでコーディネータへ全 SetupSpec を渡す。
        /// </summary>
        private Task<(bool success, int count, int? errorCode, bool isCancelled)> ExecuteMultiDataSpecSetupAsync(
            ProgressWindowViewModel progressViewModel,
            string fromTime,
            string operationType,
            bool forceReSetup = false,
            bool isRebuild = false)
        {
            // Rebuild takes precedence over forced re-setup, which takes precedence over initial
            // setup. For example, isRebuild true with forceReSetup true gives Rebuild.
            var mode = isRebuild ? SetupMode.Rebuild : forceReSetup ? SetupMode.ForceReSetup : SetupMode.Initial;
            // Every SetupSpec and the same fromTime go to the coordinator in one request. The
            // RunCoordinatorAsync wrapper handles progress, cancellation and mapping the result.
            return RunCoordinatorAsync(progressViewModel, operationType,
                (progress, ct) => _coordinator.ExecuteSetupAsync(
                    new SetupRequest(CoordinatorSpecs, fromTime, mode, 4), progress, ct));
        }

        /// <summary>
        /// セットアップ継続（コーディネータ委譲）: 各バケットの SetupFromTime から再開する。
        /// </summary>
        private Task<(bool success, int count, int? errorCode, bool isCancelled)> ExecuteResumeViaCoordinatorAsync(
            ProgressWindowViewModel progressViewModel)
            => RunCoordinatorAsync(progressViewModel, "セットアップ継続",
                (progress, ct) => _coordinator.ExecuteResumeAsync(CoordinatorSpecs, progress, ct));

        /// <summary>コーディネータ実行結果を現状のオーケストレーション契約へ写像する共通ラッパー。</summary>
        private async Task<(bool success, int count, int? errorCode, bool isCancelled)> RunCoordinatorAsync(
            ProgressWindowViewModel progressViewModel,
            string operationType,
            Func<IProgress<JvLinkWrapper.Protocol.Messages.ProgressUpdate>, CancellationToken, Task<SetupExecutionResult>> run)
        {
            // Logged before the coordinator starts, so the log shows the start even if the run
            // throws.
            Log.Information("{OperationType} 開始", operationType);

            // Every coordinator progress update is forwarded to the dialog's view model.
            var progressHandler = new SynchronousProgress<JvLinkWrapper.Protocol.Messages.ProgressUpdate>(
                p => progressViewModel.UpdateProgress(p));

            // The token comes from the progress view model, so cancelling in the dialog reaches
            // the coordinator and the JV-Link calls.
            var cancellationToken = progressViewModel.CancellationToken;

            try
            {
                // ConfigureAwait(false) is used because this already runs inside Task.Run and does
                // not need the UI context to continue.
                var result = await run(progressHandler, cancellationToken).ConfigureAwait(false);

                // A run that is not cancelled ends in JV-Link's answer: the failing spec's code, or success.
                if (!result.IsCancelled) _maintenanceBridge?.ReportResponseCode(result.ErrorCode ?? 0);
                // A completed run reports its code, or 0 when there is no error code, which by the
                // bridge's contract clears maintenance on a normal answer. A cancelled run reports
                // nothing, so a cancel neither sets nor clears maintenance.
                progressViewModel.NotifyCompleted(result.IsSuccess);
                // The result is reduced to the tuple the callers destructure: success, total
                // count, error code, cancelled.
                return (result.IsSuccess, result.TotalCount, result.ErrorCode, result.IsCancelled);
            }
            catch (Exception)
            {
                // Marks the dialog as failed before rethrowing, so the dialog is told the run
                // ended and the caller's catch does the logging.
                progressViewModel.NotifyCompleted(false);
                throw;
            }
        }

        /// <summary>
        /// 全DataSpec差分同期を実行
        /// </summary>
        /// <returns>(成功, 件数, ErrorCode (失敗時のみ), 速報WIN5先読み結果)</returns>
        private async Task<(bool success, int count, int? errorCode, Win5PrefetchResult win5Result)> ExecuteMultiDataSpecDifferentialSyncAsync(
            ProgressWindowViewModel progressViewModel,
            string operationType)
        {
            // Filled from the session's Completed event. The returned success flag and count come
            // from this event, not from the per-spec results.
            SyncCompletion? completion = null;
            // Stays null unless a spec's SyncAsync returns a failure. A timestamp failure also
            // leaves it null.
            int? failureErrorCode = null;
            // The default value means no guidance code and no maintenance flag. It is kept when
            // any spec fails, because the prefetch runs only after every spec succeeds.
            var win5Result = default(Win5PrefetchResult);

            var progressHandler = new SynchronousProgress<JvLinkWrapper.Protocol.Messages.ProgressUpdate>(
                p => progressViewModel.UpdateProgress(p));
            // Wraps the progress handler with the spec list, so each BeginSpec index maps to one
            // DataSpec in this loop's order.
            var sessionProgress = new SpecProgressReporter(progressHandler, SetupDataSpecs);

            SyncSession session;
            try
            {
                // If opening the session fails, the dialog is marked failed and the exception goes
                // to PerformDifferentialSyncAsync's catch block.
                session = _raceDataService.BeginSyncSession(sessionProgress);
            }
            catch (Exception)
            {
                progressViewModel.NotifyCompleted(false);
                throw;
            }

            try
            {
                bool allSuccess = true;
                // Disposes the session when the block ends, whether the loop finished, broke out
                // early or was cancelled.
                await using (session)
                {
                    // Subscribed before any sync call, so the completion raised by
                    // session.Complete is captured and the dialog is marked done.
                    session.Completed += (_, c) =>
                    {
                        completion = c;
                        progressViewModel.NotifyCompleted(c.IsSuccess);
                    };

                    // Advanced for every spec, including skipped ones, so progress indices stay
                    // aligned with SetupDataSpecs.
                    int diffIndex = 0;
                    foreach (var dataSpec in SetupDataSpecs)
                    {
                        sessionProgress.BeginSpec(diffIndex++);

                        var lastFileTimestampResult = _raceDataService.GetLastFileTimestamp(dataSpec);
                        // A failed timestamp lookup ends the whole loop as a failure with no
                        // JV-Link code, so no guidance is shown for it.
                        if (!lastFileTimestampResult.IsSuccess)
                        {
                            Log.Warning("{DataSpec}のLastFileTimestamp取得に失敗しました: {ErrorMessage}", dataSpec, lastFileTimestampResult.ErrorMessage);
                            allSuccess = false;
                            break;
                        }

                        // TOKU always uses its fixed window. Every other spec resumes from its
                        // stored last file timestamp.
                        var baseFromTime = ResolveDifferentialFromTime(dataSpec, lastFileTimestampResult.Value);
                        // An empty start time means the spec has no timestamp yet. It is skipped
                        // and does not count as a failure, so allSuccess stays true.
                        if (string.IsNullOrEmpty(baseFromTime))
                        {
                            Log.Warning("{DataSpec}のLastFileTimestampが取得できないためスキップ", dataSpec);
                            continue;
                        }

                        // Falls back to the raw DataSpec key when no display name is registered.
                        var displayName = JvDataDisplayNames.TryGetDataSpecName(dataSpec, out var resolvedName) ? resolvedName : dataSpec;
                        progressViewModel.SetStatus($"{operationType}中: {displayName}");

                        // 差分同期は SyncOptions で DataSpec/Option を指定して SyncSession に委譲する。
                        // 処理済み件数は Completed で受ける。
                        var syncResult = await session.SyncAsync(
                            DataSpecToJvDataSpec[dataSpec],
                            BuildSyncOptions(dataSpec, baseFromTime, NormalDataOption),
                            progressViewModel.CancellationToken);
                        // Every spec's response code goes to the bridge, success or failure, so a
                        // maintenance code sets the maintenance state and a normal code clears it.
                        _maintenanceBridge?.ReportResponseCode(syncResult.ErrorCode);

                        // The first failing spec stops the loop. Later specs are not synced and
                        // the prefetch and Complete are skipped.
                        if (!syncResult.Success)
                        {
                            Log.Warning("{DataSpec}の差分同期に失敗しました: ErrorCode={ErrorCode}, Error={Error}",
                                dataSpec, syncResult.ErrorCode, syncResult.ErrorMessage);
                            failureErrorCode = syncResult.ErrorCode;
                            allSuccess = false;
                            break;
                        }

                        // Per-spec counts appear only in the log. The returned total comes from
                        // the completion event.
                        Log.Information("{DataSpec}({DisplayName})の差分同期完了: {Count}件", dataSpec, displayName, syncResult.SyncedCount);
                    }

                    // 速報WIN5は差分同期ループの後、全 DataSpec が成功した場合のみ先読みする。
                    if (allSuccess)
                    {
                        // Runs only after every spec succeeded, and before Complete, so the
                        // prefetch happens while the session is still open.
                        win5Result = await SyncRealtimeWin5ForUpcomingDaysResultAsync();
                        // Raises Completed, which fills completion and marks the dialog
                        // successful.
                        session.Complete();
                    }
                }

                // The success flag and total count come from the captured completion.
                // failureErrorCode is passed along so the caller can show guidance.
                return (completion!.IsSuccess, completion.SyncedCount, failureErrorCode, win5Result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns no error code and the default WIN5 result. The caller then
                // recognises the cancel through WasCancelled.
                return (false, completion?.SyncedCount ?? 0, null, default);
            }
        }

        /// <summary>差分 SyncOptions を組み立てる。</summary>
        private static SyncOptions BuildSyncOptions(string dataSpec, string fromTime, int option)
        {
            // The third argument is always null. The record filter is the Race spec's list, and is
            // null for specs built without one.
            return new SyncOptions(
                fromTime,
                option,
                null,
                IncludedRecordSpecsByDataSpec.TryGetValue(dataSpec, out var includedSpecs) ? includedSpecs : null);
        }

        /// <summary>差分の LastFileTimestamp は TOKU では使わず TokuNormalDataFromTime に集約する。</summary>
        internal static string ResolveDifferentialFromTime(string dataSpec, string? lastFileTimestamp)
            => string.Equals(dataSpec, TokuDataSpec, StringComparison.Ordinal)
                ? TokuNormalDataFromTime
                : lastFileTimestamp ?? string.Empty;

        /// <summary>
        /// サーバーメンテナンス中なら中断ログを記録し、継続不能として true を返す。
        /// </summary>
        private bool ReportMaintenanceIfActive()
        {
            // A missing state object or no active maintenance returns false, so the caller
            // continues with its own guidance or failure reporting.
            if (_maintenanceState?.IsUnderMaintenance != true) return false;

            AppendSyncLog("サーバーメンテナンス中のため同期を中断しました。メンテナンス終了後に再度お試しください。");
            // The caller skips its own failure message when this returns true, so this status
            // stays.
            StatusMessage = "メンテナンス中";
            return true;
        }

        /// <summary>
        /// ユーザーが案内に従って対処できる JV-Link エラー（認証失敗・ペアレントキー不正・プロキシ/jvlink.ini 設定不備など）の場合、
        /// 利用者へガイド表示し、ログ画面とステータスに同じ内容を残した上で true を返す。
        /// ガイド対象外・正常時は false（呼び出し側の既存ログ・ステータス出力に委ねる）。
        /// </summary>
        private async Task<bool> ReportJvLinkGuidanceAsync(int? errorCode, string operationName)
        {
            // Two gates apply: the code must be one that needs user guidance, and a user message
            // must exist for it. Anything else returns false and the caller writes its own text.
            if (errorCode is null || !ErrorCodes.RequiresUserGuidance(errorCode.Value)) return false;
            if (!JvLinkErrorGuidance.TryGetUserMessage(errorCode.Value, out var message)) return false;

            // メンテナンス(-504)は意図的な同期中断であり JV-Link エラーではないため、
            // ログも失敗ではなくメンテナンスによる中断として記録する。
            if (errorCode.Value == ErrorCodes.MaintenanceDetected)
            {
                // The maintenance code is logged at Information level, not as a failure, even
                // though it still shows the guidance text below.
                Log.Information("{OperationName}をメンテナンスで中断しました: ErrorCode={ErrorCode}", operationName, errorCode.Value);
            }
            else
            {
                Log.Warning("{OperationName}が JV-Link エラーで失敗しました: ErrorCode={ErrorCode}", operationName, errorCode.Value);
            }
            AppendSyncLog(message);
            // Disk full gets an operation-specific status. Every other guided code shares one
            // generic status line.
            StatusMessage = errorCode.Value == DiskFullErrorCode
                ? $"{operationName}を中断しました（ディスクの空き容量不足）。"
                : "JRA-VAN のデータを取得できません";

            if (_userInteraction is not null)
            {
                // The caption follows the same split as the status: a capacity caption for disk
                // full, a general data-retrieval caption otherwise.
                var guidanceCaption = errorCode.Value == DiskFullErrorCode
                    ? $"{operationName}の容量不足"
                    : "JRA-VAN データ取得について";
                // The message is still logged and the status still set when no dialog is
                // available. Only the popup is skipped.
                await _userInteraction.ShowJvLinkErrorAsync(errorCode, message, guidanceCaption).ConfigureAwait(true);
            }

            // True tells the caller that this method has already written the status and the log.
            return true;
        }

        /// <summary>先読み結果のうちガイド対象の ErrorCode だけを返すラッパー。</summary>
        internal async Task<int?> SyncRealtimeWin5ForUpcomingDaysAsync()
            => (await SyncRealtimeWin5ForUpcomingDaysResultAsync()).GuidanceErrorCode;

        /// <summary>
        /// 前日から7日後までの9日分の速報WIN5データを取得する。
        /// エラーは差分同期の成功を覆さず案内のみにする。
        /// </summary>
        /// <returns>先読み結果（最初に検知したガイド対象エラーと、速報WIN5 側でのメンテナンス検知有無）。</returns>
        private async Task<Win5PrefetchResult> SyncRealtimeWin5ForUpcomingDaysResultAsync()
        {
            // When maintenance is already active, no WIN5 request is made, and the default result
            // carries no code and no maintenance flag.
            if (_maintenanceState?.IsUnderMaintenance == true)
            {
                Log.Debug("サーバーメンテナンス中のため速報WIN5先読み(9日)をスキップします");
                return default;
            }

            // 取得対象日: 前日・当日 ＋ 翌日〜7日後（合計9日）
            var today = DateTime.Today;
            // The range runs from the day before today to seven days after, inclusive, which is
            // nine dates in local time.
            var startDate = today.AddDays(-1); // 前日
            var endDate = today.AddDays(7);

            // Records only the first guided code, so a later different code cannot replace the one
            // shown to the user.
            int? firstGuidanceErrorCode = null;
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                // Each local date is turned into the key string RaceIdHelper uses for race IDs.
                var dateKey = RaceIdHelper.ToDateKeyString(date);
                try
                {
                    var result = await _raceDataService.SyncRealtimeWin5Async(dateKey);
                    // A failed service result skips the date silently. Nothing is reported to the
                    // bridge or recorded as guidance.
                    if (!result.IsSuccess)
                    {
                        continue;
                    }

                    // The service reported success, so Value is treated as present.
                    var value = result.Value!;
                    // Every WIN5 response code goes to the bridge, so a maintenance code here can
                    // set the maintenance state checked below.
                    _maintenanceBridge?.ReportResponseCode(value.ErrorCode);
                    if (value.Success)
                    {
                        Log.Information("速報WIN5データ取得成功: {DateKey}", dateKey);
                        // 取得成功後にメンテナンスが検知された場合は先読みを打ち切る。
                        if (_maintenanceState?.IsUnderMaintenance == true)
                        {
                            // Maintenance that becomes active after a successful fetch stops the
                            // prefetch. The flag stays false because this response was not itself
                            // the maintenance code.
                            return new Win5PrefetchResult(firstGuidanceErrorCode, MaintenanceDetectedByWin5: false);
                        }
                        continue;
                    }

                    // 最初に検知した対処可能エラーだけを記録し、後続のコードで上書きしない。
                    if (firstGuidanceErrorCode is null && ErrorCodes.RequiresUserGuidance(value.ErrorCode))
                    {
                        // Only codes that need user guidance are kept. Other failure codes may
                        // still stop the loop below.
                        firstGuidanceErrorCode = value.ErrorCode;
                    }

                    if (_maintenanceState?.IsUnderMaintenance == true)
                    {
                        Log.Debug("サーバーメンテナンス検知のため速報WIN5先読みを打ち切ります: DateKey={DateKey}", dateKey);
                        // Returns the earlier guidance code if there is one, otherwise the
                        // maintenance code. The flag is true only when this response's own code
                        // was the maintenance code.
                        return new Win5PrefetchResult(firstGuidanceErrorCode ?? ErrorCodes.MaintenanceDetected, MaintenanceDetectedByWin5: value.ErrorCode == ErrorCodes.MaintenanceDetected);
                    }

                    // A blocking error ends the prefetch, and the first guided code takes priority
                    // over this one as the reported code.
                    if (ErrorCodes.IsSyncBlockingError(value.ErrorCode))
                    {
                        Log.Warning("速報WIN5先読みを打ち切りました: DateKey={DateKey}, ErrorCode={ErrorCode}", dateKey, value.ErrorCode);
                        // The flag is false because the stop was caused by a blocking error, not
                        // by maintenance.
                        return new Win5PrefetchResult(firstGuidanceErrorCode ?? value.ErrorCode, MaintenanceDetectedByWin5: false);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions for one date are logged at Debug level and the loop moves on to
                    // the next date.
                    Log.Debug(ex, "速報WIN5データ取得失敗（無視）: {DateKey}", dateKey);
                }
            }

            // All nine dates were tried. The result carries the first guided code or null, and
            // never the maintenance flag.
            return new Win5PrefetchResult(firstGuidanceErrorCode, MaintenanceDetectedByWin5: false);
        }

        #endregion

        #region SyncStatus

        /// <summary>
        /// 起動時の同期状況確認
        /// </summary>
        public async Task CheckSyncStatusAsync()
        {
            // Runs at startup. Unlike the sync operations it does not set IsSyncing.
            StatusMessage = "同期状況を確認中...";
            AppendSyncLog("同期状況を確認しています...");

            // Any exception from the service lookups is caught below and shown as a status error.
            try
            {
                // DataSpec情報を読み込む
                RefreshDataSpecMetadata();

                // 各DataSpecのセットアップ完了状態を確認
                var incompleteDataSpecs = new List<string>();
                var hasInterruptedSetup = false;

                foreach (var dataSpec in SetupDataSpecs)
                {
                    // Failed lookups become false or null, so an unreadable spec counts as
                    // incomplete and as not interrupted.
                    var isCompleted = _raceDataService.IsSetupCompleted(dataSpec).GetValueOrDefault(false);
                    var lastFileTimestamp = _raceDataService.GetLastFileTimestamp(dataSpec).GetValueOrDefault(null);
                    var setupFromTime = _raceDataService.GetSetupFromTime(dataSpec).GetValueOrDefault(null);

                    if (isCompleted)
                    {
                        // 完了済みの場合は詳細情報を表示
                        var displayName = JvLinkWrapper.Contracts.Utils.JvDataDisplayNames.TryGetDataSpecName(dataSpec, out var resolvedName) ? resolvedName : dataSpec;
                        // Only completed specs get a log line.
                        AppendSyncLog($"{dataSpec}({displayName})セットアップ完了済み (最終: {lastFileTimestamp})");
                    }
                    else
                    {
                        // Incomplete specs are collected for the summary log line and for deciding
                        // between resume and initial setup.
                        incompleteDataSpecs.Add(dataSpec);
                        // SetupFromTimeが存在する場合は中断中
                        if (!string.IsNullOrEmpty(setupFromTime))
                        {
                            // One incomplete spec with a stored start time is enough to treat the
                            // whole setup as interrupted.
                            hasInterruptedSetup = true;
                        }
                    }
                }

                // 状態を総合判定
                if (incompleteDataSpecs.Count == 0)
                {
                    // 全DataSpec完了 → 差分同期状態
                    IsSetupIncomplete = false;
                    // All specs complete means differential sync mode. The status still warns if
                    // JV-Link is unavailable.
                    StatusMessage = IsJvLinkAvailable ? "準備完了" : JvLinkUnavailableStatus;
                }
                else if (hasInterruptedSetup)
                {
                    // 中断中のセットアップあり
                    AppendSyncLog($"セットアップ中断 (未完了: {string.Join(", ", incompleteDataSpecs)})");
                    IsSetupIncomplete = true;
                    // The flag is set even when JV-Link is unavailable. Only the status text
                    // changes, because SyncDataAsync checks availability before resuming.
                    StatusMessage = IsJvLinkAvailable
                        ? "セットアップが中断されています。「セットアップ継続」ボタンをクリックして再開してください。"
                        : JvLinkUnavailableStatus;
                    Log.Information("セットアップが中断されています。未完了DataSpec: {IncompleteDataSpecs}", string.Join(", ", incompleteDataSpecs));
                }
                else if (!IsJvLinkAvailable)
                {
                    // JV-Link 非初期化では初回セットアップへ自動起動しない
                    AppendSyncLog("データ未同期です (JV-Link を初期化できなかったため、初回セットアップは行えません)");
                    // With no data and no JV-Link, setup is not started automatically, and
                    // IsSetupIncomplete stays false so the button does not offer to continue.
                    StatusMessage = JvLinkUnavailableStatus;
                    IsSetupIncomplete = false;
                    Log.Warning("JV-Link が初期化されていないため初回セットアップの自動起動をスキップしました (#2230)");
                }
                else
                {
                    // 初回起動（未セットアップ）
                    AppendSyncLog("データ未同期 → 初回セットアップを開始します");
                    IsSetupIncomplete = false;
                    // Returns early so SyncCompleted below is not raised; the setup path raises
                    // its own on success.
                    await PerformInitialSetupAsync(false, false);
                    return;
                }

                // Raised after every status outcome except automatic initial setup, so the view
                // reloads whatever data is already stored.
                SyncCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                // A failure here leaves IsSetupIncomplete as it was.
                Log.Error(ex, "同期状況の確認中にエラーが発生しました");
                AppendSyncLog($"同期状況の確認に失敗しました。\n\n{JvLinkErrorGuidance.GetFailureMessage()}");
                StatusMessage = "エラー";
            }
        }

        #endregion

        #region ヘルパーメソッド

        /// <summary>
        /// 同期ログにメッセージを追加
        /// </summary>
        public void AppendSyncLog(string message)
        {
            // Uses local time formatted as hours, minutes and seconds, with no date.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            // Each call adds one line ending in a newline and raises PropertyChanged for the whole
            // string.
            SyncLog += $"[{timestamp}] {message}\n";
        }

        /// <summary>
        /// DataSpec情報を更新
        /// </summary>
        public void RefreshDataSpecMetadata()
        {
            try
            {
                // Cleared before the fetch, so a failed fetch leaves the list empty rather than
                // stale.
                DataSpecMetadataList.Clear();
                var result = _raceDataService.GetAllDataSpecMetadata();
                // A failed result or a null value leaves both display strings at their
                // placeholder.
                if (result.IsSuccess && result.Value != null)
                {
                    foreach (var metadata in result.Value)
                    {
                        DataSpecMetadataList.Add(metadata);
                    }

                    // 最終同期日時を決定
                    DateTime? latestSync = null;
                    foreach (var m in result.Value)
                    {
                        // Entries at DateTime.MinValue count as never synced and are left out of
                        // the latest time.
                        if (m.LastSyncedAt > DateTime.MinValue)
                        {
                            if (!latestSync.HasValue || m.LastSyncedAt > latestSync.Value)
                            {
                                latestSync = m.LastSyncedAt;
                            }
                        }
                    }

                    // Shows the never-synced text when every entry was at MinValue or the list was
                    // empty.
                    LastSyncTimeDisplay = latestSync.HasValue
                        ? latestSync.Value.ToString("yyyy/MM/dd HH:mm:ss")
                        : "未同期";

                    // Counts the metadata entries returned, not records.
                    DataCountDisplay = $"{result.Value.Count} DataSpec";
                }
                else
                {
                    LastSyncTimeDisplay = "---";
                    DataCountDisplay = "---";
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning. Both display strings change to an error placeholder and the
                // exception is not rethrown.
                Log.Warning(ex, "DataSpecMetadataの読み込みに失敗しました");
                LastSyncTimeDisplay = "エラー";
                DataCountDisplay = "エラー";
            }
        }

        /// <summary>
        /// Adapts IRaceDataService's synchronous, result-wrapped lookups to the async interfaces
        /// the coordinator expects. Saves, resets and rebuilds go straight through.
        /// </summary>
        private sealed class RaceDataServiceCoordinatorAdapter : ISyncSessionFactory, ISetupStateStore
        {
            private readonly IRaceDataService _svc;
            public RaceDataServiceCoordinatorAdapter(IRaceDataService svc) => _svc = svc;

            public SyncSession BeginSyncSession(IProgress<JvLinkWrapper.Protocol.Messages.ProgressUpdate>? progress = null)
                => _svc.BeginSyncSession(progress);

            /// <summary>
            /// Wraps the synchronous lookup in a completed task. A failed result gives false, and
            /// the cancellation token is not used.
            /// </summary>
            public Task<bool> IsSetupCompletedAsync(string dataSpec, CancellationToken ct = default)
                => Task.FromResult(_svc.IsSetupCompleted(dataSpec).GetValueOrDefault(false));

            /// <summary>
            /// A failed lookup gives null. The resume logic then treats that spec as having no
            /// saved start time.
            /// </summary>
            public Task<string?> GetSetupFromTimeAsync(string dataSpec, CancellationToken ct = default)
                => Task.FromResult(_svc.GetSetupFromTime(dataSpec).GetValueOrDefault(null));

            public Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default)
                => _svc.SaveSetupFromTimeAsync(dataSpec, fromTime, ct);

            public Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
                => _svc.ResetSetupCompletedAsync(dataSpecs, setupFromTime, ct);

            public Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
                => _svc.RebuildAsync(dataSpecs, setupFromTime, ct);
        }
        #endregion
    }
}
