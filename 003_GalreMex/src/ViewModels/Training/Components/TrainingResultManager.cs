/*
 * Holds the outcome of one training run in observable properties for display. UpdateFromResult
 * copies a TrainingResult into text and flags: the task-type flags, the parameter list, the
 * training time, and an overfitting warning computed from the train and validation primary
 * metrics. Clear resets all of these and then raises ResultCleared. Per-trial scores go to a graph
 * view model made by a factory; InitializeGraph must run before AddTrialResult or AddTrialResults,
 * or those calls do nothing. Dispose releases whichever graph is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components
{
    /// <summary>
    /// 学習結果の管理を担当するコンポーネント
    /// </summary>
    public partial class TrainingResultManager : ObservableObject, ITrainingResultManager
    {
        private readonly Func<string, TrainingGraphViewModel> _graphFactory;
        
        [ObservableProperty]
        private TrainingGraphViewModel _trainingGraph;
        
        [ObservableProperty]
        private bool _hasResult;
        
        [ObservableProperty]
        private TrainingResult? _lastResult;
        
        [ObservableProperty]
        private string _finalParametersDisplay = string.Empty;
        
        [ObservableProperty]
        private string _trainingTimeDisplay = string.Empty;
        
        [ObservableProperty]
        private bool _showOverfittingWarning;
        
        [ObservableProperty]
        private string _overfittingWarningMessage = string.Empty;
        
        // タスクタイプ表示用プロパティ
        [ObservableProperty]
        private bool _isBinaryClassification;
        
        [ObservableProperty]
        private bool _isRegression;
        
        [ObservableProperty]
        private bool _isRanking;
        
        public event EventHandler? ResultCleared;
        
        public TrainingResultManager(IThemeService? themeService = null, Func<string, TrainingGraphViewModel>? graphFactory = null)
        {
            // The default factory passes the metric name and the captured themeService, which may
            // be null, to each new graph.
            _graphFactory = graphFactory ?? (metric => new TrainingGraphViewModel(metric, themeService));
        }
        
        /// <summary>
        /// 学習結果から情報を更新
        /// </summary>
        public void UpdateFromResult(TrainingResult result)
        {
            LastResult = result;
            HasResult = true;
            // The first non-null metrics set in train, validation, test order supplies the task
            // type; the result's own TaskType is used only when all three are null.
            var taskType = result.TrainMetrics?.TaskType 
                ?? result.ValidationMetrics?.TaskType 
                ?? result.TestMetrics?.TaskType 
                ?? result.TaskType; // フォールバック
            // At most one of the three flags is true; any other task type leaves all three false.
            IsBinaryClassification = taskType == TaskType.BinaryClassification;
            IsRegression = taskType == TaskType.Regression;
            IsRanking = taskType == TaskType.Ranking;
            
            // 最適パラメータ表示
            FinalParametersDisplay = string.Join("\n", result.FinalParameters
                .Select(kv => $"  {kv.Key}: {kv.Value}"));
            
            // 過学習警告チェック
            UpdateOverfittingWarning(result.TrainMetrics, result.ValidationMetrics);
            
            // 学習時間
            TrainingTimeDisplay = $"{result.TrainingTime.TotalSeconds:F1} 秒";
        }
        
        /// <summary>
        /// 過学習警告を更新
        /// </summary>
        private void UpdateOverfittingWarning(EvaluationMetrics? train, EvaluationMetrics? val)
        {
            // The gap needs both sets, so a missing one clears any earlier warning instead of
            // leaving it shown.
            if (train == null || val == null)
            {
                ShowOverfittingWarning = false;
                OverfittingWarningMessage = string.Empty;
                return;
            }
            
            var trainScore = train.GetPrimaryMetric();
            var valScore = val.GetPrimaryMetric();
            // A higher primary metric counts as better here, so a negative gap never warns. With
            // train 0.95 and validation 0.82, the gap is 0.13, which passes the 0.10 test and
            // shows as "13.0%" under the P1 format; a gap of 0.07 gets the milder message.
            var gap = trainScore - valScore;
            
            // 過学習の判定基準
            if (gap > 0.10)
            {
                ShowOverfittingWarning = true;
                OverfittingWarningMessage = $"⚠️ 過学習の可能性（高）: 訓練スコア({trainScore:F4}) - 検証スコア({valScore:F4}) = {gap:P1}";
            }
            else if (gap > 0.05)
            {
                ShowOverfittingWarning = true;
                OverfittingWarningMessage = $"⚠️ 過学習の可能性: 訓練スコア({trainScore:F4}) - 検証スコア({valScore:F4}) = {gap:P1}";
            }
            else
            {
                ShowOverfittingWarning = false;
                OverfittingWarningMessage = string.Empty;
            }
        }
        
        /// <summary>
        /// グラフを初期化
        /// </summary>
        public void InitializeGraph(string metricName)
        {
            // The new graph is built before the old one is disposed, so if the factory throws, the
            // current graph stays in place and usable.
            var graph = _graphFactory(metricName);
            TrainingGraph?.Dispose();
            TrainingGraph = graph;
        }
        
        public void Dispose()
        {
            TrainingGraph?.Dispose();
        }

        /// <summary>
        /// 試行結果を追加
        /// </summary>
        public void AddTrialResult(int trialNumber, double trainScore, double validationScore)
        {
            // Before InitializeGraph runs, TrainingGraph is null and the scores are dropped
            // without an error.
            TrainingGraph?.AddTrialResult(trialNumber, trainScore, validationScore);
        }
        
        /// <summary>
        /// 複数の試行結果を追加
        /// </summary>
        public void AddTrialResults(IReadOnlyList<TrialResult> results)
        {
            TrainingGraph?.AddTrialResults(results);
        }
        
        /// <summary>
        /// 結果をクリア
        /// </summary>
        public void Clear()
        {
            FinalParametersDisplay = string.Empty;
            TrainingTimeDisplay = string.Empty;
            HasResult = false;
            LastResult = null;
            ShowOverfittingWarning = false;
            OverfittingWarningMessage = string.Empty;
            IsBinaryClassification = false;
            IsRegression = false;
            IsRanking = false;
            // Listeners are told only after every property is reset; the graph and its points are
            // left untouched.
            ResultCleared?.Invoke(this, EventArgs.Empty);
        }
    }
}
