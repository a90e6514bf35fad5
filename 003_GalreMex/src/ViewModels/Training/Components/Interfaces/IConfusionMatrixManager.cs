using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 混同行列の表示を管理するマネージャーのインターフェース
/// </summary>
public interface IConfusionMatrixManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 混同行列を表示するかどうか
    /// </summary>
    bool ShowConfusionMatrix { get; set; }

    #region 学習データ混同行列

    /// <summary>学習データ TP（True Positive）</summary>
    string TrainTP { get; set; }

    /// <summary>学習データ TN（True Negative）</summary>
    string TrainTN { get; set; }

    /// <summary>学習データ FP（False Positive）</summary>
    string TrainFP { get; set; }

    /// <summary>学習データ FN（False Negative）</summary>
    string TrainFN { get; set; }

    #endregion

    #region 検証データ混同行列

    /// <summary>検証データ TP（True Positive）</summary>
    string ValTP { get; set; }

    /// <summary>検証データ TN（True Negative）</summary>
    string ValTN { get; set; }

    /// <summary>検証データ FP（False Positive）</summary>
    string ValFP { get; set; }

    /// <summary>検証データ FN（False Negative）</summary>
    string ValFN { get; set; }

    #endregion

    #region テストデータ混同行列

    /// <summary>テストデータ TP（True Positive）</summary>
    string TestTP { get; set; }

    /// <summary>テストデータ TN（True Negative）</summary>
    string TestTN { get; set; }

    /// <summary>テストデータ FP（False Positive）</summary>
    string TestFP { get; set; }

    /// <summary>テストデータ FN（False Negative）</summary>
    string TestFN { get; set; }

    #endregion

    /// <summary>
    /// 全データ分割の評価指標から混同行列を更新する
    /// </summary>
    /// <param name="trainMetrics">学習データの評価指標</param>
    /// <param name="valMetrics">検証データの評価指標</param>
    /// <param name="testMetrics">テストデータの評価指標</param>
    void UpdateFromAllMetrics(
        EvaluationMetrics trainMetrics,
        EvaluationMetrics valMetrics,
        EvaluationMetrics testMetrics);

    /// <summary>
    /// 単一の評価指標から混同行列を更新する（後方互換性）
    /// </summary>
    /// <param name="metrics">評価指標</param>
    void UpdateFromMetrics(EvaluationMetrics metrics);

    /// <summary>
    /// 混同行列をリセットする
    /// </summary>
    void Reset();
}
