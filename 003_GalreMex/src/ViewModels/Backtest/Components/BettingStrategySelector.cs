/*
 * Holds the two strategy lists of the backtest screen, the factory's default strategies and
 * parameter-tuned instances, gives each a chart colour, and turns their selection and result
 * changes into change notifications for its own filtered views. The filtered properties are
 * recomputed on every read, so each item gets a PropertyChanged handler that raises the names of
 * the aggregates it affects. LoadStrategies fills the default list, while AddConfiguredStrategy
 * and RemoveConfiguredStrategy, the latter also reached through an instance's Remove command,
 * maintain the tuned list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using OxyPlot;
using Nordatra.WpfFoundation.Charts;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// 投資戦略選択用ビューモデル
/// 
/// 【設計方針】
/// - ObservableObject継承で変更通知対応
/// - 戦略ごとに異なる色を自動割り当て
/// </summary>
public class BettingStrategySelector : ObservableObject
{
    /// <summary>
    /// 戦略リストに割り当てる色
    /// </summary>
    private static readonly OxyColor[] StrategyColors =
    [
        OxyPlotSeriesPalette.CornflowerBlue,
        OxyPlotSeriesPalette.LimeGreen,
        OxyPlotSeriesPalette.Orange,
        OxyPlotSeriesPalette.BlueViolet,
        OxyPlotSeriesPalette.Tomato
    ];

    /// <summary>
    /// パラメータ調整済み戦略に割り当てる色
    /// </summary>
    private static readonly OxyColor[] ConfiguredStrategyColors =
    [
        OxyPlotSeriesPalette.DarkOrange,
        OxyPlotSeriesPalette.Crimson,
        OxyPlotSeriesPalette.DeepSkyBlue,
        OxyPlotSeriesPalette.Gold,
        OxyPlotSeriesPalette.MediumPurple,
        OxyPlotSeriesPalette.DarkTurquoise,
        OxyPlotSeriesPalette.DeepPink,
        OxyPlotSeriesPalette.LawnGreen
    ];
    
    /// <summary>
    /// Counts configured strategies added since the last ClearConfiguredStrategies and is not
    /// decremented on removal, so after adding three and removing one, the next instance gets the
    /// fourth colour, Gold.
    /// </summary>
    private int _configuredColorIndex;
    
    /// <summary>
    /// 操作可能な戦略アイテム一覧
    /// </summary>
    public ObservableCollection<SelectableStrategyItem> SelectableStrategies { get; } = new();

    /// <summary>
    /// パラメータ調整で生成した戦略インスタンスのリスト
    /// </summary>
    public ObservableCollection<ConfiguredStrategyInstance> ConfiguredStrategies { get; } = new();

    /// <summary>
    /// 選択された（IsSelected = true）戦略アイテム
    /// </summary>
    public IEnumerable<SelectableStrategyItem> SelectedStrategies =>
        SelectableStrategies.Where(s => s.IsSelected);

    /// <summary>
    /// 選択された（IsSelected = true）パラメータ調整済み戦略インスタンス
    /// </summary>
    public IEnumerable<ConfiguredStrategyInstance> SelectedConfiguredStrategies =>
        ConfiguredStrategies.Where(s => s.IsSelected);

    /// <summary>
    /// 選択された結果あり戦略アイテム（デフォルト戦略）
    /// </summary>
    public IEnumerable<SelectableStrategyItem> SelectedStrategiesWithResults =>
        SelectableStrategies.Where(s => s.IsSelected && s.HasResult);

    /// <summary>
    /// 選択された結果あり戦略インスタンス（パラメータ調整戦略）
    /// </summary>
    public IEnumerable<ConfiguredStrategyInstance> SelectedConfiguredStrategiesWithResults =>
        ConfiguredStrategies.Where(s => s.IsSelected && s.HasResult);

    /// <summary>
    /// すべての選択された結果あり戦略（デフォルト + パラメータ調整）
    /// </summary>
    public IEnumerable<object> AllSelectedStrategiesWithResults =>
        SelectedStrategiesWithResults.Cast<object>().Concat(SelectedConfiguredStrategiesWithResults.Cast<object>());

    /// <summary>
    /// 選択されている戦略があるか
    /// </summary>
    public bool HasSelectedStrategies =>
        SelectableStrategies.Any(s => s.IsSelected) || ConfiguredStrategies.Any(s => s.IsSelected);
    
    /// <summary>
    /// パラメータ調整済み戦略が存在するか
    /// </summary>
    public bool HasConfiguredStrategies => ConfiguredStrategies.Count > 0;

    /// <summary>
    /// 選択された戦略のID一覧を取得（デフォルト + パラメータ調整）
    /// </summary>
    public IEnumerable<string> SelectedStrategyIds =>
        SelectedStrategies.Select(s => s.Id).Concat(SelectedConfiguredStrategies.Select(s => s.Id));
    
    /// <summary>
    /// 戦略リストを読み込む
    /// </summary>
    public void LoadStrategies(IBettingStrategyFactory factory)
    {
        // Clearing first means a repeated call replaces the default strategies instead of
        // appending to them.
        SelectableStrategies.Clear();
        
        var strategies = factory.GetAvailableStrategies();
        // Colours cycle by position: with seven strategies the sixth and seventh reuse
        // CornflowerBlue and LimeGreen (5 % 5 = 0, 6 % 5 = 1).
        for (int i = 0; i < strategies.Count; i++)
        {
            var strategy = strategies[i];
            var item = new SelectableStrategyItem
            {
                Id = strategy.Id,
                DisplayName = strategy.DisplayName,
                Color = StrategyColors[i % StrategyColors.Length]
            };
            
            // 選択状態・結果の変更を監視
            item.PropertyChanged += (_, e) =>
            {
                // A selection change can alter every selection-based aggregate, while a result
                // change only affects the with-results filters, the only ones that test HasResult.
                if (e.PropertyName == nameof(SelectableStrategyItem.IsSelected))
                {
                    OnPropertyChanged(nameof(HasSelectedStrategies));
                    OnPropertyChanged(nameof(SelectedStrategies));
                    OnPropertyChanged(nameof(SelectedStrategyIds));
                    OnPropertyChanged(nameof(SelectedStrategiesWithResults));
                    OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
                }
                else if (e.PropertyName == nameof(SelectableStrategyItem.Result) ||
                         e.PropertyName == nameof(SelectableStrategyItem.HasResult))
                {
                    OnPropertyChanged(nameof(SelectedStrategiesWithResults));
                    OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
                }
            };
            
            // The handler is attached before the item is added, so selecting the first item below
            // already raises the aggregate notifications.
            SelectableStrategies.Add(item);
        }
        
        // デフォルトで最初の戦略を選択
        if (SelectableStrategies.Count > 0)
        {
            SelectableStrategies[0].IsSelected = true;
        }
    }
    
    /// <summary>
    /// すべての結果をクリア
    /// </summary>
    public void ClearResults()
    {
        foreach (var item in SelectableStrategies)
        {
            item.Result = null;
        }
        
        // Result is an observable property on ConfiguredStrategyInstance, so each reset to null
        // raises notifications through the handler attached in AddConfiguredStrategy.
        foreach (var instance in ConfiguredStrategies)
        {
            instance.Result = null;
        }
    }
    
    /// <summary>
    /// パラメータ調整済み戦略を追加
    /// </summary>
    /// <param name="strategy">戦略インスタンス</param>
    /// <param name="templateId">元の戦略ID</param>
    /// <param name="parameters">パラメータ</param>
    /// <returns>追加されたインスタンス</returns>
    public ConfiguredStrategyInstance AddConfiguredStrategy(IBettingStrategy strategy, string templateId, Dictionary<string, object>? parameters = null)
    {
        // The colour is read before the counter is incremented: the first instance gets
        // DarkOrange, and the ninth wraps back to DarkOrange (8 % 8 = 0).
        var instance = new ConfiguredStrategyInstance(strategy, templateId, parameters)
        {
            Color = ConfiguredStrategyColors[_configuredColorIndex % ConfiguredStrategyColors.Length]
        };
        _configuredColorIndex++;
        
        // 削除要求時のハンドラを設定
        instance.OnRemoveRequested = RemoveConfiguredStrategy;
        
        // 選択状態・結果の変更を監視
        instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConfiguredStrategyInstance.IsSelected))
            {
                OnPropertyChanged(nameof(HasSelectedStrategies));
                OnPropertyChanged(nameof(SelectedConfiguredStrategies));
                OnPropertyChanged(nameof(SelectedStrategyIds));
                OnPropertyChanged(nameof(SelectedConfiguredStrategiesWithResults));
                OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
            }
            else if (e.PropertyName == nameof(ConfiguredStrategyInstance.Result) ||
                     e.PropertyName == nameof(ConfiguredStrategyInstance.HasResult))
            {
                OnPropertyChanged(nameof(SelectedConfiguredStrategiesWithResults));
                OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
            }
        };
        
        // A new instance starts selected and without a result, so the with-results aggregates are
        // unchanged and only the count and selection notifications are raised.
        ConfiguredStrategies.Add(instance);
        OnPropertyChanged(nameof(HasConfiguredStrategies));
        OnPropertyChanged(nameof(HasSelectedStrategies));
        OnPropertyChanged(nameof(SelectedConfiguredStrategies));
        OnPropertyChanged(nameof(SelectedStrategyIds));
        
        return instance;
    }
    
    /// <summary>
    /// パラメータ調整済み戦略を削除
    /// </summary>
    public void RemoveConfiguredStrategy(ConfiguredStrategyInstance instance)
    {
        // Remove returns false for an instance that is not in the list, such as one whose Remove
        // command is invoked a second time; nothing is raised then.
        if (ConfiguredStrategies.Remove(instance))
        {
            OnPropertyChanged(nameof(HasConfiguredStrategies));
            OnPropertyChanged(nameof(HasSelectedStrategies));
            OnPropertyChanged(nameof(SelectedConfiguredStrategies));
            OnPropertyChanged(nameof(SelectedStrategyIds));
            OnPropertyChanged(nameof(SelectedConfiguredStrategiesWithResults));
            OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
        }
    }

    /// <summary>
    /// すべてのパラメータ調整済み戦略をクリア（リセット時に使用）
    /// </summary>
    public void ClearConfiguredStrategies()
    {
        // Resetting the counter makes the next added instance start again at DarkOrange.
        ConfiguredStrategies.Clear();
        _configuredColorIndex = 0;
        OnPropertyChanged(nameof(HasConfiguredStrategies));
        OnPropertyChanged(nameof(HasSelectedStrategies));
        OnPropertyChanged(nameof(SelectedConfiguredStrategies));
        OnPropertyChanged(nameof(SelectedStrategyIds));
        OnPropertyChanged(nameof(SelectedConfiguredStrategiesWithResults));
        OnPropertyChanged(nameof(AllSelectedStrategiesWithResults));
    }
}
