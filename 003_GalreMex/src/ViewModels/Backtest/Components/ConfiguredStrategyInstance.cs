/*
 * Represents one parameter-tuned strategy in the backtest comparison: it keeps the strategy, its
 * template id and its own copy of the parameters, and holds selection, graph-visibility and result
 * state for binding. The display properties format Result on every read and fall back to "-" when
 * there is none. When Result changes, the generated hook raises notifications for all of them and
 * rebuilds the numbered bet list. Removal is delegated to whatever handler the owner stores in
 * OnRemoveRequested.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using OxyPlot;
using WpfColor = System.Windows.Media.Color;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// パラメータ調整済み戦略のインスタンス
/// パラメータ調整ダイアログで生成した戦略を保持
/// </summary>
public partial class ConfiguredStrategyInstance : ObservableObject
{
    /// <summary>戦略インスタンス</summary>
    public IBettingStrategy Strategy { get; }
    
    /// <summary>戦略テンプレートID</summary>
    public string TemplateId { get; }
    
    /// <summary>調整されたパラメータ</summary>
    public IReadOnlyDictionary<string, object> Parameters { get; }
    
    /// <summary>表示用ID（元の戦略と同じ）</summary>
    public string Id => Strategy.Id;

    /// <summary>表示用戦略名（プロパティ表示用）</summary>
    public string DisplayName => Strategy.DisplayName;

    /// <summary>表示色（グラフ表示用）</summary>
    public OxyColor Color { get; set; } = OxyColors.Orange;

    /// <summary>WPF用の色（バッジ背景色用）</summary>
    public WpfColor WpfColor => WpfColor.FromRgb(Color.R, Color.G, Color.B);
    
    /// <summary>選択状態</summary>
    [ObservableProperty]
    private bool _isSelected = true;
    
    /// <summary>グラフ表示可否</summary>
    [ObservableProperty]
    private bool _showInGraph = true;

    /// <summary>削除要求時のハンドラ（BettingStrategySelector から設定される）</summary>
    public System.Action<ConfiguredStrategyInstance>? OnRemoveRequested { get; set; }
    
    /// <summary>バックテスト結果</summary>
    [ObservableProperty]
    private BacktestResult? _result;

    /// <summary>ベット結果表示アイテム（プロパティ表示用）</summary>
    public ObservableCollection<BetResultDisplayItem> BetResultDisplayItems { get; } = new();

    /// <summary>
    /// Called by the generated Result setter after the value changes; without these raises, bound
    /// text such as HitRateDisplay (0.256 shown as 25.6%) or TotalProfitDisplay (12345 shown as
    /// +12,345円, 0 as 0円) would keep showing the old result.
    /// </summary>
    partial void OnResultChanged(BacktestResult? value)
    {
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(HitRateDisplay));
        OnPropertyChanged(nameof(ReturnRateDisplay));
        OnPropertyChanged(nameof(TotalProfitDisplay));
        OnPropertyChanged(nameof(MaxDrawdownDisplay));
        OnPropertyChanged(nameof(TotalRacesDisplay));
        OnPropertyChanged(nameof(HitsDisplay));
        OnPropertyChanged(nameof(TotalInvestmentDisplay));
        OnPropertyChanged(nameof(TotalReturnDisplay));

        // The list is rebuilt from scratch and numbered from 1 in BetResults order; a null result
        // or null BetResults leaves it empty.
        BetResultDisplayItems.Clear();
        if (value?.BetResults != null)
        {
            var index = 1;
            foreach (var bet in value.BetResults)
            {
                BetResultDisplayItems.Add(new BetResultDisplayItem(bet, index++));
            }
        }
    }

    public ConfiguredStrategyInstance(
        IBettingStrategy strategy,
        string templateId,
        Dictionary<string, object>? parameters = null)
    {
        Strategy = strategy;
        TemplateId = templateId;
        // The dictionary is copied, so later changes to the caller's dictionary do not alter this
        // instance; null becomes an empty dictionary.
        Parameters = parameters != null ? new Dictionary<string, object>(parameters) : new Dictionary<string, object>();
    }

    // ============================================
    // コマンド
    // ============================================
    
    /// <summary>
    /// 削除コマンド
    /// </summary>
    [RelayCommand]
    private void Remove()
    {
        // Does nothing when no handler has been set, for example for an instance created without
        // going through BettingStrategySelector.AddConfiguredStrategy.
        OnRemoveRequested?.Invoke(this);
    }
    
    // ============================================
    // 表示用プロパティ
    // ============================================
    
    /// <summary>
    /// 結果があるか
    /// </summary>
    public bool HasResult => Result != null;
    
    /// <summary>
    /// 的中率表示用文字列
    /// </summary>
    public string HitRateDisplay => Result != null ? $"{Result.HitRate * 100:F1}%" : "-";
    
    /// <summary>
    /// 回収率表示用文字列
    /// </summary>
    public string ReturnRateDisplay => Result != null ? $"{Result.ReturnRate * 100:F1}%" : "-";
    
    /// <summary>
    /// 収支表示用文字列
    /// </summary>
    public string TotalProfitDisplay => Result != null ? $"{Result.TotalProfit:+#,0;-#,0;0}円" : "-";
    
    /// <summary>
    /// 最大ドローダウン表示用文字列
    /// </summary>
    public string MaxDrawdownDisplay => Result != null ? $"{Result.MaxDrawdown:N0}円" : "-";
    
    /// <summary>
    /// 総レース数表示用文字列
    /// </summary>
    public string TotalRacesDisplay => Result != null ? $"{Result.TotalRaces:N0}" : "-";
    
    /// <summary>
    /// 的中数表示用文字列
    /// </summary>
    public string HitsDisplay => Result != null ? $"{Result.Hits:N0}" : "-";
    
    /// <summary>
    /// 総投資額表示用文字列
    /// </summary>
    public string TotalInvestmentDisplay => Result != null ? $"{Result.TotalInvestment:N0}円" : "-";
    
    /// <summary>
    /// 総払戻表示用文字列
    /// </summary>
    public string TotalReturnDisplay => Result != null ? $"{Result.TotalReturn:N0}円" : "-";
}
