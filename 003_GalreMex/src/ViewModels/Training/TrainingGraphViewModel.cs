/*
 * Plots per-trial training and validation scores on an OxyPlot chart, along with a running best
 * validation score. Each result goes into a history list. Results that arrive in increasing trial
 * order are appended to the series directly. Any other order rebuilds all three series from that
 * history, sorted by trial number. Redraws are batched through a dispatcher timer when an
 * application dispatcher is available; otherwise they happen at once. The theme is applied at
 * construction and re-applied on each ThemeChanged event until Dispose unsubscribes and stops the
 * timer.
 */
using System;
using GalreMex.Services.Training.Models;
using Nordatra.WpfFoundation.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Nordatra.WpfFoundation.Services;
using System.Collections.Generic;
using System.Linq;
using Wpf.Ui.Appearance;
using Serilog;

namespace GalreMex.ViewModels.Training;

/// <summary>
/// AI訓練グラフViewModel（OxyPlot + Wpf.Ui対応）
///
/// 機能:
/// - AI訓練中の各試行でのスコアをリアルタイム更新
/// - 訓練スコア、検証スコアを折れ線グラフ表示
/// - ベストスコアの更新表示
/// - テーマ対応（ApplicationTheme.Light/ApplicationTheme.DarkモードでOxyPlotPlotModelテーマ切り替え）
/// </summary>
public class TrainingGraphViewModel : IDisposable
{
    #region Fields

    private readonly IThemeService? _themeService;
    private bool _disposed;

    private readonly LineSeries _trainScoreSeries;
    private readonly LineSeries _validationScoreSeries;
    private readonly LineSeries _bestScoreSeries;
    /// <summary>
    /// Created only when an application dispatcher is found; when null, every redraw request draws
    /// synchronously.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer? _invalidateTimer;
    /// <summary>
    /// True from the moment the timer is started until its tick or a flush, so later requests in
    /// that window do not restart the timer.
    /// </summary>
    private bool _invalidationPending;

    internal bool IsInvalidationThrottled => _invalidateTimer is not null;

    #endregion

    #region Properties

    public PlotModel PlotModel { get; }

    /// <summary>
    /// Read again on every RequestInvalidate, so a changed value takes effect from the next
    /// scheduled redraw.
    /// </summary>
    public TimeSpan InvalidationThrottle { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// The MinValue sentinels guarantee that the first trial beats both checks. For example, a
    /// first trial 1 with score 0.8 passes 1 &gt; int.MinValue and sets the best to 0.8.
    /// </summary>
    private double _currentBestScore = double.MinValue;
    private int _maxTrialNumber = int.MinValue;

    /// <summary>
    /// Complete history in insertion order, duplicates included; RebuildSeries redraws everything
    /// from this list.
    /// </summary>
    private readonly List<(int TrialNumber, double TrainScore, double ValidationScore)> _trialResults = new();

    #endregion

    #region Constructor

    public TrainingGraphViewModel(string metricName = "Score", IThemeService? themeService = null)
    {
        _themeService = themeService;

        PlotModel = new PlotModel
        {
            TitleFontSize = 16,
            TitleFontWeight = 600
        };

        var xAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "試行回数",
            Minimum = 0,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        PlotModel.Axes.Add(xAxis);

        // Added second, because UpdateMetricName finds this axis by index 1.
        var yAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = metricName,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            StringFormat = "0.####",
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        PlotModel.Axes.Add(yAxis);

        _trainScoreSeries = new LineSeries
        {
            Title = "訓練スコア",
            Color = Nordatra.WpfFoundation.Charts.OxyPlotSeriesPalette.Orange,
            StrokeThickness = 1.5,
            MarkerType = MarkerType.Triangle,
            MarkerSize = 4,
            MarkerFill = Nordatra.WpfFoundation.Charts.OxyPlotSeriesPalette.Orange,
            LineStyle = LineStyle.Dash
        };
        PlotModel.Series.Add(_trainScoreSeries);

        _validationScoreSeries = new LineSeries
        {
            Title = "検証スコア",
            Color = Nordatra.WpfFoundation.Charts.OxyPlotSeriesPalette.CornflowerBlue,
            StrokeThickness = 1.5,
            MarkerType = MarkerType.Circle,
            MarkerSize = 4,
            MarkerFill = Nordatra.WpfFoundation.Charts.OxyPlotSeriesPalette.CornflowerBlue
        };
        PlotModel.Series.Add(_validationScoreSeries);

        _bestScoreSeries = new LineSeries
        {
            Title = "ベスト検証スコア",
            Color = Nordatra.WpfFoundation.Charts.OxyPlotSeriesPalette.LimeGreen,
            StrokeThickness = 2,
            MarkerType = MarkerType.None,
            LineStyle = LineStyle.Solid
        };
        PlotModel.Series.Add(_bestScoreSeries);

        var legend = new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendOrientation = LegendOrientation.Horizontal,
            LegendFontSize = 10
        };
        PlotModel.Legends.Add(legend);

        // Uses the theme service's current theme, or Light when no service is supplied.
        Nordatra.WpfFoundation.Charts.OxyPlotThemeHelper.ApplyTheme(PlotModel, CurrentTheme);

        if (_themeService != null)
        {
            _themeService.ThemeChanged += OnThemeChanged;
        }

        var dispatcher = WpfDispatcher.TryGetApplicationThread();
        if (dispatcher is not null)
        {
            // The interval is taken from InvalidationThrottle's value at this point, which is 200
            // ms unless an initializer changed it.
            _invalidateTimer = dispatcher.CreateBackgroundTimer(InvalidationThrottle);
            _invalidateTimer.Tick += OnInvalidateTimerTick;
        }
        else
        {
            _invalidateTimer = null;
        }

        Log.Information("[TrainingGraphViewModel] 初期化完了 - MetricName: {MetricName}", metricName);
    }

