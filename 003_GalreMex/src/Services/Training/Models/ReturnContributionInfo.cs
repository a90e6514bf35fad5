/*
 * Records the conditions of one return-contribution measurement: strategy, date window, stake per
 * horse, permutation count, baseline return rate and the number of races used.
 */
namespace GalreMex.Services.Training.Models;

/// <summary>回収率寄与度を測定した区間と戦略</summary>
public class ReturnContributionInfo
{
    public string StrategyId { get; set; } = string.Empty;
    public string StrategyDisplayName { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public decimal UnitBet { get; set; }
    public int PermutationCount { get; set; }
    public double BaselineReturnRate { get; set; }
    public int RaceCount { get; set; }
    public DateTime MeasuredAt { get; set; }
}
