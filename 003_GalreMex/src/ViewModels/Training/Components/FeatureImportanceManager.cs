/*
 * Turns a map of feature names to raw importance scores into display state for a training view: a
 * ranked list of at most 20 items, a bar chart, and two warning messages. UpdateFromResult first
 * resets every bound property, then flags harmful features through FeatureImportanceThresholds,
 * scales each score by the sum of the positive scores, and marks items at or above half of that
 * sum as leakage suspects. The chart is built from the same list as the displayed items. If a
 * theme service is given, the constructor subscribes to its ThemeChanged event and Dispose removes
 * that subscription; Clear resets the display without touching it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Training.Effectiveness;
using GalreMex.ViewModels.Training.Components.Interfaces;
using Nordatra.WpfFoundation.Charts;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Wpf.Ui.Appearance;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 特徴量重要度管理
/// </summary>
public partial class FeatureImportanceManager : ObservableObject, IFeatureImportanceManager
{
    /// <summary>
    /// テーマサービス
    /// </summary>
    private readonly Nordatra.WpfFoundation.Services.IThemeService? _themeService;

    /// <summary>
    /// 破棄済みフラグ
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 表示する特徴量の最大数
    /// </summary>
    private const int MaxDisplayCount = 20;

    /// <summary>
    /// リーケージ警告を表示する重要度の閾値（全体に占める割合）
    /// </summary>
    private const float LeakageThreshold = 0.5f; // 50%以上

    /// <summary>
    /// 特徴量重要度バーチャートのPlotModel
    /// </summary>
    [ObservableProperty]
    private PlotModel? _featureImportancePlotModel;

    /// <summary>
    /// 特徴量重要度のリスト（表示用）
    /// </summary>
    public ObservableCollection<FeatureImportanceItem> FeatureImportances { get; } = new();

    /// <summary>
    /// 特徴量重要度を表示中かどうか
    /// </summary>
    [ObservableProperty]
    private bool _hasFeatureImportance;

    /// <summary>
    /// リーケージ警告を表示中かどうか
    /// </summary>
    [ObservableProperty]
    private bool _hasLeakageWarning;

    /// <summary>
    /// リーケージ警告メッセージ
    /// </summary>
    [ObservableProperty]
    private string _leakageWarningMessage = string.Empty;

    /// <summary>
    /// 負の重要度（ノイズ/有害）を表示中かどうか
    /// </summary>
    [ObservableProperty]
    private bool _hasNegativeImportance;

    /// <summary>
    /// 負の重要度（ノイズ/有害特徴量）の警告メッセージ
    /// </summary>
    [ObservableProperty]
    private string _negativeImportanceMessage = string.Empty;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public FeatureImportanceManager(Nordatra.WpfFoundation.Services.IThemeService? themeService = null)
    {
        _themeService = themeService;

        // テーマ変更イベントを購読
        if (_themeService != null)
        {
            // The service now holds a reference to this manager until Dispose unsubscribes.
            _themeService.ThemeChanged += OnThemeChanged;
        }
    }

    /// <summary>
    /// 現在のテーマを取得
    /// </summary>
    private ApplicationTheme CurrentTheme => _themeService?.CurrentTheme ?? ApplicationTheme.Light;

    /// <summary>
    /// テーマ変更時に呼ばれるハンドラー
    /// </summary>
    private void OnThemeChanged(object? sender, ApplicationTheme theme)
    {
        // The model is null before any result and after Clear; BuildBarChart reads the current
        // theme itself, so a later chart still gets the right colours.
        if (FeatureImportancePlotModel != null)
        {
            // チャートのテーマを更新
            OxyPlotThemeHelper.ApplyTheme(FeatureImportancePlotModel, theme);
            // Passing false redraws without updating data, since only colours changed.
            FeatureImportancePlotModel.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// リソースを解放
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return here, so the handler is removed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // テーマ変更イベントの購読を解除
        if (_themeService != null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    /// <summary>
    /// 特徴量重要度を更新
    /// </summary>
    public void UpdateFromResult(
        Dictionary<string, float>? featureImportance,
        FeatureSpecSet? derivedSpecs = null,
        ImportedFeatureSet? importedFeatures = null)
    {
        // The reset runs before the null check so that a null or empty result blanks the view
        // instead of leaving the previous run on screen.
        FeatureImportances.Clear();
        HasFeatureImportance = false;
        HasLeakageWarning = false;
        LeakageWarningMessage = string.Empty;
        HasNegativeImportance = false;
        NegativeImportanceMessage = string.Empty;
        FeatureImportancePlotModel = null;

        if (featureImportance == null || featureImportance.Count == 0)
        {
            Serilog.Log.Debug("[FeatureImportanceManager] 特徴量重要度がありません");
            return;
        }

        // 全体に占める割合（%）で表示するため、正の重要度の合計を分母とする。
        // リーケージ疑い判定（50%以上）も同じ割合基準で行う。
        float positiveSum = featureImportance.Values.Where(v => v > 0f).Sum();

        // 有害（負）と判定される特徴量を検出する。
        // 自動除外はしない（警告メッセージの表示のみ）。
        var negatives =
            featureImportance.Where(kv => FeatureImportanceThresholds.IsHarmful(kv.Value, positiveSum)).OrderBy(kv => kv.Value).ToList();
        // Negatives are sorted ascending, so the most negative ones come first in the message,
        // which names only the first five.
        HasNegativeImportance = negatives.Count > 0;
        NegativeImportanceMessage = BuildNegativeMessage(negatives, derivedSpecs, importedFeatures);

        // The negative warning is already set before this return, so a result with no positive
        // score still shows it but gets no list and no chart; this return also keeps positiveSum
        // from being used as a zero divisor.
        if (positiveSum <= 0f)
        {
            Serilog.Log.Warning("[FeatureImportanceManager] 正の重要度を持つ特徴量がありません");
            return;
        }

        // 重要度でソートして上位N件（% と 50% 閾値を分母 positiveSum 基準で計算）
        var topItems = featureImportance
            .OrderByDescending(kv => kv.Value)
            .Take(MaxDisplayCount)
            .Select(kv =>
            {
                // Example: scores {a: 6, b: 3, c: 1, d: -2} give positiveSum 10, so a becomes 0.6
                // and a leakage suspect, b 0.3, c 0.1, and d is clamped to 0 so no bar goes below
                // the axis.
                float pct = Math.Max(0f, kv.Value) / positiveSum;
                return new FeatureImportanceItem
                {
                    FeatureName = FeatureDisplayName.Resolve(kv.Key, derivedSpecs, importedFeatures),
                    Importance = pct,
                    IsLeakageSuspect = pct >= LeakageThreshold
                };
            })
            .ToList();

        foreach (var item in topItems)
        {
            FeatureImportances.Add(item);
        }

        // With positiveSum above zero at least one entry exists, so this is true on every path
        // that reaches it.
        HasFeatureImportance = FeatureImportances.Count > 0;

        // リーケージ警告の判定（50%以上の特徴量を検出）
        var leakageItems = FeatureImportances.Where(x => x.IsLeakageSuspect).ToList();
        // Because the fractions share one positive sum, at most two items can reach 0.5, and two
        // only when both are exactly half.
        if (leakageItems.Count > 0)
        {
            HasLeakageWarning = true;

            // 最も重要度が高い特徴量の情報を表示
            var topLeakage = leakageItems.OrderByDescending(x => x.ImportancePercent).First();
            // At 80 or more, a stronger message names just the top feature; otherwise up to three
            // suspects are listed.
            if (topLeakage.ImportancePercent >= 80)
            {
                LeakageWarningMessage = $"⚠\uFE0F データリーケージの疑い（高）: '{topLeakage.FeatureName}' が全体の {topLeakage.ImportancePercent:F1}% を占めています。\n" +
                                        "目的変数の情報が特徴量に漏れている可能性があります。この特徴量を除外することを検討してください。";
            }
            else
            {
                // Names are the resolved display names, not the raw dictionary keys.
                var leakageFeatures = string.Join(", ", leakageItems.Take(3).Select(x => $"'{x.FeatureName}'"));
                LeakageWarningMessage = $"⚠\uFE0F データリーケージの疑い: {leakageFeatures} が全体の重要度の50%以上を占めています。\n" +
                                        "これらの特徴量が目的変数と強く相関している可能性があります。";
            }

            // The same message shown in the view is written to the log.
            Serilog.Log.Warning("[FeatureImportanceManager] {Message}", LeakageWarningMessage);
        }

        // OxyPlotバーチャートを生成（テーマに応じた色を使用、ThemeChanged に対応）
        FeatureImportancePlotModel = BuildBarChart(topItems);

        // Logs the shown count and whether a leakage warning was raised.
        Serilog.Log.Information("[FeatureImportanceManager] 特徴量重要度を更新 - {Count}件表示, LeakageWarning: {Warning}",
            FeatureImportances.Count, HasLeakageWarning);
    }

    /// <summary>
    /// 負の重要度（ノイズ/有害）警告メッセージを作る。
    /// </summary>
    private static string BuildNegativeMessage(
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> negatives,
        FeatureSpecSet? derivedSpecs,
        ImportedFeatureSet? importedFeatures)
    {
        if (negatives.Count == 0)
        {
            return string.Empty;
        }

        // Names are resolved the same way as in the list, so the message and chart use matching
        // labels.
        var names = string.Join("、", negatives.Take(5).Select(kv => FeatureDisplayName.Resolve(kv.Key, derivedSpecs, importedFeatures)));
        // Example: seven negatives give five names plus a suffix counting the remaining 2.
        var more = negatives.Count > 5 ? $" 他{negatives.Count - 5}件" : string.Empty;
        return $"⚠\uFE0F 次の特徴量は重要度が負です（モデルに悪影響・ノイズの可能性）: {names}{more}。\n学習データからの除外を検討してください（ノイズの場合もあります）。";
    }

    /// <summary>
    /// 表示をクリア
    /// </summary>
    public void Clear()
    {
        // Same reset as at the start of UpdateFromResult; the theme subscription stays, so the
        // manager can still be updated afterwards.
        FeatureImportances.Clear();
        HasFeatureImportance = false;
        HasLeakageWarning = false;
        LeakageWarningMessage = string.Empty;
        HasNegativeImportance = false;
        NegativeImportanceMessage = string.Empty;
        FeatureImportancePlotModel = null;
    }

    /// <summary>
    /// バーチャートを生成（テーマに応じた色を使用）
    /// </summary>
    private PlotModel BuildBarChart(List<FeatureImportanceItem> items)
    {
        // Leakage bars get the danger colour; the rest use Automatic, which falls back to the
        // series FillColor.
        var positiveColor = OxyPlotSeriesPalette.Success;
        var leakageColor = OxyPlotSeriesPalette.Danger;

        // A NaN left margin lets OxyPlot size the margin to the labels; the right margin of 40
        // leaves room for labels drawn outside the bars.
        var plotModel = new PlotModel
        {
            Padding = new OxyThickness(0),
            PlotMargins = new OxyThickness(double.NaN, 4, 40, 4)
        };

        // Y軸: 特徴量名（カテゴリ軸、逆順で重要度が高い方が上）
        var yAxis = new CategoryAxis
        {
            Position = AxisPosition.Left,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.None,
            MinorGridlineStyle = LineStyle.None,
            GapWidth = 0.3,
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        // A CategoryAxis puts its first label at the bottom, so reversing puts the highest
        // importance at the top.
        foreach (var item in items.AsEnumerable().Reverse())
        {
            yAxis.Labels.Add(item.FeatureName);
        }
        plotModel.Axes.Add(yAxis);

        // X軸: 重要度（%、項目の最大値に余白を加えた範囲、10〜105の間）
        float maxRaw = items.Count > 0 ? items.Max(i => i.ImportancePercent) : 0f;
        // Example: a top value of 60 gives 75, a top of 4 is raised to the floor of 10, and a top
        // of 100 is capped at 105.
        double xMax = Math.Min(105, Math.Max(10, maxRaw * 1.25));
        var xAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = 0,
            Maximum = xMax,
            Title = "重要度（全体に占める割合 %）",
            TitleFontSize = 11,
            FontSize = 10,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false
        };
        plotModel.Axes.Add(xAxis);

        // バーシリーズ（項目単位で色を変えるため1系列に複数アイテムを追加）
        var barSeries = new BarSeries
        {
            FillColor = positiveColor,
            StrokeColor = OxyColors.Transparent,
            StrokeThickness = 0,
            LabelPlacement = LabelPlacement.Outside,
            LabelFormatString = "{0:F1}%",
            LabelMargin = 4,
            FontSize = 10
        };

        // Bars are added in the same reversed order as the labels, so bar i lines up with label i.
        foreach (var item in items.AsEnumerable().Reverse())
        {
            barSeries.Items.Add(new BarItem
            {
                Value = item.ImportancePercent,
                Color = item.IsLeakageSuspect ? leakageColor : OxyColors.Automatic
            });
        }
        plotModel.Series.Add(barSeries);

        // テーマを適用
        OxyPlotThemeHelper.ApplyTheme(plotModel, CurrentTheme);

        return plotModel;
    }
}
