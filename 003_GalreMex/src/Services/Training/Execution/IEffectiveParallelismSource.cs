namespace GalreMex.Services.Training.Execution;

/// <summary>
/// 実際に使われた並列数（有効並列数）を通知する
/// </summary>
public interface IEffectiveParallelismSource
{
    /// <summary>
    /// 有効並列数が確定したときに発生する（値は 1 以上）
    /// </summary>
    event Action<int>? EffectiveParallelismResolved;
}
