using System.Collections.Generic;
using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Execution.Models;

/// <summary>
/// 統合学習実行結果
/// チューニングと最終学習の両方の結果を含む
/// </summary>
public class TrainingExecutionResult
{
    /// <summary>
    /// 学習済みモデル
    /// </summary>
    public ITransformer? Model { get; set; }

    /// <summary>
    /// 最終的に使用されたパラメータ
    /// </summary>
    public Dictionary<string, object> BestParameters { get; set; } = new();

    /// <summary>
    /// チューニング結果（チューニング無効時はnull）
    /// </summary>
    public TuningResult? TuningResult { get; set; }

    /// <summary>
    /// 実行時に解決した有効並列数
    /// </summary>
    public int EffectiveParallelism { get; set; } = 1;

    /// <summary>
    /// 変換統計
    /// </summary>
    public TransformationStats? TransformationStats { get; set; }
}
