/*
 * A column transformer that is fitted on values, with or without targets, before use. Each input
 * value then maps to a double array, and GetOutputColumnNames gives the matching output column
 * names. Its ColumnStats can be read out or set.
 */
using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation;

public interface ITransformer
{
    ModelConfig.Models.TransformationType Type { get; }

    void Fit(IEnumerable<object?> values, string columnName);
    void FitWithTarget(
        IEnumerable<object?> values,
        IEnumerable<double> targets,
        string columnName
    );

    double[] Transform(object? value);

    string[] GetOutputColumnNames(string inputColumnName);

    ColumnStats GetStats();

    void SetStats(ColumnStats stats);

    bool IsFitted { get; }
}
