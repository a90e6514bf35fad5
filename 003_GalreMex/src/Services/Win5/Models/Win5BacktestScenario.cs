namespace GalreMex.Services.Win5.Models;

/// <summary>
/// WIN5 ルールベースバックテストのシナリオ（予算 × 最適化モード）。
/// </summary>
public class Win5BacktestScenario
{
    /// <summary>予算（円）</summary>
    public int Budget { get; set; }

    /// <summary>
    /// 最適化モード。
    /// </summary>
    public Win5OptimizationMode Mode { get; set; }

    /// <summary>シナリオ ID（集計キー）</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>表示名</summary>
    public string DisplayName { get; set; } = string.Empty;
}
