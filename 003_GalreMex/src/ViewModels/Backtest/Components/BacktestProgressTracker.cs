/*
 * Holds the bindable progress state of one backtest run. Start and Complete set fixed values at
 * the run's edges, UpdateProgress copies a whole BacktestProgress snapshot in, and UpdateMessage
 * and UpdatePercentage change a single field. Values are stored as given, with no clamping of the
 * percentage and no check on race counts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// 進捗状態を管理するコンポーネント
/// </summary>
public partial class BacktestProgressTracker : ObservableObject
{
    #region バインディングプロパティ

    /// <summary>
    /// バックテストが実行中かどうか
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    /// <summary>
    /// 現在の進捗状態メッセージ
    /// </summary>
    [ObservableProperty]
    private string _progressMessage = string.Empty;

    /// <summary>
    /// 現在のレース番号
    /// </summary>
    [ObservableProperty]
    private int _currentRaceIndex;

    /// <summary>
    /// 総レース数
    /// </summary>
    [ObservableProperty]
    private int _totalRaces;

    /// <summary>
    /// 進捗率（0-100）
    /// </summary>
    [ObservableProperty]
    private double _progressPercentage;

    /// <summary>
    /// 現在の残高
    /// </summary>
    [ObservableProperty]
    private decimal _currentBalance;

    /// <summary>
    /// 現在の回収率（%）
    /// </summary>
    [ObservableProperty]
    private double _currentReturnRate;

    #endregion

    #region 公開メソッド

    /// <summary>
    /// 進捗情報を更新する
    /// </summary>
    public void UpdateProgress(BacktestProgress progress)
    {
        // A null snapshot leaves every property as it was; a null message becomes the empty
        // string.
        if (progress == null) return;

        CurrentRaceIndex = progress.CurrentRaceIndex;
        TotalRaces = progress.TotalRaces;
        ProgressPercentage = progress.ProgressPercentage;
        ProgressMessage = progress.Message ?? string.Empty;
        CurrentBalance = progress.CurrentBalance;
        CurrentReturnRate = progress.CurrentReturnRate;
    }

    /// <summary>
    /// 進捗メッセージを更新する（簡易版）
    /// </summary>
    public void UpdateMessage(string message)
    {
        ProgressMessage = message;
    }

    /// <summary>
    /// 進捗率を更新する
    /// </summary>
    public void UpdatePercentage(double percentage)
    {
        ProgressPercentage = percentage;
    }

    /// <summary>
    /// バックテスト開始時のリセット
    /// </summary>
    public void Start()
    {
        // TotalRaces, CurrentBalance and CurrentReturnRate keep their values from the previous run
        // until the first UpdateProgress arrives.
        IsRunning = true;
        CurrentRaceIndex = 0;
        ProgressPercentage = 0;
        ProgressMessage = "バックテスト開始...";
    }

    /// <summary>
    /// バックテスト完了時のリセット
    /// </summary>
    public void Complete()
    {
        // CurrentRaceIndex and the balance figures stay as the last update set them, so they
        // remain visible after completion.
        IsRunning = false;
        ProgressPercentage = 100;
        ProgressMessage = "バックテスト完了";
    }

    /// <summary>
    /// 状態をリセットする
    /// </summary>
    public void Reset()
    {
        // Unlike Start, this clears every property, including the race total and the balance
        // figures.
        IsRunning = false;
        CurrentRaceIndex = 0;
        TotalRaces = 0;
        ProgressPercentage = 0;
        ProgressMessage = string.Empty;
        CurrentBalance = 0;
        CurrentReturnRate = 0;
    }

    #endregion
}
