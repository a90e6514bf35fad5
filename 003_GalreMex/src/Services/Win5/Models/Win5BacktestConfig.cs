namespace GalreMex.Services.Win5.Models;

/// <summary>
/// WIN5 ルールベースバックテストの実行設定。
/// </summary>
public class Win5BacktestConfig
{
    /// <summary>集計開始日 (yyyy/MM/dd、含む)</summary>
    public string StartDate { get; set; } = string.Empty;

    /// <summary>集計終了日 (yyyy/MM/dd、含む)</summary>
    public string EndDate { get; set; } = string.Empty;

    /// <summary>
    /// 比較するシナリオ（予算 × モードの組）。
    /// </summary>
    public IReadOnlyList<Win5BacktestScenario> Scenarios { get; set; } = Array.Empty<Win5BacktestScenario>();
}
