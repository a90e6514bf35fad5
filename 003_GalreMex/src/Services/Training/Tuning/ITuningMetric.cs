using Microsoft.ML;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// ハイパーパラメータチューニングの評価指標（目的関数）
/// </summary>
public interface ITuningMetric
{
    /// <summary>
    /// 指標名（進捗表示・結果記録に使う）
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 値が高いほど良い指標か
    /// </summary>
    bool IsHigherBetter { get; }

    /// <summary>
    /// 予測結果を評価してスコアを返す
    /// </summary>
    /// <param name="mlContext">MLContext</param>
    /// <param name="predictions">モデルの予測結果（Transform 後の DataView）</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    Task<double> EvaluateAsync(
        MLContext mlContext,
        IDataView predictions,
        string labelColumnName,
        CancellationToken cancellationToken = default);
}
