namespace GalreMex.Services.Training.Models;

/// <summary>
/// 機械学習のタスク種別
/// </summary>
public enum TaskType
{
    /// <summary>
    /// 二値分類（例: 3着以内か否か、1着か否か）
    /// </summary>
    BinaryClassification,

    /// <summary>
    /// 多クラス分類（例: 勝ち馬の馬番）
    /// </summary>
    MulticlassClassification,

    /// <summary>
    /// 回帰（例: 着順、タイム）
    /// </summary>
    Regression,

    /// <summary>
    /// ランキング（レース内の相対順位を学習）
    /// </summary>
    Ranking
}
