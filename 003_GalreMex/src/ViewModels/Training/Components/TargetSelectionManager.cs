/*
 * Presents the training targets that fit a data granularity, tracks which one is selected, and
 * computes the selected file's positive-class ratio in the background for display. Changing the
 * selection cancels any pending ratio calculation, clears the ratio and the imbalance option, then
 * raises TargetSelected. CalculatePositiveClassRatioAsync reads the selected file on the calling
 * thread, runs the service on the thread pool, and writes results back through the dispatcher,
 * checking its cancellation token at each step. A new calculation, a selection change and Dispose
 * all cancel the one shared token source, so a late result from an earlier request is never
 * stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using GalreMex.Services.Training.DataPreparation;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components
{
    /// <summary>
    /// 学習対象選択コンポーネント
    /// </summary>
    /// <remarks>
    /// TargetSelectionManagerは以下の責任を持ちます：
    /// - データ粒度に応じた対象一覧の提供
    /// - 選択状態管理
    /// - 正例比率の計算（UnderSampling対応）
    /// </remarks>
    public partial class TargetSelectionManager : ObservableObject, ITargetSelectionManager, IDisposable
    {
        private readonly IDataPreparationService _dataPreparationService;
        private readonly IDispatcher _dispatcher;
        private readonly IOaiDataFileManager _dataFiles;
        /// <summary>
        /// Inclusive boundary shared by the display hint and the automatic default, so a ratio of
        /// exactly 0.30 counts as imbalanced in both places.
        /// </summary>
        private const double UnbalancedClassThreshold = 0.30; // 30%以下で有効化推奨
        /// <summary>
        /// Belongs to the latest calculation only; each new call cancels and disposes the previous
        /// source before replacing it.
        /// </summary>
        private CancellationTokenSource? _positiveClassRatioCalculationCts;

        public TargetSelectionManager(
            IDataPreparationService dataPreparationService,
            IDispatcher dispatcher,
            IOaiDataFileManager dataFiles)
        {
            _dataPreparationService = dataPreparationService ?? throw new ArgumentNullException(nameof(dataPreparationService));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _dataFiles = dataFiles ?? throw new ArgumentNullException(nameof(dataFiles));
        }

        /// <summary>学習対象一覧</summary>
        public ObservableCollection<TargetTypeItem> AvailableTargetTypes { get; } = new();

        /// <summary>
        /// The generated SelectedTargetType setter also raises HasSelectedTarget and calls
        /// OnSelectedTargetTypeChanged when the value differs.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelectedTarget))]
        private TargetTypeItem? _selectedTargetType;

        /// <summary>対象が選択されているか</summary>
        public bool HasSelectedTarget => SelectedTargetType != null;

        /// <summary>アンバランスクラス対応を使用するか</summary>
        [ObservableProperty]
        private bool _useUnbalancedClassHandling;

        /// <summary>正例比率（0.0～1.0、UI表示用）</summary>
        [ObservableProperty]
        private double? _positiveClassRatio;

        /// <summary>対象選択が変更されたときに発火するイベント</summary>
        public event EventHandler<TargetTypeItem>? TargetSelected;

        /// <summary>
        /// データ粒度に応じて対象一覧を更新
        /// </summary>
        /// <param name="granularity">データ粒度</param>
        public void UpdateAvailableTargetTypes(DataGranularity granularity)
        {
            AvailableTargetTypes.Clear();
            // Clearing first raises TargetSelected with null before the new list is offered, and
            // cancels any ratio calculation for the previous target.
            SelectedTargetType = null;

            if (granularity == DataGranularity.Horse)
            {
                // 馬単位: RankingScoreを先頭に表示
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.RankingScore, "順位スコア（ランキング）", "レース内相対順位を学習。確率合計100%"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.Ranking, "着順（回帰）", "着順を数値として予測"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.Top3Binary, "3着以内（二値分類）", "3着以内かどうかを予測"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.WinnerBinary, "勝ち馬（二値分類）", "1着かどうかを予測"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.Time, "走破タイム（回帰）", "走破タイムを予測"));
            }
            else
            {
                // レース単位
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.WinningUmaban, "勝ち馬番予測（多クラス分類）", "勝ち馬の馬番を予測"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.FavoriteWin, "1番人気勝利（二値分類）", "1番人気が勝つかどうか"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.TopFavoriteFinish, "上位人気決着（二値分類）", "上位人気で決着するか"));
                AvailableTargetTypes.Add(new TargetTypeItem(TargetType.HighDividend, "高配当レース（二値分類）", "高配当になるか"));
            }

            // 最初のアイテムを選択
            if (AvailableTargetTypes.Count > 0)
            {
                // Reselecting the first item triggers OnSelectedTargetTypeChanged again, so
                // subscribers receive the new default target (RankingScore for Horse,
                // WinningUmaban otherwise).
                SelectedTargetType = AvailableTargetTypes[0];
            }
        }

        /// <summary>アンバランスクラス対応オプションを表示するか</summary>
        public bool ShowUnbalancedClassHandling
        {
            get
            {
                if (SelectedTargetType == null) return false;
                // Only binary-classification targets have a positive class, so the option is
                // hidden for regression, ranking and multiclass targets.
                var taskType = TaskTypeHelper.GetTaskType(SelectedTargetType.TargetType);
                return taskType == TaskType.BinaryClassification;
            }
        }

        /// <summary>正例比率の表示文字列</summary>
        public string PositiveClassRatioDisplay
        {
            get
            {
                // A null ratio covers every case with no result: before any calculation, after a
                // selection change, or after a failed or cancelled one.
                if (PositiveClassRatio == null) return "（データ読み込み後に表示されます）";
                var percent = PositiveClassRatio.Value * 100;
                var recommendation = PositiveClassRatio.Value <= UnbalancedClassThreshold
                    ? "（30%以下のため有効化推奨）"
                    : "";
                // For example, 0.25 gives "25.0%" followed by the recommendation text; 0.45 gives
                // just "45.0%".
                return $"{percent:F1}%{recommendation}";
            }
        }

        /// <summary>
        /// 正例比率に基づいてクラス不均衡対応のデフォルト値を更新
        /// </summary>
        private void UpdateUnbalancedClassHandlingDefault()
        {
            // This only ever switches the option on; switching it off happens in
            // OnSelectedTargetTypeChanged, so a user's choice is overridden only right after a new
            // ratio arrives.
            if (PositiveClassRatio.HasValue &&
                PositiveClassRatio.Value <= UnbalancedClassThreshold)
            {
                // 30%以下の場合はデフォルトで有効化
                UseUnbalancedClassHandling = true;
                Log.Information("[TargetSelectionManager] 正例比率が{Ratio:P1}のため、クラス不均衡対応をデフォルトで有効化",
                    PositiveClassRatio.Value);
            }
        }

        /// <summary>
        /// 対象選択変更時の処理（ObservablePropertyの自動生成部分メソッドの実装）
        /// </summary>
        partial void OnSelectedTargetTypeChanged(TargetTypeItem? value)
        {
            // Cancelling here makes an in-flight calculation for the old target discard its result
            // instead of storing it against the new selection.
            _positiveClassRatioCalculationCts?.Cancel();
            // ShowUnbalancedClassHandling is computed rather than generated, so its change has to
            // be raised by hand.
            OnPropertyChanged(nameof(ShowUnbalancedClassHandling));
            PositiveClassRatio = null;
            UseUnbalancedClassHandling = false;
            // The state is reset before the event fires, so a handler that starts a new
            // calculation begins from a null ratio with the option off. Subscribers can receive
            // null here, for example when UpdateAvailableTargetTypes clears the selection.
            TargetSelected?.Invoke(this, value!);
        }

        /// <summary>
        /// 正例比率表示の変更を通知
        /// </summary>
        partial void OnPositiveClassRatioChanged(double? value)
        {
            // PositiveClassRatioDisplay is derived from the ratio, so bound views need this
            // notification to refresh the text.
            OnPropertyChanged(nameof(PositiveClassRatioDisplay));
        }
        /// <summary>
        /// 正例比率を計算（UI表示用）
        /// </summary>
        /// <remarks>
        /// <para>即座にUIスレッドから返り、バックグラウンドで計算を行います。</para>
        /// <para>計算完了後、UIスレッドで画面項目を更新します。</para>
        /// <para>計算処理に失敗しても画面は表示され続け、比率は「（データ読み込み後に表示されます）」が表示されます。</para>
        /// <para>例外が発生した場合はログ出力のみで、アプリケーションのクラッシュは発生しません。</para>
        /// </remarks>
        public Task CalculatePositiveClassRatioAsync(TargetType targetType)
        {
            // Public entry point that also applies the automatic imbalance default once the ratio
            // arrives.
            return CalculatePositiveClassRatioAsync(targetType, updateHandlingDefault: true);
        }

        /// <summary>
        /// Overload that lets the caller fetch the ratio without changing
        /// UseUnbalancedClassHandling by passing false.
        /// </summary>
        public async Task CalculatePositiveClassRatioAsync(TargetType targetType, bool updateHandlingDefault)
        {
            // 新しい計算が開始される前に、以前の計算をキャンセル
            _positiveClassRatioCalculationCts?.Cancel();
            _positiveClassRatioCalculationCts?.Dispose();
            _positiveClassRatioCalculationCts = new CancellationTokenSource();
            var cancellationToken = _positiveClassRatioCalculationCts.Token;

            try
            {
                // 呼び出し元（UIスレッド）で選択状態に依存する値を取得
                var selectedFile = _dataFiles.SelectedFile;
                // Without a selected file the method returns quietly and leaves the ratio as it
                // was.
                if (selectedFile?.FilePath == null)
                {
                    return;
                }

                Log.Debug("[TargetSelectionManager] 正例比率計算開始 - TargetType: {TargetType}", targetType);

                // バックグラウンドで正例比率を計算
                var result = await Task.Run(() =>
                    _dataPreparationService.CalculatePositiveClassRatioAsync(
                        selectedFile.FilePath, targetType, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);

                // キャンセルされていたら処理を終了
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (result.IsSuccess && result.Value != null)
                {
                    // 計算完了後、UIスレッドで画面項目を更新
                    _dispatcher.Invoke(() =>
                    {
                        // Checked again on the UI thread because a selection change may cancel the
                        // token after the earlier check but before this callback runs.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        PositiveClassRatio = result.Value;
                        if (updateHandlingDefault)
                        {
                            UpdateUnbalancedClassHandlingDefault();
                        }
                    });

                    Log.Information("[TargetSelectionManager] 正例比率計算完了 - 比率: {Ratio:P1}", result.Value);
                }
                else if (!result.IsSuccess)
                {
                    Log.Warning("[TargetSelectionManager] 正例比率計算失敗: {Error}", result.ErrorMessage);
                    // 失敗しても例外は発生させず、比率はnullのまま
                }
            }
            catch (OperationCanceledException)
            {
                // キャンセルされた場合は何もしない（正常なキャンセル）
            }
            catch (Exception ex)
            {
                // 予想外の例外を捕捉し、アプリケーションのクラッシュを防ぐ
                Log.Error(ex, "[TargetSelectionManager] 正例比率計算中にエラーが発生しました");
            }
        }

        /// <summary>
        /// リソースを解放
        /// </summary>
        public void Dispose()
        {
            _positiveClassRatioCalculationCts?.Cancel();
            // Setting the field to null afterwards turns any later null-conditional Cancel into a
            // no-op.
            _positiveClassRatioCalculationCts?.Dispose();
            _positiveClassRatioCalculationCts = null;
        }
    }
}
