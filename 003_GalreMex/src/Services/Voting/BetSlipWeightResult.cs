namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目ごとの重みと、使えない理由・通知をまとめた結果。
/// </summary>
public sealed record BetSlipWeightResult(
    IReadOnlyList<decimal?> Weights,
    string? UnavailableReason,
    string? Notice);
