using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>WIN5 の買い目の最適化 (<see cref="Win5OptimizationService"/>)。</summary>
public interface IWin5OptimizationService
{
    /// <summary>予算内で戦略に最も合う選択頭数を求める。</summary>
    Win5OptimizationResult Optimize(
        IReadOnlyList<Win5RacePrediction> racePredictions,
        int budget,
        long carryoverAmount = 0,
        Win5OptimizationMode mode = Win5OptimizationMode.ProbabilityMaximization);

    /// <summary>目標的中確率を達成する最小点数を求める。</summary>
    Win5OptimizationResult OptimizeByTargetProbability(
        IReadOnlyList<Win5RacePrediction> racePredictions,
        float targetProbability,
        long carryoverAmount = 0);
}
