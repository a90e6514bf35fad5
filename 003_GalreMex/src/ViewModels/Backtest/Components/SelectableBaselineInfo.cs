/*
 * Wraps a BaselineInfo for selection in the comparison view, adding a fixed chart colour and
 * observable selection, graph-visibility and result state; BaselineResult carries a baseline's
 * race count, hits, return rate and return curve. IsRandomBaseline is a case-sensitive substring
 * test on the id, so an id containing only "Random" does not count. ReturnRate is formatted with
 * P1, so 0.853 appears as 85.3 with a culture-dependent percent sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Models;
using OxyPlot;
using WpfColor = System.Windows.Media.Color;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// 比較用参照情報の表示用ラッパー
/// </summary>
public partial class SelectableBaselineInfo : ObservableObject
{
    /// <summary>
    /// 内部の参照情報
    /// </summary>
    public BaselineInfo BaselineInfo { get; }
    
    /// <summary>表示用ID</summary>
    public string Id => BaselineInfo.Id;
    
    /// <summary>表示用名称</summary>
    public string DisplayName => BaselineInfo.DisplayName;
    
    /// <summary>推奨戦略ID</summary>
    public string? RecommendedStrategyId => BaselineInfo.RecommendedStrategyId;
    
    /// <summary>表示色</summary>
    public OxyColor Color { get; }

    /// <summary>WPF用の色（バッジ背景色用）</summary>
    public WpfColor WpfColor => WpfColor.FromRgb(Color.R, Color.G, Color.B);

    /// <summary>ランダム参照系か</summary>
    public bool IsRandomBaseline => Id.Contains("random");
    
    /// <summary>
    /// Baselines start unselected, unlike configured strategy instances, while ShowInGraph starts
    /// true.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    
    [ObservableProperty]
    private bool _showInGraph = true;
    
    /// <summary>
    /// Replacing Result notifies bindings, but changing properties inside a BaselineResult does
    /// not, because that class raises no notifications.
    /// </summary>
    [ObservableProperty]
    private BaselineResult? _result;
    
    /// <summary>
    /// Color has no setter, so a baseline keeps the colour it is created with.
    /// </summary>
    public SelectableBaselineInfo(BaselineInfo baselineInfo, OxyColor color)
    {
        BaselineInfo = baselineInfo;
        Color = color;
    }
}

/// <summary>
/// 比較用参照の結果
/// </summary>
public class BaselineResult
{
    /// <summary>対象レース数</summary>
    public int TotalRaces { get; set; }
    
    /// <summary>回収率</summary>
    public double ReturnRate { get; set; }
    
    /// <summary>的中数</summary>
    public int Hits { get; set; }
    
    /// <summary>回収率表示文字列</summary>
    public string ReturnRateDisplay => $"{ReturnRate:P1}";
    
    /// <summary>回収率の推移</summary>
    public IReadOnlyList<ReturnCurvePoint> ReturnCurve { get; set; } = Array.Empty<ReturnCurvePoint>();
}
