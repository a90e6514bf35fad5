namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// トレーナー定義の提供元（ML.NET、TorchSharp など）。
/// 複数登録でき、<see cref="TrainerRegistry"/> が全プロバイダーの定義を読み込む。
/// </summary>
public interface ITrainerProvider
{
    /// <summary>
    /// 利用可能なトレーナー定義を取得
    /// </summary>
    IEnumerable<ITrainerDefinition> GetDefinitions();
}
