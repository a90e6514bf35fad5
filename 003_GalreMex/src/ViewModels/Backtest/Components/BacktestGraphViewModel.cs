/*
 * Builds two OxyPlot charts for a backtest screen, cumulative return rate and balance per race,
 * from three sources: plain strategies, configured strategy instances and baselines. Callers pass
 * each source in through its Set method, which moves the PropertyChanged handlers to the new items
 * so that a change to ShowInGraph, IsSelected or Result calls RebuildPlots; for the configured
 * collection, adds and removes are tracked as well. RebuildPlots replaces both PlotModel
 * properties with new models whose X axis spans the longest shown curve or ExpectedTotalRaces,
 * whichever is larger. Theme changes restyle the existing models in place, and Dispose detaches
 * every handler once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Nordatra.WpfFoundation.Charts;
using Nordatra.WpfFoundation.Services;
using Wpf.Ui.Appearance;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// バックテスト統合画面のグラフパネル
/// 回収率推移と残高推移チャート
/// </summary>
public partial class BacktestGraphViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Optional; when it is null, charts are styled with the Light theme and no theme-change
    /// handler is attached.
    /// </summary>
    private readonly IThemeService? _themeService;
    /// <summary>
    /// Set on the first Dispose call so that a second call returns early and does not try to detach
    /// handlers again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 回収率推移チャート
    /// </summary>
    [ObservableProperty]
    private PlotModel? _returnRatePlot;

    /// <summary>
    /// 残高推移チャート
    /// </summary>
    [ObservableProperty]
    private PlotModel? _balancePlot;

    /// <summary>
    /// 戦略のリスト
    /// </summary>
    private IReadOnlyList<SelectableStrategyItem>? _strategies;

    /// <summary>
    /// 構成済み戦略のリスト
    /// </summary>
    private ObservableCollection<ConfiguredStrategyInstance>? _configuredStrategies;

    /// <summary>
    /// ベースラインのリスト
    /// </summary>
    private IReadOnlyList<SelectableBaselineInfo>? _baselines;

    /// <summary>
    /// 集計実行時点での評価対象件数。表示対象のデータが無い場合も
    /// この件数でX軸を確保したチャートを生成する。
    /// </summary>
    public int ExpectedTotalRaces { get; set; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="themeService">テーマサービス</param>
    public BacktestGraphViewModel(IThemeService? themeService = null)
    {
        // Kept so that CurrentTheme can be read when a plot is built and the handler can be
        // detached in Dispose.
        _themeService = themeService;

        // テーマ変更イベントをサブスクライブ
        if (_themeService != null)
        {
            // The service now references this view model through the handler, so Dispose must run
            // to detach it.
            _themeService.ThemeChanged += OnThemeChanged;
        }
    }

    /// <summary>
    /// 現在のテーマ（ThemeService未注入時はLight）
    /// </summary>
    private ApplicationTheme CurrentTheme => _themeService?.CurrentTheme ?? ApplicationTheme.Light;

    /// <summary>
    /// テーマ変更時の処理
    /// </summary>
    private void OnThemeChanged(object? sender, ApplicationTheme theme)
    {
        // チャートのテーマを更新
        if (ReturnRatePlot != null)
        {
            // Restyles the existing model in place, so the series data and the axis range stay as
            // they are.
            OxyPlotThemeHelper.ApplyTheme(ReturnRatePlot, theme);
            // Passing false only redraws the plot; the data does not need recomputing because only
            // colours changed.
            ReturnRatePlot.InvalidatePlot(false);
        }

        // Checked on its own because either plot can be null, for example after RebuildPlots
        // clears both when nothing is shown and ExpectedTotalRaces is 0.
        if (BalancePlot != null)
        {
            OxyPlotThemeHelper.ApplyTheme(BalancePlot, theme);
            BalancePlot.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// リソースを解放する
    /// </summary>
    public void Dispose()
    {
        // Makes Dispose idempotent, so repeated calls are harmless.
        if (_disposed)
        {
            return;
        }

        // Set before the handlers are detached, so a call made during this cleanup also returns
        // early.
        _disposed = true;

        // イベントのサブスクライブ解除
        if (_strategies != null)
        {
            // Detaches from the items currently held; items from lists replaced earlier were
            // already detached in SetStrategies.
            foreach (var strategy in _strategies)
            {
                strategy.PropertyChanged -= OnStrategyPropertyChanged;
            }
        }

        if (_configuredStrategies != null)
        {
            // The collection handler is detached as well as the per-item handlers; otherwise adds
            // and removes would still call RebuildPlots.
            _configuredStrategies.CollectionChanged -= OnConfiguredStrategiesCollectionChanged;
            foreach (var cfg in _configuredStrategies)
            {
                cfg.PropertyChanged -= OnConfiguredStrategyPropertyChanged;
            }
        }

        if (_baselines != null)
        {
            foreach (var baseline in _baselines)
            {
                baseline.PropertyChanged -= OnBaselinePropertyChanged;
            }
        }

        if (_themeService != null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    /// <summary>
    /// 戦略のリストを設定する
    /// </summary>
    /// <param name="strategies">戦略リスト</param>
    public void SetStrategies(IReadOnlyList<SelectableStrategyItem> strategies)
    {
        // 既存のイベントのサブスクライブ解除
        if (_strategies != null)
        {
            // Detaching from the old items first means that passing the same list again does not
            // attach a second handler to each item, which would run RebuildPlots twice per change.
            foreach (var strategy in _strategies)
            {
                strategy.PropertyChanged -= OnStrategyPropertyChanged;
            }
        }

        // The list is held by reference, so RebuildPlots always reads the items' current
        // IsSelected, ShowInGraph and Result values.
        _strategies = strategies;

        // 新しいイベントをサブスクライブ
        if (_strategies != null)
        {
            foreach (var strategy in _strategies)
            {
                // No rebuild happens here; callers must call RebuildPlots themselves, or wait for
                // a watched property to change, before the new list shows up in the charts.
                strategy.PropertyChanged += OnStrategyPropertyChanged;
            }
        }
    }

    /// <summary>
    /// 戦略のプロパティが変更された時の処理
    /// </summary>
    private void OnStrategyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // ShowInGraphの変更を検知したらチャートを再構築
        if (e.PropertyName == nameof(SelectableStrategyItem.ShowInGraph) ||
            e.PropertyName == nameof(SelectableStrategyItem.IsSelected) ||
            e.PropertyName == nameof(SelectableStrategyItem.Result))
        {
            // Each of these changes rebuilds both plots in full; other property changes, such as a
            // display name or colour, do not update the chart until the next rebuild.
            RebuildPlots();
        }
    }

    /// <summary>
    /// 構成済み戦略のリストを設定する
    /// </summary>
    /// <param name="configuredStrategies">構成済み戦略リスト</param>
    public void SetConfiguredStrategies(ObservableCollection<ConfiguredStrategyInstance> configuredStrategies)
    {
        // 既存のイベントのサブスクライブ解除
        if (_configuredStrategies != null)
        {
            // Mirrors SetStrategies, but also detaches the collection-level handler, because this
            // source is observable and can grow or shrink.
            _configuredStrategies.CollectionChanged -= OnConfiguredStrategiesCollectionChanged;
            foreach (var cfg in _configuredStrategies)
            {
                cfg.PropertyChanged -= OnConfiguredStrategyPropertyChanged;
            }
        }

        // Held by reference, so items added to this same collection later are seen through the
        // CollectionChanged handler.
        _configuredStrategies = configuredStrategies;

        // 新しいイベントをサブスクライブ
        if (_configuredStrategies != null)
        {
            // Items added later are subscribed in OnConfiguredStrategiesCollectionChanged, because
            // this loop only covers the items present now.
            _configuredStrategies.CollectionChanged += OnConfiguredStrategiesCollectionChanged;
            foreach (var cfg in _configuredStrategies)
            {
                cfg.PropertyChanged += OnConfiguredStrategyPropertyChanged;
            }
        }
    }

    /// <summary>
    /// 構成済み戦略のコレクションが変更された時の処理
    /// </summary>
    private void OnConfiguredStrategiesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // 新しく追加されたアイテムにイベントをサブスクライブ
        if (e.NewItems != null)
        {
            // Each added item is cast to ConfiguredStrategyInstance, so the collection is expected
            // to hold only that type.
            foreach (ConfiguredStrategyInstance cfg in e.NewItems)
            {
                cfg.PropertyChanged += OnConfiguredStrategyPropertyChanged;
            }
        }

        // 削除されたアイテムからイベントをサブスクライブ解除
        if (e.OldItems != null)
        {
            // Removed items are detached so that changes to them no longer rebuild the charts.
            foreach (ConfiguredStrategyInstance cfg in e.OldItems)
            {
                cfg.PropertyChanged -= OnConfiguredStrategyPropertyChanged;
            }
        }

        // Rebuilds after every collection change, even when the affected items are not selected or
        // shown, because a shown item may have been removed.
        RebuildPlots();
    }

    /// <summary>
    /// 構成済み戦略のプロパティが変更された時の処理
    /// </summary>
    private void OnConfiguredStrategyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // ShowInGraphの変更を検知したらチャートを再構築
        if (e.PropertyName == nameof(ConfiguredStrategyInstance.ShowInGraph) ||
            e.PropertyName == nameof(ConfiguredStrategyInstance.IsSelected) ||
            e.PropertyName == nameof(ConfiguredStrategyInstance.Result))
        {
            // Same trigger properties as for plain strategies, so the charts react the same way
            // whichever source changes.
            RebuildPlots();
        }
    }

    /// <summary>
    /// ベースラインのリストを設定する
    /// </summary>
    /// <param name="baselines">ベースラインリスト</param>
    public void SetBaselines(IReadOnlyList<SelectableBaselineInfo> baselines)
    {
        // 既存のイベントのサブスクライブ解除
        if (_baselines != null)
        {
            foreach (var baseline in _baselines)
            {
                baseline.PropertyChanged -= OnBaselinePropertyChanged;
            }
        }

        // Held by reference like the strategy list; as with SetStrategies, no rebuild happens
        // until RebuildPlots is called.
        _baselines = baselines;

        // 新しいイベントをサブスクライブ
        if (_baselines != null)
        {
            foreach (var baseline in _baselines)
            {
                baseline.PropertyChanged += OnBaselinePropertyChanged;
            }
        }
    }

    /// <summary>
    /// ベースラインのプロパティが変更された時の処理
    /// </summary>
    private void OnBaselinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // ShowInGraphの変更を検知したらチャートを再構築
        if (e.PropertyName == nameof(SelectableBaselineInfo.ShowInGraph) ||
            e.PropertyName == nameof(SelectableBaselineInfo.IsSelected) ||
            e.PropertyName == nameof(SelectableBaselineInfo.Result))
        {
            // A baseline being hidden, deselected or given a new result rebuilds both plots.
            RebuildPlots();
        }
    }

    /// <summary>
    /// チャートを再構築する
    /// </summary>
    public void RebuildPlots()
    {
        // An item counts as chart data only when it is selected, shown in the graph and has a
        // non-empty ReturnCurve; a null Result or a null curve makes the comparison false, so the
        // item is skipped.
        var hasStrategyData = _strategies != null &&
            _strategies.Any(s => s.IsSelected && s.ShowInGraph && s.Result?.ReturnCurve?.Count > 0);

        var hasConfiguredStrategyData = _configuredStrategies != null &&
            _configuredStrategies.Any(s => s.IsSelected && s.ShowInGraph && s.Result?.ReturnCurve?.Count > 0);

        var hasBaselineData = _baselines != null &&
            _baselines.Any(b => b.IsSelected && b.ShowInGraph && b.Result?.ReturnCurve?.Count > 0);

        // 表示対象の戦略・ベースラインが1つも無い、かつExpectedTotalRacesが1以上なら
        // 系列の無いチャートを描画する。0のときはプロットをクリアする。
        if (!hasStrategyData && !hasConfiguredStrategyData && !hasBaselineData)
        {
            // With ExpectedTotalRaces at, say, 500, both charts are still built with an X axis
            // from 0 to 500, and the return chart keeps its break-even line, so the panel shows
            // empty axes instead of nothing.
            if (ExpectedTotalRaces > 0)
            {
                ReturnRatePlot = CreateReturnRatePlot(ExpectedTotalRaces);
                BalancePlot = CreateBalancePlot(ExpectedTotalRaces);
            }
            else
            {
                // Setting null lets the view show no chart at all; OnThemeChanged skips null
                // plots.
                ReturnRatePlot = null;
                BalancePlot = null;
            }
            return;
        }

        // 最大レース数を計算（表示対象の戦略/ベースラインのみ）
        int maxRaceCount = 0;

        // Each source is scanned only when its check above found data, which is why the
        // null-forgiving operator is safe here.
        if (hasStrategyData)
        {
            foreach (var strategy in _strategies!)
            {
                if (strategy.IsSelected && strategy.ShowInGraph)
                {
                    // Uses the same three conditions as the checks above, so only curves that will
                    // be drawn can widen the axis.
                    if (strategy.Result?.ReturnCurve is { Count: > 0 } curve &&
                        curve.Count > maxRaceCount)
                    {
                        maxRaceCount = curve.Count;
                    }
                }
            }
        }

        if (hasConfiguredStrategyData)
        {
            foreach (var cfg in _configuredStrategies!)
            {
                if (cfg.IsSelected && cfg.ShowInGraph)
                {
                    if (cfg.Result?.ReturnCurve is { Count: > 0 } curve &&
                        curve.Count > maxRaceCount)
                    {
                        maxRaceCount = curve.Count;
                    }
                }
            }
        }

        if (hasBaselineData)
        {
            foreach (var baseline in _baselines!)
            {
                if (baseline.IsSelected && baseline.ShowInGraph)
                {
                    if (baseline.Result?.ReturnCurve is { Count: > 0 } curve &&
                        curve.Count > maxRaceCount)
                    {
                        maxRaceCount = curve.Count;
                    }
                }
            }
        }

        // 期待値（全体での評価対象件数）でX軸の最大値を底上げして、ダウンサンプリング後もレース数に応じた軸長を保つ
        maxRaceCount = Math.Max(ExpectedTotalRaces, maxRaceCount);

        // Example: shown curves with 120 and 80 points and ExpectedTotalRaces of 200 give an X
        // axis maximum of 200; with ExpectedTotalRaces of 0, it would be 120.
        ReturnRatePlot = CreateReturnRatePlot(maxRaceCount);
        BalancePlot = CreateBalancePlot(maxRaceCount);
    }

    /// <summary>
    /// 回収率推移チャートを生成する
    /// </summary>
    private PlotModel CreateReturnRatePlot(int maxRaceCount)
    {
        // A new model is built on every rebuild and assigned through the generated property, which
        // raises a change notification so the bound view picks up the replacement.
        var plot = new PlotModel
        {
            Title = "回収率推移",
            TitleFontSize = 16,
            TitleFontWeight = 600
        };

        // X軸
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "レース数",
            Minimum = 0,
            Maximum = maxRaceCount,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None
        });

        // Y軸（回収率）
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "回収率 (%)",
            Minimum = 0,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            StringFormat = "0"
        });

        // 損益分岐点（100%）の補助線
        var breakEvenLine = new LineSeries
        {
            Title = "損益分岐点",
            Color = OxyPlotSeriesPalette.Tomato,
            StrokeThickness = 1.0,
            LineStyle = LineStyle.Dash
        };
        // The break-even line runs from X 0 to maxRaceCount at Y 100, so it always spans the full
        // X axis whatever curves are drawn.
        breakEvenLine.Points.Add(new DataPoint(0, 100));
        breakEvenLine.Points.Add(new DataPoint(maxRaceCount, 100));
        plot.Series.Add(breakEvenLine);

        // 戦略ごとの系列を追加（表示対象のみ）
        if (_strategies != null)
        {
            // Series are added in a fixed order: break-even line, strategies, configured
            // strategies, then baselines, and the legend lists them in that order.
            foreach (var strategy in _strategies)
            {
                if (strategy.IsSelected && strategy.ShowInGraph)
                {
                    if (strategy.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        var series = new LineSeries
                        {
                            Title = strategy.DisplayName,
                            Color = strategy.Color,
                            StrokeThickness = 2.0,
                            LineStyle = LineStyle.Solid
                        };

                        // Each point is plotted at its own RaceIndex, so the X positions come from
                        // the data, while the axis length came from curve counts and
                        // ExpectedTotalRaces.
                        foreach (var point in curve)
                        {
                            // CumulativeReturnRate is a ratio; it is multiplied by 100 to match
                            // the percent axis, so 0.85 is drawn at 85 and 1.0 lands on the
                            // break-even line.
                            series.Points.Add(new DataPoint(point.RaceIndex, point.CumulativeReturnRate * 100));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // 構成済み戦略の系列を追加（表示対象のみ）
        if (_configuredStrategies != null)
        {
            foreach (var cfg in _configuredStrategies)
            {
                if (cfg.IsSelected && cfg.ShowInGraph)
                {
                    if (cfg.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        var series = new LineSeries
                        {
                            Title = cfg.DisplayName,
                            Color = cfg.Color,
                            StrokeThickness = 2.0,
                            LineStyle = LineStyle.Solid
                        };

                        foreach (var point in curve)
                        {
                            series.Points.Add(new DataPoint(point.RaceIndex, point.CumulativeReturnRate * 100));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // ベースラインの系列を追加（表示対象のみ）
        if (_baselines != null)
        {
            foreach (var baseline in _baselines)
            {
                if (baseline.IsSelected && baseline.ShowInGraph)
                {
                    if (baseline.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        // Baselines are drawn slightly thinner than strategies (1.5 against 2.0),
                        // and any occurrence of "ベースライン" in the name is replaced with "BL" to
                        // shorten legend entries.
                        var series = new LineSeries
                        {
                            Title = baseline.DisplayName.Replace("ベースライン", "BL"), // グラフ上では短縮表示
                            Color = baseline.Color,
                            StrokeThickness = 1.5,
                            LineStyle = LineStyle.Solid
                        };

                        foreach (var point in curve)
                        {
                            series.Points.Add(new DataPoint(point.RaceIndex, point.CumulativeReturnRate * 100));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // 凡例
        plot.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendFontSize = 10
        });

        // Styling is applied after all series and the legend are added, so they all take the
        // current theme colours.
        OxyPlotThemeHelper.ApplyTheme(plot, CurrentTheme);

        return plot;
    }

    /// <summary>
    /// 残高推移チャートを生成する
    /// </summary>
    private PlotModel CreateBalancePlot(int maxRaceCount)
    {
        // Built from the same items and filters as the return chart, so both charts always show
        // the same set of series.
        var plot = new PlotModel
        {
            Title = "残高推移",
            TitleFontSize = 16,
            TitleFontWeight = 600
        };

        // X軸
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Title = "レース数",
            Minimum = 0,
            Maximum = maxRaceCount,
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None
        });

        // Y軸（残高）
        plot.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "残高 (円)",
            TitleFontSize = 12,
            FontSize = 11,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            StringFormat = "#,0"
        });

        // 戦略ごとの系列を追加（表示対象のみ）
        if (_strategies != null)
        {
            foreach (var strategy in _strategies)
            {
                if (strategy.IsSelected && strategy.ShowInGraph)
                {
                    if (strategy.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        var series = new LineSeries
                        {
                            Title = strategy.DisplayName,
                            Color = strategy.Color,
                            StrokeThickness = 2.0,
                            LineStyle = LineStyle.Solid
                        };

                        foreach (var point in curve)
                        {
                            // Balance is converted to double because OxyPlot data points take
                            // doubles; the Y axis has no fixed minimum, so it scales to the data
                            // and can show values below zero.
                            series.Points.Add(new DataPoint(point.RaceIndex, (double)point.Balance));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // 構成済み戦略の系列を追加（表示対象のみ）
        if (_configuredStrategies != null)
        {
            foreach (var cfg in _configuredStrategies)
            {
                if (cfg.IsSelected && cfg.ShowInGraph)
                {
                    if (cfg.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        var series = new LineSeries
                        {
                            Title = cfg.DisplayName,
                            Color = cfg.Color,
                            StrokeThickness = 2.0,
                            LineStyle = LineStyle.Solid
                        };

                        foreach (var point in curve)
                        {
                            series.Points.Add(new DataPoint(point.RaceIndex, (double)point.Balance));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // ベースラインの系列を追加（表示対象のみ）
        if (_baselines != null)
        {
            foreach (var baseline in _baselines)
            {
                if (baseline.IsSelected && baseline.ShowInGraph)
                {
                    if (baseline.Result?.ReturnCurve is { Count: > 0 } curve)
                    {
                        // Uses the same shortened name and thinner line as the return chart, so
                        // baseline legend entries match across both charts.
                        var series = new LineSeries
                        {
                            Title = baseline.DisplayName.Replace("ベースライン", "BL"), // グラフ上では短縮表示
                            Color = baseline.Color,
                            StrokeThickness = 1.5,
                            LineStyle = LineStyle.Solid
                        };

                        foreach (var point in curve)
                        {
                            series.Points.Add(new DataPoint(point.RaceIndex, (double)point.Balance));
                        }

                        plot.Series.Add(series);
                    }
                }
            }
        }

        // 凡例
        plot.Legends.Add(new Legend
        {
            LegendPosition = LegendPosition.TopRight,
            LegendFontSize = 10
        });

        // Without this call, a newly built plot would keep OxyPlot's default colours until the
        // next theme change.
        OxyPlotThemeHelper.ApplyTheme(plot, CurrentTheme);

        return plot;
    }

    /// <summary>
    /// データをクリアする
    /// </summary>
    public void Clear()
    {
        // Resetting ExpectedTotalRaces to 0 means that when nothing is shown, the rebuild sets
        // both plots to null instead of drawing empty axes.
        ExpectedTotalRaces = 0;
        // The source lists are kept, so if any item is still selected and shown with a curve, the
        // plots are rebuilt with that data rather than cleared.
        RebuildPlots();
    }
}
