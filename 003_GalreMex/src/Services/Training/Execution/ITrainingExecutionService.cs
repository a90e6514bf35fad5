using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Execution.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training.Execution;

/// <summary>
/// 学習実行サービス（ハイパーパラメータチューニングと最終モデル学習）
/// </summary>
public interface ITrainingExecutionService
{
    /// <summary>
    /// チューニング（有効時）と最終モデル学習を実行する
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="trainerDefinition">学習アルゴリズム</param>
    /// <param name="trainData">学習データ</param>
    /// <param name="validationData">検証データ</param>
    /// <param name="tuningConfig">チューニング設定</param>
    /// <param name="transformationStats">変換統計</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <param name="featureColumnName">特徴量列名</param>
    /// <param name="maxDegreeOfParallelism">チューニングの最大並列数</param>
    /// <param name="seed">乱数シード</param>
    /// <param name="oaiDataPath">データセット（.oaidata）のパス（セッション保存用）</param>
    /// <param name="transformationSnapshot">確定したカラム変換設定（セッション保存用）</param>
    /// <param name="progress">進捗通知</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    Task<TrainingExecutionResult> ExecuteAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView? validationData,
        HyperparameterSearchConfig tuningConfig,
        TransformationStats transformationStats,
        string labelColumnName,
        string featureColumnName,
        int maxDegreeOfParallelism,
        int? seed,
        string oaiDataPath,
        Dictionary<string, TransformationConfig> transformationSnapshot,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 中断したチューニングセッションを再開し、最終モデルを学習する
    /// </summary>
    Task<TrainingExecutionResult> ResumeAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView? validationData,
        TuningSession session,
        TransformationStats? transformationStats,
        string labelColumnName,
        string featureColumnName,
        int? seed,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
