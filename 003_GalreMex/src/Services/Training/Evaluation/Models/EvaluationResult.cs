/*
 * Groups train, validation and test metrics with feature importance; every property starts null
 * and must be assigned before it is read.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Evaluation.Models;

public class EvaluationResult
{
    public EvaluationMetrics TrainMetrics { get; set; } = null!;

    public EvaluationMetrics ValidationMetrics { get; set; } = null!;

    public EvaluationMetrics TestMetrics { get; set; } = null!;

    public Dictionary<string, float> FeatureImportance { get; set; } = null!;
}
