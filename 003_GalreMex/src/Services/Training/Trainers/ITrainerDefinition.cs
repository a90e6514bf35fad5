using Microsoft.ML;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 学習アルゴリズム（トレーナー）の定義。
/// 表示情報・対応タスク・ハイパーパラメータ・探索空間と、学習器（Estimator）の生成を提供する。
/// </summary>
public interface ITrainerDefinition
{
    /// <summary>
    /// 一意なID（保存済みの選択やセッションの参照キー）
    /// </summary>
    string Id { get; }

    /// <summary>
    /// 表示名
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// 説明
    /// </summary>
    string Description { get; }

    /// <summary>
    /// 対応するタスク種別
    /// </summary>
    TaskType SupportedTask { get; }

    /// <summary>
    /// 特徴量重要度の計算に対応しているか
    /// </summary>
    bool SupportsFeatureImportance { get; }

    /// <summary>
    /// TorchSharp ベースのトレーナーか（GPU 利用・並列度の判定に使う）
    /// </summary>
    bool IsTorchSharpBased { get; }

    /// <summary>
    /// 反復回数を表すハイパーパラメータ名（木の数、エポック数など）。持たない場合は null。
    /// </summary>
    string? IterationParameterName { get; }

    /// <summary>
    /// 反復回数パラメータの表示名。持たない場合は null。
    /// </summary>
    string? IterationParameterDisplayName { get; }

    /// <summary>
    /// 反復回数の既定の探索候補値。持たない場合は null。
    /// </summary>
    int[]? DefaultIterationSearchValues { get; }

    /// <summary>
    /// モデル内（学習中のエポック単位）の Early Stopping に対応しているか
    /// </summary>
    bool SupportsModelLevelEarlyStopping { get; }

    /// <summary>
    /// Early Stopping 有効時に反復回数として固定で使う値。null の場合は固定しない。
    /// </summary>
    int? EarlyStoppingIterationValue { get; }

    /// <summary>
    /// チューニング可能なハイパーパラメータの定義
    /// </summary>
    IReadOnlyList<HyperparameterDefinition> Hyperparameters { get; }

    /// <summary>
    /// 既定のパラメータ（パラメータ名 → 値）
    /// </summary>
    Dictionary<string, object> GetDefaultParameters();

    /// <summary>
    /// 既定の探索空間（パラメータ名 → 候補値）
    /// </summary>
    Dictionary<string, object[]> GetDefaultSearchSpace();

    /// <summary>
    /// 反復回数の候補値を差し替えた探索空間。null または空の場合は既定の探索空間のまま。
    /// </summary>
    /// <param name="customIterationValues">反復回数のカスタム候補値</param>
    Dictionary<string, object[]> GetSearchSpaceWithIterations(int[]? customIterationValues);

    /// <summary>
    /// 指定パラメータで未学習の学習器を作成する
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="parameters">ハイパーパラメータ</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <param name="featureColumnName">特徴量列名</param>
    IEstimator<ITransformer> CreateTrainer(
        MLContext mlContext,
        Dictionary<string, object> parameters,
        string labelColumnName = "Label",
        string featureColumnName = "Features");
}
