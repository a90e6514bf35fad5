using GalreMex.Services.Training.Models;
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>WIN5 のルールベースバックテスト。</summary>
public interface IWin5BacktestService
{
    /// <summary>
    /// 期間内の WIN5 各回をモデルで予測し、シナリオ (予算 × 最適化モード) ごとに収支を集計する。
    /// </summary>
    Task<IReadOnlyList<Win5BacktestSummary>> RunBacktestAsync(
        Win5BacktestConfig config,
        SavedModelInfo model,
        IProgress<Win5BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
