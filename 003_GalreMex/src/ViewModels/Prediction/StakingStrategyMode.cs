namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 資金配分の方式（予測タブの資金・券種調整）。
/// </summary>
public enum StakingStrategyMode
{
    /// <summary>ケリー基準</summary>
    Kelly,
    /// <summary>期待値加重</summary>
    ExpectedValueWeighted,
    /// <summary>リスクパリティ</summary>
    RiskParity,
}
