/*
 * Fixed OxyColor constants for chart series, grouped as general named colours, a neutral fallback,
 * two bar outlines, two colours that carry meaning, and a ten-colour WIN5 set. All of them are
 * static readonly, so every chart shares the same values. Nothing here chooses colours by index;
 * callers pick fields by name.
 */
using OxyPlot;

namespace Nordatra.WpfFoundation.Charts;

/// <summary>
/// グラフの系列色。テーマ（明暗）に依存せず、どちらの背景でも判別できる色だけを置く。
/// </summary>
public static class OxyPlotSeriesPalette
{
    // 汎用の名前付き色（系列の既定色）
    public static readonly OxyColor CornflowerBlue = OxyColors.CornflowerBlue;
    /// <summary>
    /// LimeGreen has its own outline colour (LimeGreenStroke), as CornflowerBlue has Stroke. None
    /// of the other named colours has an outline defined here.
    /// </summary>
    public static readonly OxyColor LimeGreen = OxyColors.LimeGreen;
    public static readonly OxyColor Orange = OxyColors.Orange;
    public static readonly OxyColor BlueViolet = OxyColors.BlueViolet;
    public static readonly OxyColor Tomato = OxyColors.Tomato;
    public static readonly OxyColor HotPink = OxyColors.HotPink;
    public static readonly OxyColor DarkOrange = OxyColors.DarkOrange;
    public static readonly OxyColor Crimson = OxyColors.Crimson;
    public static readonly OxyColor DeepSkyBlue = OxyColors.DeepSkyBlue;
    public static readonly OxyColor Gold = OxyColors.Gold;
    public static readonly OxyColor MediumPurple = OxyColors.MediumPurple;
    public static readonly OxyColor DarkTurquoise = OxyColors.DarkTurquoise;
    public static readonly OxyColor DeepPink = OxyColors.DeepPink;
    /// <summary>
    /// That makes fourteen general named colours, all taken directly from OxyColors.
    /// </summary>
    public static readonly OxyColor LawnGreen = OxyColors.LawnGreen;

    /// <summary>用意した色が尽きた系列に使う中立色。</summary>
    public static readonly OxyColor NeutralGray = OxyColors.Gray;

    /// <summary>ヒストグラム（<see cref="CornflowerBlue"/> の棒）の枠線。</summary>
    public static readonly OxyColor Stroke = OxyColors.SteelBlue;

    /// <summary><see cref="LimeGreen"/> の棒の枠線。</summary>
    public static readonly OxyColor LimeGreenStroke = OxyColors.ForestGreen;

    // 意味を持つ色（良い値／注意すべき値）
    public static readonly OxyColor Success = OxyColor.FromRgb(0x4C, 0xAF, 0x50);
    /// <summary>
    /// These are built from explicit RGB bytes rather than named colours, and FromRgb makes them
    /// fully opaque.
    /// </summary>
    public static readonly OxyColor Danger = OxyColor.FromRgb(0xF4, 0x43, 0x36);

    // WIN5 バックテストの系列色（最大 10 系列、隣り合う色が似ない順）
    public static readonly OxyColor Win5Blue = OxyColor.FromRgb(0x21, 0x96, 0xF3);
    /// <summary>
    /// Win5Red has the same bytes as Danger, and Win5Green the same bytes as Success. A chart that
    /// mixes both groups will draw those pairs identically.
    /// </summary>
    public static readonly OxyColor Win5Red = OxyColor.FromRgb(0xF4, 0x43, 0x36);
    public static readonly OxyColor Win5Green = OxyColor.FromRgb(0x4C, 0xAF, 0x50);
    public static readonly OxyColor Win5Yellow = OxyColor.FromRgb(0xFF, 0xC1, 0x07);
    public static readonly OxyColor Win5Purple = OxyColor.FromRgb(0x9C, 0x27, 0xB0);
    public static readonly OxyColor Win5Cyan = OxyColor.FromRgb(0x00, 0xBC, 0xD4);
    public static readonly OxyColor Win5Orange = OxyColor.FromRgb(0xFF, 0x98, 0x00);
    public static readonly OxyColor Win5Indigo = OxyColor.FromRgb(0x3F, 0x51, 0xB5);
    public static readonly OxyColor Win5LightGreen = OxyColor.FromRgb(0x8B, 0xC3, 0x4A);
    /// <summary>
    /// Win5Pink is the tenth and last WIN5 colour. No eleventh entry exists.
    /// </summary>
    public static readonly OxyColor Win5Pink = OxyColor.FromRgb(0xE9, 0x1E, 0x63);
}
