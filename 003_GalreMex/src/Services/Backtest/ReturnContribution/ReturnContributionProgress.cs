/*
 * Carries one progress report per feature key; the percentage is derived from the 1-based index
 * over the total.
 */
namespace GalreMex.Services.Backtest.ReturnContribution;

/// <summary>進捗通知</summary>
public sealed class ReturnContributionProgress
{
    /// <summary>1始まり</summary>
    public int CurrentFeatureIndex { get; init; }

    public int TotalFeatures { get; init; }

    public string CurrentFeatureKey { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// A zero or negative total gives 0 instead of dividing by zero; for example, index 3 of 12
    /// gives 25.0.
    /// </summary>
    public double ProgressPercentage =>
        this.TotalFeatures <= 0 ? 0.0 : (double)this.CurrentFeatureIndex / this.TotalFeatures * 100.0;
}
