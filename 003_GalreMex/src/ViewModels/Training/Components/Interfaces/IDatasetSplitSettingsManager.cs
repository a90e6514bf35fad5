using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// データセット分割設定を管理するマネージャーのインターフェース
/// </summary>
public interface IDatasetSplitSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 学習データの分割比率 (0.0～1.0)
    /// </summary>
    float TrainRatio { get; set; }

    /// <summary>
    /// 検証データの分割比率 (0.0～1.0)
    /// </summary>
    float ValidationRatio { get; set; }

    /// <summary>
    /// テストデータの分割比率（自動計算: 1.0 - TrainRatio - ValidationRatio）
    /// </summary>
    float TestRatio { get; }

    /// <summary>
    /// 時系列分割を使用するか
    /// </summary>
    bool UseTimeSeriesSplit { get; set; }

    /// <summary>
    /// 追加学習時のランダムシード（0=前回と同じ、-1=ランダム、正の値=固定シード）
    /// </summary>
    int RandomSeed { get; set; }

    /// <summary>
    /// 現在の設定から分割オプションを生成します
    /// </summary>
    /// <returns>データセット分割オプション</returns>
    DatasetSplitOptions CreateSplitOptions();

    /// <summary>
    /// 設定値のバリデーションを行います
    /// </summary>
    /// <returns>バリデーションエラーメッセージ。エラーがない場合はnull</returns>
    string? Validate();

    /// <summary>
    /// チューニング無効時のUI用のデフォルト値を設定します
    /// </summary>
    void SetForTuningDisabled();

    /// <summary>
    /// デフォルト分割比率を設定します
    /// </summary>
    void SetDefaultRatios();
}
