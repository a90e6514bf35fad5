namespace GalreMex.Services.Training.Trainers.TorchSharp.Training;

/// <summary>
/// 学習履歴を保持するクラス
/// </summary>
public class TrainingHistory
{
    /// <summary>
    /// 各エポックの学習損失
    /// </summary>
    public List<double> Losses { get; } = [];

    /// <summary>
    /// 各エポックの検証損失（Validation指定時のみ）
    /// </summary>
    public List<double> ValidationLosses { get; } = [];

    /// <summary>
    /// ベストの検証Lossを記録したエポック（Early Stopping未使用時はnull）
    /// </summary>
    public int? BestEpoch { get; set; }

    /// <summary>
    /// ベストモデルの検証Loss（Early Stopping使用時のみ）
    /// </summary>
    public double? BestValidationLoss { get; set; }

    /// <summary>
    /// Early Stoppingで終了したかどうか
    /// </summary>
    public bool StoppedEarly { get; set; }
}
