namespace GalreMex.Services.Pipeline.Models;

/// <summary>
/// 学習設定
/// </summary>
public class TrainingConfig
{
    /// <summary>
    /// 訓練器ID
    /// </summary>
    public string TrainerId { get; set; } = "lightgbm-binary";

    /// <summary>
    /// ハイパーパラメータ
    /// </summary>
    public Dictionary<string, object?> Hyperparameters { get; set; } = new();

    /// <summary>
    /// 乱数シード（nullの場合はランダム）
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// イテレーション数
    /// </summary>
    public int? MaxIterations { get; set; }
}
