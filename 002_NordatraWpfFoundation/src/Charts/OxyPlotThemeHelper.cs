/*
 * Picks one of two fixed colour sets from the theme value and writes it into the model's own
 * properties, then into each axis and each legend the model holds at that moment. Axes or legends
 * added later are not coloured until ApplyTheme runs again. Every theme value other than Dark gets
 * the light set.
 */
using OxyPlot;
using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Charts;

/// <summary>
/// OxyPlot の <see cref="PlotModel"/> に明暗テーマの配色（背景・文字・軸・格子・凡例）を当てる。
/// </summary>
/// <remarks>
/// 軸の色はテーマ色で上書きする。系列の色は変えないため、系列にアクセント色を付けた軸がある場合は呼出側で戻す。
/// 再描画はしない（呼出側が InvalidatePlot する）。
/// </remarks>
public static class OxyPlotThemeHelper
{
    /// <summary>
    /// The grid lines use low-alpha black on the light set and low-alpha white on the dark set, so
    /// they blend into either background. The major grid's alpha (0x40) is twice the minor grid's
    /// (0x20).
    /// </summary>
    private static readonly Colors Light = new(
        Background: OxyColors.White,
        Text: OxyColor.FromRgb(0x1F, 0x1F, 0x1F),
        Axis: OxyColor.FromRgb(0x80, 0x80, 0x80),
        MajorGrid: OxyColor.FromArgb(0x40, 0x00, 0x00, 0x00),
        MinorGrid: OxyColor.FromArgb(0x20, 0x00, 0x00, 0x00),
        LegendBackground: OxyColor.FromArgb(0xE0, 0xFF, 0xFF, 0xFF));

    private static readonly Colors Dark = new(
        Background: OxyColor.FromRgb(0x20, 0x20, 0x20),
        Text: OxyColor.FromRgb(0xE0, 0xE0, 0xE0),
        Axis: OxyColor.FromRgb(0xA0, 0xA0, 0xA0),
        MajorGrid: OxyColor.FromArgb(0x40, 0xFF, 0xFF, 0xFF),
        MinorGrid: OxyColor.FromArgb(0x20, 0xFF, 0xFF, 0xFF),
        LegendBackground: OxyColor.FromArgb(0xE0, 0x2B, 0x2B, 0x2B));

    /// <summary><paramref name="theme"/> の配色を <paramref name="plotModel"/> に当てる。</summary>
    public static void ApplyTheme(PlotModel plotModel, ApplicationTheme theme)
    {
        // A null model is ignored instead of causing an exception.
        if (plotModel is null)
        {
            return;
        }

        // Only Dark selects the dark set; any other theme value falls back to Light.
        var c = theme == ApplicationTheme.Dark ? Dark : Light;

        plotModel.Background = c.Background;
        // The plot area uses the same background as the whole model, so no separate panel colour
        // shows.
        plotModel.PlotAreaBackground = c.Background;
        plotModel.TextColor = c.Text;
        plotModel.TitleColor = c.Text;
        plotModel.SubtitleColor = c.Text;
        // The axis grey is reused for the plot-area border and, below, for the legend border.
        plotModel.PlotAreaBorderColor = c.Axis;

        foreach (var axis in plotModel.Axes)
        {
            axis.TextColor = c.Text;
            axis.TitleColor = c.Text;
            axis.AxislineColor = c.Axis;
            axis.TicklineColor = c.Axis;
            axis.MajorGridlineColor = c.MajorGrid;
            axis.MinorGridlineColor = c.MinorGrid;
        }

        foreach (var legend in plotModel.Legends)
        {
            legend.LegendTextColor = c.Text;
            legend.LegendTitleColor = c.Text;
            legend.LegendBackground = c.LegendBackground;
            legend.LegendBorder = c.Axis;
        }
    }

    /// <summary>
    /// This private record bundles the six colours so that both sets are declared the same way.
    /// </summary>
    private sealed record Colors(
        OxyColor Background,
        OxyColor Text,
        OxyColor Axis,
        OxyColor MajorGrid,
        OxyColor MinorGrid,
        OxyColor LegendBackground);
}
