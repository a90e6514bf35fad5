namespace GalreMex.ViewModels.Training;

/// <summary>
/// 指定したモデルが有効な投票設定で使われているかどうかを問い合わせるデリゲート
/// </summary>
/// <param name="modelName">モデル名</param>
/// <returns>使われている場合は true</returns>
public delegate bool ActiveVotingModelUsageQuery(string modelName);
