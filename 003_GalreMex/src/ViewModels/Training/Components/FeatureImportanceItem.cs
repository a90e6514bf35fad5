namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 特徴量重要度アイテム
/// </summary>
public class FeatureImportanceItem
{
    /// <summary>
    /// 特徴量名
    /// </summary>
    public string FeatureName { get; set; } = string.Empty;

    /// <summary>
    /// 重要度
    /// </summary>
    public float Importance { get; set; }

    /// <summary>
    /// 重要度（パーセント表示用）
    /// </summary>
    public float ImportancePercent => Importance * 100;

    /// <summary>
    /// リーク疑いフラグ
    /// </summary>
    public bool IsLeakageSuspect { get; set; }

    /// <summary>
    /// 重要度表示文字列
    /// </summary>
    public string ImportanceDisplay => $"{ImportancePercent:F1}%";

    /// <summary>
    /// バー幅（UI用）
    /// </summary>
    public double BarWidth => Importance * 200d;
}
