namespace GalreMex.Services.Pipeline.Models;

/// <summary>
/// データ分割設定
/// </summary>
public class SplitConfig
{
    /// <summary>
    /// 分割器ID（"time-series" または "random"）
    /// </summary>
    public string SplitterId { get; set; } = "time-series";

    /// <summary>
    /// 訓練データの割合（0.0 ~ 1.0）
    /// </summary>
    public double TrainRatio { get; set; } = 0.8;

    /// <summary>
    /// 検証データの割合（0.0 ~ 1.0）
    /// </summary>
    public double ValidationRatio { get; set; } = 0.1;

    /// <summary>
    /// テストデータの割合（0.0 ~ 1.0）。nullの場合は1 - TrainRatio - ValidationRatioで計算
    /// </summary>
    public double? TestRatio { get; set; }

    /// <summary>
    /// テストデータの割合（TestRatioがnullの場合の計算値）
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double EffectiveTestRatio => TestRatio ?? (1.0 - TrainRatio - ValidationRatio);
}
