namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータチューニングの各試行結果
/// </summary>
public class TrialResult
{
    /// <summary>
    /// 試行番号（1始まり）
    /// </summary>
    public int TrialNumber { get; set; }

    /// <summary>
    /// 試行に使用したパラメータ
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = [];

    /// <summary>
    /// 学習データでのスコア
    /// </summary>
    public double TrainScore { get; set; }

    /// <summary>
    /// 検証データでのスコア
    /// </summary>
    public double ValidationScore { get; set; }

    /// <summary>
    /// 試行にかかった時間
    /// </summary>
    public TimeSpan TrainingTime { get; set; }

    /// <summary>
    /// 最良の試行かどうか
    /// </summary>
    public bool IsBest { get; set; }

    /// <summary>
    /// パラメータの表示文字列
    /// </summary>
    public string ParametersDisplay => string.Join(", ",
        Parameters.Select(kv => $"{kv.Key}={kv.Value}"));
}
