/*
 * Evaluates trial predictions with a standard ML.NET metric chosen from a metric type and a task
 * type. The constructor rejects ReturnRate and any metric the task does not support, so Evaluate
 * only sees valid pairings. Auto is resolved to a per-task default by identical logic in Evaluate
 * and GetMetricName, which keeps the reported name aligned with the computed value. Evaluation
 * runs synchronously and is wrapped in an already completed task, and every metric is reported as
 * higher-is-better.
 */
using Microsoft.ML;
using GalreMex.Services.Training.Models;
using Serilog;

namespace GalreMex.Services.Training.Tuning.Metrics;

/// <summary>
/// 標準評価指標を提供するクラス
/// 回収率以外の標準メトリック (AUC / Accuracy / F1 / R²) を提供
/// </summary>
public class StandardMetric : ITuningMetric
{
    private readonly TuningMetricType _metricType;
    private readonly GalreMex.Services.Training.Models.TaskType _taskType;

    /// <summary>
    /// StandardMetricのコンストラクタ
    /// </summary>
    /// <param name="metricType">評価指標のタイプ</param>
    /// <param name="taskType">タスクタイプ（分類/回帰）</param>
    /// <exception cref="ArgumentException">
    /// 指定した評価指標がタスクタイプに対応していない場合
    /// </exception>
    /// <remarks>
    /// <see cref="TuningMetricType.ReturnRate"/> はこのクラスでは取り扱わず、
    /// 専用の <see cref="ReturnRateMetric"/> を使用してください。
    /// </remarks>
    public StandardMetric(TuningMetricType metricType, GalreMex.Services.Training.Models.TaskType taskType)
    {
        // ReturnRateは専用クラス(ReturnRateMetric)で扱うべきなので、ここでは取り扱わない
        if (metricType == TuningMetricType.ReturnRate)
        {
            // ReturnRate is rejected before the task check, so it never reaches the validation
            // switch.
            throw new ArgumentException(
                "回収率メトリックはReturnRateMetricクラスを使用してください。",
                nameof(metricType));
        }

        // 評価指標とタスクタイプの整合性を検証
        ValidateMetricTypeForTask(metricType, taskType);

        _metricType = metricType;
        _taskType = taskType;
    }

    /// <summary>
    /// 評価指標のタイプに対応するタスクタイプの整合性を検証
    /// </summary>
    /// <param name="metricType">評価指標のタイプ</param>
    /// <param name="taskType">タスクタイプ</param>
    /// <exception cref="ArgumentException">
    /// 指定した評価指標がタスクタイプに対応していない場合
    /// </exception>
    private static void ValidateMetricTypeForTask(TuningMetricType metricType, GalreMex.Services.Training.Models.TaskType taskType)
    {
        // AUTO はタスクから自動解決される
        if (metricType == TuningMetricType.Auto) return;

        // 評価指標ごとに対応タスクタイプをチェック
        var isValid = metricType switch
        {
            TuningMetricType.AUC => taskType == GalreMex.Services.Training.Models.TaskType.BinaryClassification,
            TuningMetricType.F1Score => taskType == GalreMex.Services.Training.Models.TaskType.BinaryClassification,
            TuningMetricType.Accuracy => taskType == GalreMex.Services.Training.Models.TaskType.BinaryClassification
                                       || taskType == GalreMex.Services.Training.Models.TaskType.MulticlassClassification,
            TuningMetricType.RSquared => taskType == GalreMex.Services.Training.Models.TaskType.Regression,
            _ => false
        };

        // Example: RSquared with BinaryClassification makes isValid false, and the message says
        // the metric is for regression only. Metric types not covered by either switch get the
        // unknown description.
        if (!isValid)
        {
            // タスクタイプごとの対応評価指標に応じたエラーメッセージを生成
            var taskTypeDescription = metricType switch
            {
                TuningMetricType.AUC => "二値分類",
                TuningMetricType.F1Score => "二値分類",
                TuningMetricType.Accuracy => "二値分類、多クラス分類",
                TuningMetricType.RSquared => "回帰",
                _ => "不明"
            };

            throw new ArgumentException(
                $"評価指標 '{metricType}' はタスクタイプ '{taskType}' に対応していません。" +
                $"この指標は {taskTypeDescription} タスクでのみ使用できます。",
                nameof(metricType));
        }
    }

