/*
 * Pairs one allocation mode with display text looked up from BetSlipWeights.
 */
using GalreMex.Services.Voting;

namespace GalreMex.ViewModels.Voting;

public sealed class BetSlipModeOption
{
    public BetSlipModeOption(BetSlipAllocationMode mode)
    {
        Mode = mode;
    }

    public BetSlipAllocationMode Mode { get; }
    /// <summary>
    /// Label and Description are looked up again on every read rather than stored.
    /// </summary>
    public string Label => BetSlipWeights.GetLabel(Mode);
    public string Description => BetSlipWeights.GetDescription(Mode);
}
