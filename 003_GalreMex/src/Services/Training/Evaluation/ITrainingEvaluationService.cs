using Microsoft.ML;
using GalreMex.Services.Training.Evaluation.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Evaluation;

/// <summary>
/// 学習済みモデルの評価サービス（学習・検証・テスト各データの指標と特徴量重要度）
/// </summary>
public interface ITrainingEvaluationService
{
    /// <summary>
    /// モデルを評価する
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="model">学習済みモデル</param>
    /// <param name="fittedPreprocessor">学習済み前処理（特徴量重要度の計算に使う、無ければ null）</param>
    /// <param name="trainData">学習データ（null なら評価しない）</param>
    /// <param name="validationData">検証データ（null なら評価しない）</param>
    /// <param name="testData">テストデータ（null なら評価しない）</param>
    /// <param name="taskType">タスク種別</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <param name="featureColumns">特徴量列名</param>
    /// <param name="supportsFeatureImportance">特徴量重要度を計算するか</param>
    /// <param name="featureGroupMapping">特徴量グループ（グループ名 → 列名）</param>
    EvaluationResult Evaluate(
        MLContext mlContext,
        ITransformer model,
        ITransformer? fittedPreprocessor,
        IDataView? trainData,
        IDataView? validationData,
        IDataView? testData,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns,
        bool supportsFeatureImportance,
        Dictionary<string, List<string>>? featureGroupMapping = null);

    /// <summary>
    /// モデルを非同期で評価する（特徴量重要度の計算は進捗通知付き）
    /// </summary>
    /// <param name="onProgress">進捗通知（メッセージ, 0.0～1.0）</param>
    /// <param name="pfiCancellationToken">特徴量重要度（PFI）計算のキャンセルトークン</param>
    Task<EvaluationResult> EvaluateAsync(
        MLContext mlContext,
        ITransformer model,
        ITransformer? fittedPreprocessor,
        IDataView? trainData,
        IDataView? validationData,
        IDataView? testData,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns,
        bool supportsFeatureImportance,
        Action<string, double>? onProgress = null,
        CancellationToken pfiCancellationToken = default,
        Dictionary<string, List<string>>? featureGroupMapping = null);

    /// <summary>
    /// 単一データセットの予測結果を評価する
    /// </summary>
    EvaluationMetrics EvaluateSingle(MLContext mlContext, IDataView predictions, TaskType taskType, string labelColumnName);
}
