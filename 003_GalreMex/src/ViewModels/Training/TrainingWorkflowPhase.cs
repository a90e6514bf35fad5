namespace GalreMex.ViewModels.Training;

/// <summary>
/// 学習画面のワークフロー段階
/// </summary>
public enum TrainingWorkflowPhase
{
    /// <summary>設定</summary>
    Setup = 0,

    /// <summary>実行中</summary>
    Running = 1,

    /// <summary>結果</summary>
    Result = 2,
}