    /// <summary>
    /// The name is recomputed on each access with the same Auto resolution as Evaluate; for
    /// example, Auto on a multiclass task reports MacroAccuracy.
    /// </summary>
    public string Name => GetMetricName();
    /// <summary>
    /// This is true for every metric here, including R², which can be negative.
    /// </summary>
    public bool IsHigherBetter => true;

    public Task<double> EvaluateAsync(
        MLContext mlContext,
        IDataView predictions,
        string labelColumnName,
        CancellationToken cancellationToken = default)
    {
        // Evaluate runs before the task is created, so evaluation errors are thrown directly by
        // this call rather than carried in the returned task.
        return Task.FromResult(Evaluate(mlContext, predictions, labelColumnName));
    }

    private double Evaluate(
        MLContext mlContext,
        IDataView predictions,
        string labelColumnName)
    {
        // 評価指標とタスクタイプの整合性はコンストラクタで検証済み
        // AUTO はタスクの既定指標へ解決してから評価する（GetMetricName も同じ解決を使う）
        var effective = _metricType == TuningMetricType.Auto
            ? GetDefaultMetricForTask(_taskType)
            : _metricType;

        // The guarded Accuracy arm must come before the unguarded one: binary tasks use the binary
        // evaluator's Accuracy, and multiclass tasks use MacroAccuracy computed from the fixed
        // Score and PredictedLabel columns.
        return effective switch
        {
            TuningMetricType.AUC => GalreMex.Services.Training.Evaluation.BinaryClassificationEvaluator
                .Evaluate(mlContext, predictions, labelColumnName).AreaUnderRocCurve,
            TuningMetricType.Accuracy when _taskType == GalreMex.Services.Training.Models.TaskType.BinaryClassification => GalreMex.Services.Training.Evaluation.BinaryClassificationEvaluator
                .Evaluate(mlContext, predictions, labelColumnName).Accuracy,
            TuningMetricType.Accuracy => mlContext.MulticlassClassification
                .Evaluate(predictions, labelColumnName, "Score", "PredictedLabel").MacroAccuracy,
            TuningMetricType.F1Score => GalreMex.Services.Training.Evaluation.BinaryClassificationEvaluator
                .Evaluate(mlContext, predictions, labelColumnName).F1Score,
            TuningMetricType.RSquared => mlContext.Regression
                .Evaluate(predictions, labelColumnName).RSquared,
            _ => throw new ArgumentException($"未対応のメトリックタイプ: {effective}")
        };
    }

    /// <summary>
    /// The resolution must match Evaluate's, or the logged name would differ from the metric
    /// actually computed.
    /// </summary>
    private string GetMetricName()
    {
        // Evaluate と同じ既定解決
        var effective = _metricType == TuningMetricType.Auto
            ? GetDefaultMetricForTask(_taskType)
            : _metricType;

        return effective switch
        {
            TuningMetricType.AUC => "AUC",
            TuningMetricType.Accuracy => _taskType == GalreMex.Services.Training.Models.TaskType.MulticlassClassification ? "MacroAccuracy" : "Accuracy",
            TuningMetricType.F1Score => "F1Score",
            TuningMetricType.RSquared => "R²",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Any task type not listed resolves Auto to AUC, so its predictions go to the binary
    /// evaluator.
    /// </summary>
    private static TuningMetricType GetDefaultMetricForTask(GalreMex.Services.Training.Models.TaskType taskType) => taskType switch
    {
        GalreMex.Services.Training.Models.TaskType.BinaryClassification => TuningMetricType.AUC,
        GalreMex.Services.Training.Models.TaskType.Regression => TuningMetricType.RSquared,
        GalreMex.Services.Training.Models.TaskType.MulticlassClassification => TuningMetricType.Accuracy,
        _ => TuningMetricType.AUC
    };
}
