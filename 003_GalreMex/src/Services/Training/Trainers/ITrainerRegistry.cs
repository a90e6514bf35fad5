using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 登録済み学習アルゴリズム (ITrainerDefinition) を引くレジストリ。
/// 利用側は ID で取得する。
/// </summary>
public interface ITrainerRegistry
{
    /// <summary>
    /// 学習アルゴリズムを登録 (上書き可)。
    /// </summary>
    void Register(ITrainerDefinition definition);

    /// <summary>
    /// ID で取得。存在しなければ null。
    /// </summary>
    ITrainerDefinition? GetById(string id);

    /// <summary>
    /// すべての登録済み学習アルゴリズム
    /// </summary>
    IReadOnlyList<ITrainerDefinition> GetAll();

    /// <summary>
    /// 指定タスクタイプに対応する学習アルゴリズム
    /// </summary>
    IReadOnlyList<ITrainerDefinition> GetByTaskType(TaskType taskType);

    /// <summary>
    /// タスクに対する推奨学習アルゴリズム
    /// </summary>
    ITrainerDefinition? GetRecommended(TaskType taskType);
}
