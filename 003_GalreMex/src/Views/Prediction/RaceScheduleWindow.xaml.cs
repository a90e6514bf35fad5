/*
 * Code-behind for a window that shows the race start order and bet suggestions, bound to its own
 * view model. Callers push new races, prediction results and staking settings through Update,
 * which starts the view model's asynchronous update without waiting. Any failure in that update is
 * logged rather than passed back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalreMex.Services.Staking;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using Serilog;

namespace GalreMex.Views.Prediction
{
    /// <summary>
    /// 発走順一覧および馬券提案を表示するウィンドウ Code-behind
    /// </summary>
    public partial class RaceScheduleWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Holds the same instance that is set as DataContext, so Update refreshes exactly what the
        /// bindings display.
        /// </summary>
        private readonly RaceScheduleWindowViewModel _viewModel;

        /// <summary>
        /// コンストラクタ 依存性注入によるViewModelのバインドを行います。
        /// </summary>
        /// <exception cref="ArgumentNullException">viewModel が null の場合</exception>
        public RaceScheduleWindow(RaceScheduleWindowViewModel viewModel)
        {
            // Checked before InitializeComponent, so a null argument fails before any XAML is
            // loaded.
            ArgumentNullException.ThrowIfNull(viewModel);

            InitializeComponent();

            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        /// <summary>
        /// 外部の状態変更（一括取得完了時など）に応じて、表示内容を最新データで同期します。
        /// </summary>
        public void Update(
            IReadOnlyList<RaceListItem> races,
            IReadOnlyList<PredictionResult> results,
            bool isStakingLocked,
            decimal bankroll,
            int fractionPercent,
            StakingThresholds thresholds,
            int? selectedDate = null)
        {
            // Discarding the task lets Update return right away; the display changes later, when
            // UpdateAsync finishes.
            _ = UpdateAsyncWithLogging(races, results, isStakingLocked, bankroll, fractionPercent, thresholds, selectedDate);
        }

        private async Task UpdateAsyncWithLogging(
            IReadOnlyList<RaceListItem> races,
            IReadOnlyList<PredictionResult> results,
            bool isStakingLocked,
            decimal bankroll,
            int fractionPercent,
            StakingThresholds thresholds,
            int? selectedDate)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so code after the await
                // can touch bound state.
                await _viewModel.UpdateAsync(races, results, isStakingLocked, bankroll, fractionPercent, thresholds, selectedDate).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Because the task is never awaited by anyone, catching here keeps an exception
                // from going unobserved, and it is logged instead.
                Log.Error(ex, "発走順一覧ウィンドウの更新に失敗しました");
            }
        }
    }
}
