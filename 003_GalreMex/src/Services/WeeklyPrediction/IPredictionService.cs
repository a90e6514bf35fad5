using JvLinkWrapper.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// 選択モデルでレースを予測するサービスのインターフェース
/// </summary>
public interface IPredictionService
{
    /// <summary>1レースの予測結果（馬ごとのスコア・順位）を生成する。</summary>
    Task<PredictionResult> GeneratePredictionAsync(
        SavedModelInfo model,
        RA race,
        IReadOnlyList<SE> horses,
        RaceChanges raceChanges,
        CancellationToken cancellationToken = default);

    /// <summary>複数レースを一括で予測する。</summary>
    Task<BatchPredictionResult> GenerateBatchPredictionsAsync(
        SavedModelInfo model,
        IReadOnlyList<RA> races,
        Func<string, RaceChanges> raceChangesResolver,
        IProgress<PredictionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>馬番ごとの単勝オッズ。</summary>
    Dictionary<int, decimal> GetWinOdds(string raceId);

    /// <summary>馬番ごとの単勝人気。</summary>
    Dictionary<int, int> GetWinPopularity(string raceId);
}
