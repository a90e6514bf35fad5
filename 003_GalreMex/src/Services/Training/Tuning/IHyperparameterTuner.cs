using Microsoft.ML;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// ハイパーパラメータチューナー
/// </summary>
public interface IHyperparameterTuner
{
    /// <summary>
    /// 探索空間を試行してベストパラメータを求める
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="trainerDefinition">学習アルゴリズム</param>
    /// <param name="trainData">学習データ</param>
    /// <param name="validationData">検証データ（null の場合は学習データで評価）</param>
    /// <param name="config">探索設定</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <param name="featureColumnName">特徴量列名</param>
    /// <param name="progress">進捗通知</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    Task<TuningResult> TuneAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView? validationData,
        HyperparameterSearchConfig config,
        string labelColumnName = "Label",
        string featureColumnName = "Features",
        IProgress<TuningProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
