namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習実行に関わる設定を<b>単一情報源</b>として保持するインターフェース。
/// </summary>
public interface ITrainingRunSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 試行回数による停止を使用するか
    /// </summary>
    bool UseMaxTrials { get; set; }

    /// <summary>
    /// 最大試行回数
    /// </summary>
    int MaxTrials { get; set; }

    /// <summary>
    /// 時間による停止を使用するか
    /// </summary>
    bool UseMaxTime { get; set; }

    /// <summary>
    /// 最大時間（分）
    /// </summary>
    int MaxTimeMinutes { get; set; }

    /// <summary>
    /// 停止限界を使用するかどうか（チェックボックス）
    /// </summary>
    bool UseStoppingLimits { get; set; }

    /// <summary>
    /// 停止限界の選択が無効（未選択）かどうか
    /// </summary>
    bool IsStoppingLimitMissing { get; }

    /// <summary>
    /// 学習のランダムシード（0=前回と同じ、-1=ランダム、正の値=固定シード）
    /// </summary>
    int TrainingSeed { get; set; }

    /// <summary>
    /// 特徴量の重要度算出を有効にするか
    /// </summary>
    bool EnableFeatureImportance { get; set; }

    /// <summary>
    /// 自動チューニングを有効にするか
    /// </summary>
    bool EnableAutoTuning { get; set; }
}
