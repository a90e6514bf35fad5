namespace GalreMex.Services.Win5.Models;

/// <summary>WIN5 最適化の戦略。</summary>
public enum Win5OptimizationMode
{
    /// <summary>予算内で的中確率を最大にする。</summary>
    ProbabilityMaximization,

    /// <summary>合成オッズ最大化: 推定払戻 (キャリーオーバー込み) × 的中確率 − 購入金額を最大にする。</summary>
    ExpectedValueMaximization,
}

/// <summary>WIN5 最適化の入力方法。</summary>
public enum Win5OptimizationInputMode
{
    /// <summary>予算を入力する。</summary>
    BudgetBased,

    /// <summary>目標的中確率を入力する。</summary>
    TargetProbabilityBased,
}

/// <summary>WIN5 の 1 レースを予測したモデルの役割。</summary>
public enum Win5PredictionModelRole
{
    /// <summary>馬体重発表済みのレース用のモデル。</summary>
    HorseWeightAnnounced,

    /// <summary>馬体重未発表のレース用のモデル。</summary>
    HorseWeightUnannounced,
}
