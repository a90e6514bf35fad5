/*
 * Holds observable progress state for a WIN5 backtest run. Start resets the counters and marks it
 * running, UpdateProgress copies each reported snapshot, Complete stops it at 100 percent, and
 * Reset returns to idle with an empty message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// WIN5バックテストの進捗追跡を管理するクラス
/// </summary>
public partial class Win5BacktestProgressTracker : ObservableObject
{
    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private int _currentRound;

    [ObservableProperty]
    private int _totalRounds;

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    /// <summary>
    /// 進捗を更新する
    /// </summary>
    public void UpdateProgress(Win5BacktestProgress progress)
    {
        // A null report is ignored and the previous values stay on screen.
        if (progress == null) return;

        CurrentRound = progress.CurrentRound;
        TotalRounds = progress.TotalRounds;
        // The reported value is scaled by 100, so 0.25 displays as 25.
        ProgressPercentage = progress.ProgressPercentage * 100;
        ProgressMessage = progress.Message;
    }

    /// <summary>
    /// バックテスト開始時の初期化
    /// </summary>
    public void Start()
    {
        IsRunning = true;
        CurrentRound = 0;
        TotalRounds = 0;
        ProgressPercentage = 0;
        ProgressMessage = "WIN5バックテスト開始...";
    }

    /// <summary>
    /// バックテスト完了
    /// </summary>
    public void Complete()
    {
        IsRunning = false;
        // Forced to 100 whatever was last reported; the round counters keep their last reported
        // values.
        ProgressPercentage = 100;
        ProgressMessage = "WIN5バックテスト完了";
    }

    /// <summary>
    /// 進捗状態をリセットする
    /// </summary>
    public void Reset()
    {
        IsRunning = false;
        CurrentRound = 0;
        TotalRounds = 0;
        ProgressPercentage = 0;
        ProgressMessage = string.Empty;
    }
}
