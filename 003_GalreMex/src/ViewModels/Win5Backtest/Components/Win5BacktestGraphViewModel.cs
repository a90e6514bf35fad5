/*
 * Turns WIN5 backtest summaries into two OxyPlot charts: cumulative balance per round and
 * cumulative return rate per round. Each chart has one line per scenario and a dashed break-even
 * reference line. Charts are rebuilt from scratch on each BuildPlots call and take the current
 * theme when created. When a theme service is given, later theme changes restyle the existing
 * charts in place; Dispose removes that subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;
using Nordatra.WpfFoundation.Charts;
using System.Collections.Generic;
using Nordatra.WpfFoundation.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Wpf.Ui.Appearance;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// WIN5バックテストのグラフ表示ViewModel
/// </summary>
public partial class Win5BacktestGraphViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Optional; when it is null, charts use the light theme and never react to theme changes.
    /// </summary>
    private readonly IThemeService? _themeService;
    private bool _disposed;

    /// <summary>残高推移グラフ（OxyPlot.PlotModel）</summary>
    [ObservableProperty]
    private PlotModel? _balancePlot;

    /// <summary>回収率推移グラフ（OxyPlot.PlotModel）</summary>
    [ObservableProperty]
    private PlotModel? _returnRatePlot;

    /// <summary>
    /// Colours are picked by the summary's position in the list, modulo its length. With more than
    /// ten scenarios they repeat, so index 12 reuses index 2's Win5Green.
    /// </summary>
    private static readonly OxyColor[] ScenarioColors =
    [
        OxyPlotSeriesPalette.Win5Blue,
        OxyPlotSeriesPalette.Win5Red,
        OxyPlotSeriesPalette.Win5Green,
        OxyPlotSeriesPalette.Win5Yellow,
        OxyPlotSeriesPalette.Win5Purple,
        OxyPlotSeriesPalette.Win5Cyan,
        OxyPlotSeriesPalette.Win5Orange,
        OxyPlotSeriesPalette.Win5Indigo,
        OxyPlotSeriesPalette.Win5LightGreen,
        OxyPlotSeriesPalette.Win5Pink,
    ];

    public Win5BacktestGraphViewModel(
        IThemeService? themeService = null)
    {
        _themeService = themeService;

        if (_themeService != null)
        {
            _themeService.ThemeChanged += OnThemeChanged;
        }
    }

    private ApplicationTheme CurrentTheme =>
        _themeService?.CurrentTheme ?? ApplicationTheme.Light;

    /// <summary>
    /// Restyles the existing models instead of rebuilding them. InvalidatePlot(false) asks for a
    /// redraw without re-reading series data.
    /// </summary>
    private void OnThemeChanged(object? sender, ApplicationTheme theme)
    {
        if (BalancePlot != null)
        {
            OxyPlotThemeHelper.ApplyTheme(BalancePlot, theme);
            BalancePlot.InvalidatePlot(false);
        }

        if (ReturnRatePlot != null)
        {
            OxyPlotThemeHelper.ApplyTheme(ReturnRatePlot, theme);
            ReturnRatePlot.InvalidatePlot(false);
        }
    }

    public void Dispose()
    {
        // A repeated Dispose call does nothing, so the handler is never detached twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_themeService != null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    /// <summary>
    /// バックテスト結果からグラフデータを構築する
    /// </summary>
    public void BuildPlots(IReadOnlyList<Win5BacktestSummary> summaries)
    {
        // Both charts are set to null when there is nothing to draw, including when every scenario
        // has zero rounds. Later steps rely on this, because Max over an empty list would throw.
        if (summaries == null || summaries.Count == 0 ||
            summaries.All(s => s.RoundResults.Count == 0))
        {
            BalancePlot = null;
            ReturnRatePlot = null;
            return;
        }

        BalancePlot = CreateBalancePlot(summaries);
        ReturnRatePlot = CreateReturnRatePlot(summaries);
    }

    public void Clear()
    {
        BalancePlot = null;
        ReturnRatePlot = null;
    }

    private PlotModel CreateBalancePlot(IReadOnlyList<Win5BacktestSummary> summaries)
    {
        var plotModel = new PlotModel
        {
            Title = "残高推移",
            TitleFontSize = 16,
            TitleFontWeight = 600,
        };

        // The x axis spans the longest scenario. A shorter scenario's line ends early instead of
        // being stretched.
        var maxRounds = summaries.Max(s => s.RoundResults.Count);

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "WIN5回数",
            Minimum = 0,
            Maximum = maxRounds,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = global::OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = global::OxyPlot.LineStyle.None,
        });

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "累計収支 (円)",
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = global::OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = global::OxyPlot.LineStyle.None,
            StringFormat = "#,0",
        });

        var breakEvenSeries = new LineSeries
        {
            Title = "損益分岐",
            Color = OxyPlotSeriesPalette.Tomato,
            StrokeThickness = 1,
            LineStyle = global::OxyPlot.LineStyle.Dash,
        };
        // A horizontal line at zero balance spans the full x range so profit and loss are visible.
        breakEvenSeries.Points.Add(new DataPoint(0, 0));
        breakEvenSeries.Points.Add(new DataPoint(maxRounds, 0));
        plotModel.Series.Add(breakEvenSeries);

        for (var i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            // Empty scenarios draw no line. They still use up their colour slot, so the colours of
            // the other scenarios do not shift.
            if (summary.RoundResults.Count == 0)
            {
                continue;
            }

            var series = new LineSeries
            {
                Title = summary.ScenarioDisplayName,
                Color = ScenarioColors[i % ScenarioColors.Length],
                StrokeThickness = 2,
                LineStyle = global::OxyPlot.LineStyle.Solid,
            };

            // Every balance line starts at (0, 0). Round j of RoundResults is plotted at x = j +
            // 1, so the third result appears at x = 3.
            series.Points.Add(new DataPoint(0, 0));
            for (var j = 0; j < summary.RoundResults.Count; j++)
            {
                var result = summary.RoundResults[j];
                series.Points.Add(new DataPoint(j + 1, result.CumulativeBalance));
            }

            plotModel.Series.Add(series);
        }

        plotModel.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendFontSize = 10,
        });

        OxyPlotThemeHelper.ApplyTheme(plotModel, CurrentTheme);
        return plotModel;
    }

    private PlotModel CreateReturnRatePlot(IReadOnlyList<Win5BacktestSummary> summaries)
    {
        var plotModel = new PlotModel
        {
            Title = "回収率推移",
            TitleFontSize = 16,
            TitleFontWeight = 600,
        };

        var maxRounds = summaries.Max(s => s.RoundResults.Count);

        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "WIN5回数",
            Minimum = 0,
            Maximum = maxRounds,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = global::OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = global::OxyPlot.LineStyle.None,
        });

        // Minimum 0 pins the y axis at the bottom, so a zero return stays on the axis instead of
        // being scaled away.
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "回収率 (%)",
            Minimum = 0,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = global::OxyPlot.LineStyle.Solid,
            MinorGridlineStyle = global::OxyPlot.LineStyle.None,
            StringFormat = "0",
        });

        var breakEvenSeries = new LineSeries
        {
            Title = "損益分岐点",
            Color = OxyPlotSeriesPalette.Tomato,
            StrokeThickness = 1,
            LineStyle = global::OxyPlot.LineStyle.Dash,
        };
        // Break-even is at 100% because returns are plotted as percentages.
        breakEvenSeries.Points.Add(new DataPoint(0, 100));
        breakEvenSeries.Points.Add(new DataPoint(maxRounds, 100));
        plotModel.Series.Add(breakEvenSeries);

        for (var i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            if (summary.RoundResults.Count == 0)
            {
                continue;
            }

            var series = new LineSeries
            {
                Title = summary.ScenarioDisplayName,
                Color = ScenarioColors[i % ScenarioColors.Length],
                StrokeThickness = 2,
                LineStyle = global::OxyPlot.LineStyle.Solid,
            };

            // No origin point is added here, so each return-rate line starts at round 1.
            for (var j = 0; j < summary.RoundResults.Count; j++)
            {
                var result = summary.RoundResults[j];
                // CumulativeReturnRate is treated as a fraction; 0.85 is plotted as 85 on the
                // percentage axis.
                series.Points.Add(new DataPoint(j + 1, result.CumulativeReturnRate * 100));
            }

            plotModel.Series.Add(series);
        }

        plotModel.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendFontSize = 10,
        });

        // The theme is applied last so that it styles the axes, series and legend already added.
        OxyPlotThemeHelper.ApplyTheme(plotModel, CurrentTheme);
        return plotModel;
    }
}
