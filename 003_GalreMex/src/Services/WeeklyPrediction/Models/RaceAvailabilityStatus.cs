/*
 * Per-race flags; IsCancelled is nullable so an unknown cancellation stays null, not false.
 */
namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// レース単位の出走取消・競走除外、馬体重・増減、オッズ公開可否。未確定値は推測しない
/// </summary>
public sealed class RaceAvailabilityStatus
{
    public bool? IsCancelled { get; init; }
    public bool IsHorseWeightAvailable { get; init; }
    public bool IsOddsAvailable { get; init; }
}
