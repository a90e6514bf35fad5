/*
 * Renders one column's distribution onto a single OxyPlot PlotModel that the view binds to.
 * UpdateHistogram takes numeric values. When there are at most 30 distinct values, it hands them
 * to UpdateDiscreteHistogram, which rebuilds the axes as index slots with one bar per value.
 * Otherwise it counts values into equal-width bins and adjusts the existing axes. UpdateBarChart
 * rebuilds the axes for category counts, and in Pareto mode adds a right axis keyed "Y2" with a
 * cumulative-percent line. Every mode edits the same axes collection, so each method resets what
 * the previous mode left. Theme changes from IThemeService recolor the model, after which the Y2
 * orange is restored. Dispose detaches the theme handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.DataPreparation.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Nordatra.WpfFoundation.Charts;
using Nordatra.WpfFoundation.Services;
using Wpf.Ui.Appearance;

namespace GalreMex.ViewModels.TransformedData.Components;

/// <summary>
/// 分析グラフ管理 Manager
/// </summary>
public partial class DistributionGraphManager : ObservableObject, IDisposable
{
    /// <summary>
    /// パレート図用アクセントカラー（テーマ非依存）
    /// </summary>
    private static readonly OxyColor AccentOrange = OxyPlotSeriesPalette.Orange;
    
    /// <summary>ヒストグラムのデフォルトビン数</summary>
    private const int DefaultBinCount = 30;
    
    /// <summary>離散値判定の閾値（この値以下のユニーク値数なら離散値として扱う）</summary>
    private const int MaxDiscreteValues = 30;
    
    /// <summary>
    /// Optional; when null the theme is always Light and no ThemeChanged subscription is made.
    /// </summary>
    private readonly IThemeService? _themeService;
    /// <summary>
    /// Makes Dispose idempotent, so a second call does not try to unsubscribe again.
    /// </summary>
    private bool _disposed;
    
    /// <summary>
    /// The CommunityToolkit source generator turns this field into a CurrentColumnName property
    /// that raises PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private string _currentColumnName = string.Empty;
    
    /// <summary>OxyPlot の Plot モデル（View にバインド）</summary>
    public PlotModel PlotModel { get; }
    
    /// <summary>
    /// Adds the x axis before the y axis because the continuous histogram path treats Axes[0] as
    /// its x axis.
    /// </summary>
    public DistributionGraphManager(IThemeService? themeService = null)
    {
        _themeService = themeService;
        
        // OxyPlot の PlotModel を初期化
        PlotModel = new PlotModel
        {
            Title = "分布",
            TitleFontSize = 14,
            TitleFontWeight = 600
        };
        
        // X 軸（値を表示）
        var xAxis = new LinearAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Bottom,
            Title = "値",
            TitleFontSize = 11,
            FontSize = 10,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = OxyPlot.LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        PlotModel.Axes.Add(xAxis);
        
        // Y 軸（度数を表示）
        var yAxis = new LinearAxis
        {
            Position = OxyPlot.Axes.AxisPosition.Left,
            Title = "度数",
            Minimum = 0,
            TitleFontSize = 11,
            FontSize = 10,
            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = OxyPlot.LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        PlotModel.Axes.Add(yAxis);
        
        // テーマを適用
        OxyPlotThemeHelper.ApplyTheme(PlotModel, CurrentTheme);
        
        // テーマ変更イベントを購読
        if (_themeService != null)
        {
            // While subscribed, the service holds a reference to this manager through the handler;
            // Dispose removes it.
            _themeService.ThemeChanged += OnThemeChanged;
        }
    }
    
    /// <summary>
    /// 現在のテーマ（ThemeService が未設定の場合は Light）
    /// </summary>
    private ApplicationTheme CurrentTheme => _themeService?.CurrentTheme ?? ApplicationTheme.Light;
    
    /// <summary>
    /// テーマ変更時のコールバック
    /// </summary>
    private void OnThemeChanged(object? sender, ApplicationTheme theme)
    {
        // Order matters: theme colors first, then the Y2 accent over them, then redraw.
        // InvalidatePlot(false) redraws without refreshing series data, since only colors changed.
        OxyPlotThemeHelper.ApplyTheme(PlotModel, theme);
        
        // テーマ固有のアクセントカラーを復元
        RestoreAccentAxisColor();
        
        PlotModel.InvalidatePlot(false);
    }
    
    /// <summary>
    /// パレート図用の右Y軸アクセントカラーを復元
    /// （ApplyTheme がテーマ色で上書きするため、再適用が必要）
    /// </summary>
    private void RestoreAccentAxisColor()
    {
        // Only UpdateBarChart with sorted=true creates an axis keyed "Y2"; in the histogram modes
        // the lookup finds nothing and no color changes.
        var rightYAxis = PlotModel.Axes.FirstOrDefault(a => a.Key == "Y2");
        if (rightYAxis != null)
        {
            rightYAxis.TitleColor = AccentOrange;
            rightYAxis.TextColor = AccentOrange;
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns here without touching the service.
        if (_disposed) return;
        _disposed = true;
        
        // イベント購読解除
        if (_themeService != null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    /// <summary>
    /// ヒストグラムを更新
    /// 少量かつ飛び飛びの値（例：0, 5, 10, 20, 30）の場合は離散値分布として表示
    /// 連続値の場合は等幅ビンのヒストグラムとして表示
    /// </summary>
    /// <param name="columnName">カラム名</param>
    /// <param name="values">値のリスト</param>
    /// <param name="bins">ビン数（デフォルト30）</param>
    public void UpdateHistogram(string columnName, List<double> values, int bins = DefaultBinCount)
    {
        try
        {
            CurrentColumnName = columnName;
            PlotModel.Title = $"分布: {columnName}";
            // Series are cleared before the empty check, so an empty list leaves a titled plot
            // with no bars; the axes stay as the previous mode left them.
            PlotModel.Series.Clear();
            
            if (values.Count == 0)
            {
                PlotModel.InvalidatePlot(true);
                return;
            }
            
            // 値の範囲を計算
            var min = values.Min();
            var max = values.Max();
            
            // ユニーク値の数をチェック（離散値判定用）
            var uniqueValues = values.Distinct().OrderBy(v => v).ToList();
            // Exactly 30 distinct values still count as discrete; 31 switches to binning, however
            // the values are spaced.
            var isDiscrete = uniqueValues.Count <= MaxDiscreteValues;
            
            if (isDiscrete)
            {
                // 離散値分布として表示
                UpdateDiscreteHistogram(columnName, values, uniqueValues);
                return;
            }
            
            // 連続値のビン幅を計算
            if (Math.Abs(max - min) < 1e-10)
            {
                // When every value is equal, the range is widened to one unit so binWidth is not
                // zero. For example, all values 7 give a range of 7 to 8 with 30 bins, and every
                // value lands in bin 0.
                max = min + 1.0;
            }
            // Example: min 0, max 10 and 30 bins give width 1/3; v = 10 computes index 30, which
            // the clamp below folds into bin 29.
            var binWidth = (max - min) / bins;
            
            // ビンに分類してカウント
            var counts = new int[bins];
            foreach (var v in values)
            {
                var binIndex = (int)((v - min) / binWidth);
                // The maximum value lands exactly on index bins, so it is folded into the last
                // bin; the lower clamp guards rounding just below min.
                if (binIndex >= bins) binIndex = bins - 1;
                if (binIndex < 0) binIndex = 0;
                counts[binIndex]++;
            }
            
            // 棒グラフシリーズを作成
            var series = new RectangleBarSeries
            {
                FillColor = OxyPlotSeriesPalette.CornflowerBlue,
                StrokeColor = OxyPlotSeriesPalette.Stroke,
                StrokeThickness = 1
            };
            
            for (int i = 0; i < bins; i++)
            {
                // Both edges are recomputed from min rather than accumulated, so rounding does not
                // drift across the 30 bars.
                var x0 = min + i * binWidth;
                var x1 = min + (i + 1) * binWidth;
                series.Items.Add(new RectangleBarItem(x0, 0, x1, counts[i]));
            }
            
            PlotModel.Series.Add(series);
            
            // 連続値では右Y軸（累積%）を使わない
            var staleRightAxis = PlotModel.Axes.FirstOrDefault(a => a.Key == "Y2");
            if (staleRightAxis != null)
            {
                // A Pareto chart leaves its Y2 axis behind; without removing it, an empty
                // cumulative-percent axis would stay drawn beside the histogram.
                PlotModel.Axes.Remove(staleRightAxis);
            }
            
            // X 軸の範囲を調整
            if (PlotModel.Axes.Count > 0 && PlotModel.Axes[0] is LinearAxis xAxis)
            {
                // 離散値・カテゴリ表示で設定されたラベル書式と角度を戻す
                xAxis.LabelFormatter = null;
                // Axes[0] may be the category axis from UpdateBarChart, with a label formatter and
                // a 45° angle, or the index axis from the discrete path. Both would mislabel real
                // values, so they are reset here.
                xAxis.Angle = 0;
                xAxis.Title = "値";
                xAxis.FontSize = 10;
                
                // One bin of padding on each side keeps the first and last bars clear of the plot
                // edges.
                xAxis.Minimum = min - binWidth;
                xAxis.Maximum = max + binWidth;
                
                // 値の範囲を約5分割する目盛り間隔にする
                var range = max - min;
                // Example: range 10 gives a rough step of 2, which stays 2 in the 1-2-5 series, so
                // the major step is 2 and the minor step is 1.
                xAxis.MajorStep = CalculateNiceStep(range, 5);
                xAxis.MinorStep = xAxis.MajorStep / 2;
                
                // 目盛り間隔に応じた小数点桁数（1以上なら0、0.1以上なら1、それ未満なら2桁）
                var decimals = xAxis.MajorStep >= 1 ? 0 : (xAxis.MajorStep >= 0.1 ? 1 : 2);
                // Example: range 2.4 gives a step of 0.5, so decimals is 1 and labels use "F1".
                xAxis.StringFormat = decimals == 0 ? "0" : $"F{decimals}";
            }
            
            PlotModel.InvalidatePlot(true);
        }
        catch (Exception ex)
        {
            // Logs, then rethrows so the caller still sees the failure; values?.Count keeps the
            // log call itself from throwing when values is null.
            Serilog.Log.Error(ex, "[DistributionGraphManager] ヒストグラム更新に失敗: Column={Column}, ValueCount={Count}",
                columnName, values?.Count ?? 0);
            throw;
        }
    }
    
    /// <summary>
    /// 離散値の頻度分布を棒グラフで更新
    /// </summary>
    private void UpdateDiscreteHistogram(string columnName, List<double> values, List<double> uniqueValues)
    {
        try
        {
            // 値ごとのカウント
            var counts = values
                .GroupBy(v => v)
                .ToDictionary(g => g.Key, g => g.Count());
            
            // X 軸を作成（カテゴリ軸として）
            PlotModel.Axes.Clear();
            
            // ラベル用の辞書
            var labels = new Dictionary<int, string>();
            
            // Labels are keyed by position, not value, because the bars are placed at indices
            // 0..n-1 instead of at the values themselves.
            for (int i = 0; i < uniqueValues.Count; i++)
            {
                var val = uniqueValues[i];
                // 値を適切にフォーマット（整数なら整数表示、小数なら小数表示）
                var label = Math.Abs(val - Math.Round(val)) < 1e-10
                    ? ((int)val).ToString()
                    : val.ToString("0.#");
                // Whole numbers print without decimals; other values print with at most one
                // decimal place, so values differing only beyond that can share a label.
                labels[i] = label;
            }
            
            // カテゴリ軸を設定
            var xAxis = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                Title = "値",
                TitleFontSize = 11,
                FontSize = 10,
                Minimum = -0.5,
                Maximum = uniqueValues.Count - 0.5,
                MajorStep = 1,
                MinorStep = 1,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                LabelFormatter = v =>
                {
                    // Ticks fall on whole indices because MajorStep is 1 and the range is -0.5 to
                    // n-0.5; any index without an entry shows as blank.
                    var idx = (int)Math.Round(v);
                    return labels.TryGetValue(idx, out var label) ? label : string.Empty;
                }
            };
            // The axes were cleared, so the x axis is added first again; Axes[0] is a LinearAxis,
            // as the continuous path expects when it switches back.
            PlotModel.Axes.Add(xAxis);
            
            // Y 軸を設定
            var yAxis = new LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "度数",
                Minimum = 0,
                TitleFontSize = 11,
                FontSize = 10,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };
            PlotModel.Axes.Add(yAxis);
            
            // 棒グラフシリーズ
            var series = new RectangleBarSeries
            {
                FillColor = OxyPlotSeriesPalette.CornflowerBlue,
                StrokeColor = OxyPlotSeriesPalette.Stroke,
                StrokeThickness = 1
            };
            
            // 各離散値の棒を追加
            for (int i = 0; i < uniqueValues.Count; i++)
            {
                var val = uniqueValues[i];
                // Counts are keyed by the exact double, the same keys Distinct produced, so every
                // unique value finds its count; the fallback 0 only guards the lookup.
                var count = counts.TryGetValue(val, out var c) ? c : 0;
                
                // 棒の幅を0.8として、中心を離散値に合わせる
                series.Items.Add(new RectangleBarItem(i - 0.4, 0, i + 0.4, count));
            }
            
            PlotModel.Series.Add(series);
            
            // テーマを再適用
            OxyPlotThemeHelper.ApplyTheme(PlotModel, CurrentTheme);
            
            // True makes OxyPlot re-read the new series data; the axes are new objects, so the
            // theme is reapplied first to color them.
            PlotModel.InvalidatePlot(true);
        }
        catch (Exception ex)
        {
            // uniqueValues?.Count keeps the log message from failing if the list is null.
            Serilog.Log.Error(ex, "[DistributionGraphManager] 離散ヒストグラム更新に失敗: Column={Column}, UniqueCount={Count}",
                columnName, uniqueValues?.Count ?? 0);
            throw;
        }
    }
    
    /// <summary>
    /// 棒グラフを更新（カテゴリ型用）
    /// </summary>
    /// <param name="columnName">カラム名</param>
    /// <param name="categoryCounts">カテゴリと出現回数のリスト（TrainingDataStats.CategoryCounts 由来）</param>
    /// <param name="sorted">パレート図（累積比率線）を表示するかどうか</param>
    public void UpdateBarChart(string columnName, List<CategoryCount> categoryCounts, bool sorted = true)
    {
        try
        {
            CurrentColumnName = columnName;
            // With sorted=false the title marks the chart as training-data order; in both modes
            // the bars keep the order of categoryCounts.
            PlotModel.Title = sorted ? $"パレート図: {columnName}" : $"カテゴリ分布: {columnName}（訓練データ順）";
            PlotModel.Series.Clear();
            
            if (categoryCounts.Count == 0)
            {
                PlotModel.InvalidatePlot(true);
                return;
            }

            // No reordering happens here; sorted only decides whether the right axis and
            // cumulative line are added.
            var sortedCounts = categoryCounts;
            // The total is the denominator for the cumulative percentages; when it is zero, the
            // line is skipped so no division by zero reaches the points.
            var total = categoryCounts.Sum(cc => cc.Count);
            
            // X 軸を作成（カテゴリ軸として）
            PlotModel.Axes.Clear();
            
            // ラベル用の辞書
            var labels = new Dictionary<int, string>();
            for (int i = 0; i < sortedCounts.Count; i++)
            {
                // Each bar index maps to its category string; the X axis formatter reads this map,
                // so the labels follow the input order exactly.
                labels[i] = sortedCounts[i].Category;
            }
            
            // X 軸（カテゴリ）
            var xAxis = new LinearAxis
            {
                Key = "X",
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                Title = "カテゴリ",
                TitleFontSize = 11,
                FontSize = 9,
                Minimum = -0.5,
                Maximum = sortedCounts.Count - 0.5,
                MajorStep = 1,
                MinorStep = 1,
                Angle = 45, // カテゴリラベルを斜めに表示
                IsZoomEnabled = false,
                IsPanEnabled = false,
                LabelFormatter = v =>
                {
                    var idx = (int)Math.Round(v);
                    return labels.TryGetValue(idx, out var label) ? label : string.Empty;
                }
            };
            PlotModel.Axes.Add(xAxis);
            
            // 左 Y 軸（度数）
            var yAxis = new LinearAxis
            {
                Key = "Y1",
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "度数",
                Minimum = 0,
                TitleFontSize = 11,
                FontSize = 10,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };
            PlotModel.Axes.Add(yAxis);
            
            // 右 Y 軸（累積%）- パレート図の場合のみ
            if (sorted)
            {
                // The "Y2" key is what RestoreAccentAxisColor and the continuous histogram look
                // for, to recolor this axis or to remove it.
                var rightYAxis = new LinearAxis
                {
                    Key = "Y2",
                    Position = OxyPlot.Axes.AxisPosition.Right,
                    Title = "累積 %",
                    Minimum = 0,
                    Maximum = 100,
                    TitleFontSize = 11,
                    FontSize = 10,
                    TitleColor = AccentOrange,
                    TextColor = AccentOrange,
                    MajorStep = 20,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                    StringFormat = "0"
                };
                PlotModel.Axes.Add(rightYAxis);
            }
            
            // 棒グラフシリーズ
            var barSeries = new RectangleBarSeries
            {
                FillColor = OxyPlotSeriesPalette.LimeGreen,
                StrokeColor = OxyPlotSeriesPalette.LimeGreenStroke,
                StrokeThickness = 1,
                XAxisKey = "X",
                YAxisKey = "Y1"
            };
            
            // カテゴリごとの棒を追加
            for (int i = 0; i < sortedCounts.Count; i++)
            {
                var count = sortedCounts[i].Count;
                // Bars are 0.8 wide and centered on integer indices, so each sits under its
                // category label.
                barSeries.Items.Add(new RectangleBarItem(i - 0.4, 0, i + 0.4, count));
            }
            
            PlotModel.Series.Add(barSeries);
            
            // 累積比率折れ線（パレート図の場合のみ）
            if (sorted && total > 0)
            {
                // Bound to X and Y2 by key, so the line uses the 0–100 percent scale, not the
                // count scale.
                var lineSeries = new LineSeries
                {
                    Color = AccentOrange,
                    StrokeThickness = 2,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 4,
                    MarkerFill = AccentOrange,
                    XAxisKey = "X",
                    YAxisKey = "Y2"
                };
                
                double cumulative = 0;
                for (int i = 0; i < sortedCounts.Count; i++)
                {
                    cumulative += sortedCounts[i].Count;
                    // Example: counts 50, 30 and 20 (total 100) give points of 50, 80 and 100
                    // percent; the last point is always 100.
                    var cumulativePercent = cumulative / total * 100;
                    lineSeries.Points.Add(new DataPoint(i, cumulativePercent));
                }
                
                PlotModel.Series.Add(lineSeries);
            }
            
            // テーマを再適用して右Y軸のアクセントカラーを上書き
            OxyPlotThemeHelper.ApplyTheme(PlotModel, CurrentTheme);
            // ApplyTheme repaints every axis in theme colors, so the orange on Y2 must be set
            // again afterwards.
            RestoreAccentAxisColor();
            
            PlotModel.InvalidatePlot(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[DistributionGraphManager] パレート図更新に失敗: Column={Column}, CategoryCount={Count}",
                columnName, categoryCounts?.Count ?? 0);
            throw;
        }
    }
    
    /// <summary>
    /// グラフをクリア
    /// </summary>
    public void Clear()
    {
        // Only the title, series and column name are reset; the axes keep whatever the last update
        // built.
        CurrentColumnName = string.Empty;
        PlotModel.Title = "分布";
        PlotModel.Series.Clear();
        PlotModel.InvalidatePlot(true);
    }
    
    /// <summary>
    /// 1-2-5 系列の「綺麗な」間隔を計算
    /// </summary>
    private static double CalculateNiceStep(double range, int targetTickCount)
    {
        // A non-positive range or tick count returns 1, so the callers always get a positive step.
        if (range <= 0 || targetTickCount <= 0) return 1;
        
        var roughStep = range / targetTickCount;
        // Magnitude is the largest power of ten not above roughStep; e.g. a rough step of 0.48
        // gives 0.1 and a normalized step of 4.8.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalizedStep = roughStep / magnitude;
        
        // 1, 2, 5, 10 の系列から最も近い値を選択
        double niceNormalizedStep;
        // The thresholds 1.5, 3 and 7 round the normalized step to 1, 2, 5 or 10; continuing the
        // example, 4.8 becomes 5, giving a step of 0.5.
        if (normalizedStep < 1.5)
            niceNormalizedStep = 1;
        else if (normalizedStep < 3)
            niceNormalizedStep = 2;
        else if (normalizedStep < 7)
            niceNormalizedStep = 5;
        else
            niceNormalizedStep = 10;
        
        return niceNormalizedStep * magnitude;
    }
    
    /// <summary>
    /// カテゴリ名を数値としてソート（可能な場合）
    /// </summary>
    private IEnumerable<KeyValuePair<string, int>> SortCategories(Dictionary<string, int> categoryCounts)
    {
        // 数値に変換可能なカテゴリがあるかチェック
        var numericCategories = new List<(double value, string key, int count)>();
        // Parsing stops at the first key that is not a number, so a single text key sends the
        // whole set to ordering by count.
        var allNumeric = true;
        
        foreach (var kvp in categoryCounts)
        {
            // double.TryParse with no format provider uses the current culture, so separators in
            // keys are read by that culture's rules.
            if (double.TryParse(kvp.Key, out var num))
            {
                numericCategories.Add((num, kvp.Key, kvp.Value));
            }
            else
            {
                allNumeric = false;
                break;
            }
        }
        
        // Example: keys "10" and "2" come back as "2" then "10" (numeric order, not string order);
        // an empty dictionary skips this branch and returns an empty sequence.
        if (allNumeric && numericCategories.Count > 0)
        {
            // 数値順にソート
            return numericCategories
                .OrderBy(x => x.value)
                .Select(x => new KeyValuePair<string, int>(x.key, x.count));
        }
        
        // 出現回数の降順でソート
        return categoryCounts.OrderByDescending(kv => kv.Value);
    }
}
