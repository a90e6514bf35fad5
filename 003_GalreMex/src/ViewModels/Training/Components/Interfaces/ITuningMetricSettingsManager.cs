using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// チューニング指標設定を管理するマネージャーのインターフェース
/// </summary>
public interface ITuningMetricSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// チューニング指標タイプのリスト
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<TuningMetricTypeItem> TuningMetricTypes { get; }

    /// <summary>
    /// 選択されたチューニング指標
    /// </summary>
    TuningMetricTypeItem? SelectedTuningMetric { get; set; }

    /// <summary>
    /// 回収率が選択されているかどうか
    /// </summary>
    bool IsReturnRateSelected { get; }

    /// <summary>
    /// 利用可能な馬券戦略のリスト（チューニング指標で回収率選択時のみ表示）
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<BettingStrategyItem> AvailableBettingStrategies { get; }

    /// <summary>
    /// チューニング指標で選択された馬券戦略
    /// </summary>
    BettingStrategyItem? SelectedBettingStrategy { get; set; }

    /// <summary>
    /// タスク種別変更時にチューニング指標の可用性を更新します
    /// </summary>
    void UpdateTuningMetricAvailability(TaskType taskType);
}
