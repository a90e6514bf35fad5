/*
 * Declares the computation of per-feature effectiveness for a saved model, which may be null.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Effectiveness;

/// <summary>保存済みモデルの特徴量の有効度</summary>
public interface IFeatureEffectivenessService
{
    IReadOnlyList<FeatureEffectiveness> Compute(SavedModelInfo? model);
}