    /// <summary>
    /// 現在のアプリケーションテーマ（ViewModel側のフィールドを廃止し ThemeService を Single Source に）
    /// </summary>
    private Wpf.Ui.Appearance.ApplicationTheme CurrentTheme =>
        _themeService?.CurrentTheme ?? Wpf.Ui.Appearance.ApplicationTheme.Light;

    private void OnThemeChanged(object? sender, Wpf.Ui.Appearance.ApplicationTheme theme)
    {
        Nordatra.WpfFoundation.Charts.OxyPlotThemeHelper.ApplyTheme(PlotModel, theme);
        // Passes false because only colours changed; the series data does not need updating.
        PlotModel.InvalidatePlot(false);
    }

    #endregion

    #region Public Methods

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        _disposed = true;

        if (_invalidateTimer is not null)
        {
            _invalidateTimer.Stop();
            _invalidateTimer.Tick -= OnInvalidateTimerTick;
            _invalidationPending = false;
        }

        if (_themeService != null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    /// <summary>
    /// 試行結果を追加（各試行終了時に呼び出し）
    /// </summary>
    /// <param name="trialNumber">試行番号</param>
    /// <param name="trainScore">訓練スコア</param>
    /// <param name="validationScore">検証スコア</param>
    public void AddTrialResult(int trialNumber, double trainScore, double validationScore)
    {
        Log.Debug("[TrainingGraphViewModel] AddTrialResult開始 - Trial: {Trial}, TrainScore: {TrainScore}, ValidationScore: {ValidationScore}",
            trialNumber, trainScore, validationScore);

        // 結果を記録（再計算用）
        _trialResults.Add((trialNumber, trainScore, validationScore));

        // Fast path for increasing trial numbers. After trials 1, 2 and 3, a second trial 2 (or
        // any lower number) falls to the full rebuild.
        if (trialNumber > _maxTrialNumber)
        {
            _maxTrialNumber = trialNumber;

            _trainScoreSeries.Points.Add(new DataPoint(trialNumber, trainScore));
            _validationScoreSeries.Points.Add(new DataPoint(trialNumber, validationScore));

            // The best is a running maximum. With scores 0.7, 0.6 and 0.9, the best line is 0.7,
            // 0.7, 0.9, so it draws as a step.
            if (validationScore > _currentBestScore)
            {
                _currentBestScore = validationScore;
            }
            _bestScoreSeries.Points.Add(new DataPoint(trialNumber, _currentBestScore));
        }
        else
        {
            RebuildSeries();
        }

        RequestInvalidate();
        Log.Debug("[TrainingGraphViewModel] AddTrialResult完了 - PointCount: {Count}",
            _validationScoreSeries.Points.Count);
    }

    /// <summary>
    /// 試行結果リストから復元
    /// </summary>
    public void AddTrialResults(IEnumerable<TrialResult> trials)
    {
        foreach (var trial in trials)
        {
            _trialResults.Add((trial.TrialNumber, trial.TrainScore, trial.ValidationScore));
        }
        // Rebuilds rather than appends, so trials that arrive in any order are drawn sorted.
        // Results already held are kept alongside the new ones.
        RebuildSeries();
        RequestInvalidate();
    }

    public void Clear()
    {
        _trialResults.Clear();
        _trainScoreSeries.Points.Clear();
        _validationScoreSeries.Points.Clear();
        _bestScoreSeries.Points.Clear();
        _currentBestScore = double.MinValue;
        _maxTrialNumber = int.MinValue;
        // Cancels any pending throttled redraw and redraws the empty chart at once.
        FlushInvalidate();
    }

    public void FlushInvalidate()
    {
        // Stops a scheduled tick so the same changes are not drawn a second time.
        if (_invalidateTimer is not null && _invalidationPending)
        {
            _invalidateTimer.Stop();
            _invalidationPending = false;
        }
        // Passing true makes OxyPlot refresh the series data before drawing.
        PlotModel.InvalidatePlot(true);
    }

    private void RebuildSeries()
    {
        _trainScoreSeries.Points.Clear();
        _validationScoreSeries.Points.Clear();
        _bestScoreSeries.Points.Clear();

        // OrderBy is stable, so results with the same trial number keep their insertion order and
        // both points are drawn at the same x.
        var sortedResults = _trialResults.OrderBy(r => r.TrialNumber).ToList();

        // If the history is empty, these stay at MinValue, which restores the initial sentinel
        // state for the fast path.
        var currentBest = double.MinValue;
        var maxTrial = int.MinValue;

        foreach (var (trialNumber, trainScore, validationScore) in sortedResults)
        {
            _trainScoreSeries.Points.Add(new DataPoint(trialNumber, trainScore));
            _validationScoreSeries.Points.Add(new DataPoint(trialNumber, validationScore));

            if (validationScore > currentBest)
            {
                currentBest = validationScore;
            }
            // Each point carries the best value seen up to and including this trial.
            _bestScoreSeries.Points.Add(new DataPoint(trialNumber, currentBest));

            if (trialNumber > maxTrial)
            {
                maxTrial = trialNumber;
            }
        }

        _currentBestScore = currentBest;
        _maxTrialNumber = maxTrial;
    }

    private void RequestInvalidate()
    {
        if (_invalidateTimer is null)
        {
            PlotModel.InvalidatePlot(true);
            return;
        }

        // Groups redraws: many additions inside one interval produce a single redraw when the
        // timer fires.
        if (_invalidationPending)
        {
            return;
        }

        _invalidationPending = true;
        // Picks up any change to InvalidationThrottle made since the last request.
        _invalidateTimer.Interval = InvalidationThrottle;
        _invalidateTimer.Start();
    }

    private void OnInvalidateTimerTick(object? sender, EventArgs e)
    {
        // Stopping here makes each Start produce a single tick. This handler runs only when the
        // timer exists, because it is subscribed only in that case.
        _invalidateTimer!.Stop();
        _invalidationPending = false;
        PlotModel.InvalidatePlot(true);
    }

    public void UpdateMetricName(string metricName)
    {
        // Depends on the axis order set in the constructor. If index 1 is not a LinearAxis, the
        // title stays unchanged.
        var yAxis = PlotModel.Axes.Count > 1 ? PlotModel.Axes[1] as LinearAxis : null;
        if (yAxis != null)
        {
            yAxis.Title = metricName;
            PlotModel.InvalidatePlot(false);
        }
    }

    #endregion

}
