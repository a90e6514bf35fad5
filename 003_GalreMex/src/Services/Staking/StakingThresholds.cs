namespace GalreMex.Services.Staking;

/// <summary>
/// 推奨額の足切りの境界値。
/// </summary>
public sealed record StakingThresholds(
    decimal OddsMin,
    decimal OddsMax,
    decimal MinProbabilityPercent,
    decimal MinExpectedValue)
{
    /// <summary>
    /// 既定値: オッズ範囲は 0〜999.9、的中確率下限は 0（足切りなし）、期待値下限は 1.0。
    /// </summary>
    public static StakingThresholds Default { get; } =
        new(0m, 999.9m, 0m, 1.0m);
}
