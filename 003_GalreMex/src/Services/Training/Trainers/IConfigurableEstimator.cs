namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 学習以外の付帯情報（進捗・キャンセル・シード・検証データ・Early Stopping 等）を
/// 学習前に受け取れる Estimator。
/// </summary>
public interface IConfigurableEstimator
{
    /// <summary>
    /// 設定を適用する。null の項目は現在の値を維持する。
    /// </summary>
    /// <param name="config">推定器設定</param>
    void Configure(EstimatorConfiguration config);
}
