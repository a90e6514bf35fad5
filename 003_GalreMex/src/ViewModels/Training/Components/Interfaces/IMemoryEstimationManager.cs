using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Memory;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// メモリ推定を管理するマネージャーのインターフェース
/// </summary>
public interface IMemoryEstimationManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// メモリ推定結果
    /// </summary>
    MemoryEstimationResult? MemoryEstimation { get; }

    /// <summary>
    /// メモリ推定が利用できないかどうか
    /// </summary>
    bool MemoryEstimationUnavailable { get; }

    /// <summary>
    /// メモリ推定情報を表示するかどうか
    /// </summary>
    bool ShowMemoryEstimation { get; }

    /// <summary>
    /// メモリ推定利用不可メッセージを表示するかどうか
    /// </summary>
    bool ShowMemoryEstimationUnavailable { get; }

    /// <summary>
    /// メモリ推定情報を更新します
    /// </summary>
    void UpdateMemoryEstimation();

    /// <summary>
    /// 指定したファイルの情報からメモリ使用量を推定します
    /// </summary>
    System.Threading.Tasks.Task<MemoryEstimationResult?> EstimateMemoryUsageForFileAsync(
        string filePath,
        System.Collections.Generic.IReadOnlyDictionary<string, TransformationConfig> transformations,
        int parallelism,
        double trainRatio,
        double validationRatio,
        System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// 推奨並列度を計算・更新します
    /// </summary>
    void UpdateRecommendedParallelism();

    /// <summary>
    /// メタデータを設定します
    /// </summary>
    void SetMetadata(OaiDataMetadata metadata);

    /// <summary>
    /// メモリ推定情報をクリアします
    /// </summary>
    void Clear();
}
