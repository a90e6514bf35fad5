/*
 * Keeps the observable progress state (running flag, message, percentage and step) for a WIN5 run
 * of five race steps plus an optimization phase. A run calls Start, then UpdateRaceProgress once
 * per race, then StartOptimization, and ends with Complete or Error. StartReoptimization sets its
 * own state for a recalculation without a new Start. Reset returns every field to its initial
 * value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5 予測・最適化の進捗表示状態を保持します。
/// </summary>
public partial class Win5ProgressTracker : ObservableObject
{
    [ObservableProperty]
    private bool _isProgressing;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private int _currentStep;

    /// <summary>
    /// 総ステップ数。
    /// </summary>
    public int TotalSteps => 5;

    /// <summary>
    /// 進捗表示を開始状態にリセットします。
    /// </summary>
    public void Start()
    {
        IsProgressing = true;
        ProgressMessage = "処理を開始しています...";
        ProgressPercent = 0;
        CurrentStep = 0;
    }

    /// <summary>
    /// レースごとの進捗を更新します。
    /// </summary>
    public void UpdateRaceProgress(int raceIndex, string raceName)
    {
        CurrentStep = raceIndex;
        // Integer percentage of races done: race 3 gives 3 * 100 / 5 = 60, and race 5 gives 100.
        // The value is not clamped, so an index above 5 yields more than 100.
        ProgressPercent = raceIndex * 100 / TotalSteps;
        ProgressMessage = $"レース {raceIndex}/{TotalSteps} を予測中: {raceName}";
    }

    /// <summary>
    /// 最適化フェーズへ進めます。
    /// </summary>
    public void StartOptimization()
    {
        ProgressMessage = "最適な組み合わせを計算中...";
        // The bar shows 100 while IsProgressing is still true; CurrentStep keeps the last race
        // index.
        ProgressPercent = 100;
    }

    /// <summary>
    /// 最適組合せの再計算を進捗表示して開始します。
    /// </summary>
    public void StartReoptimization()
    {
        IsProgressing = true;
        ProgressMessage = "最適な組み合わせを再計算中...";
        // Reoptimization has no per-race steps, so it shows a fixed 50 and leaves CurrentStep
        // unchanged.
        ProgressPercent = 50;
    }

    /// <summary>
    /// 処理完了状態にします。
    /// </summary>
    public void Complete()
    {
        IsProgressing = false;
        ProgressMessage = "完了しました";
        ProgressPercent = 100;
        CurrentStep = TotalSteps;
    }

    /// <summary>
    /// エラー表示状態にします。
    /// </summary>
    public void Error(string message)
    {
        IsProgressing = false;
        // ProgressPercent and CurrentStep keep their last values, so the bar stays where the
        // failure happened.
        ProgressMessage = $"エラー: {message}";
    }

    /// <summary>
    /// 進捗表示を初期状態に戻します。
    /// </summary>
    public void Reset()
    {
        IsProgressing = false;
        ProgressMessage = string.Empty;
        ProgressPercent = 0;
        CurrentStep = 0;
    }
}
