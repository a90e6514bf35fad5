/*
 * Holds the observable progress state for the training view. UpdateProgress copies each incoming
 * TrainingProgress into display strings and then forwards it through ProgressUpdated. After
 * MarkCancelling, the message is frozen on the cancelling text while the other fields keep
 * updating, and Reset clears everything, the freeze included. The mixed-precision fields are set
 * separately from a MixedPrecisionMode.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// ITrainingProgressTrackerの実装
/// 進捗表示・混合精度情報管理を担当
/// </summary>
public partial class TrainingProgressTracker : ObservableObject, ITrainingProgressTracker
{
    [ObservableProperty]
    private string _progressMessage = string.Empty;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _tuningProgress = string.Empty;

    [ObservableProperty]
    private string _currentBestScore = string.Empty;

    [ObservableProperty]
    private bool _isMixedPrecisionActive;

    [ObservableProperty]
    private bool _isTensorCoreActive;

    /// <summary>
    /// Starts at "FP32", the same text ResetMixedPrecisionInfo restores.
    /// </summary>
    [ObservableProperty]
    private string _precisionModeDisplay = "FP32";

    [ObservableProperty]
    private string _lossScaleDisplay = string.Empty;

    [ObservableProperty]
    private bool _isCalculatingFeatureImportance;

    /// <summary>
    /// キャンセル処理中フラグ
    /// true の間、ProgressMessage の上書きを抑制する。
    /// MarkCancelling() / Reset() で制御する
    /// </summary>
    [ObservableProperty]
    private bool _isCancelling;

    /// <summary>
    /// Loss Scale 表示の有無
    /// </summary>
    public bool ShowLossScale => !string.IsNullOrEmpty(LossScaleDisplay);

    public event EventHandler<TrainingProgress>? ProgressUpdated;

    public void UpdateProgress(TrainingProgress progress)
    {
        // Only the message is suppressed; the percent, trial count and best score below still
        // update while cancelling.
        if (!IsCancelling)
        {
            ProgressMessage = progress.Message;
        }

        // OverallProgress is a fraction, so for example 0.42 becomes 42.
        ProgressPercent = progress.OverallProgress * 100;
        IsCalculatingFeatureImportance = progress.IsCalculatingFeatureImportance;

        // Requires both counts; otherwise the previous text, such as "3/10", stays on screen.
        if (progress.CurrentTrial.HasValue && progress.TotalTrials.HasValue)
        {
            TuningProgress = $"{progress.CurrentTrial}/{progress.TotalTrials}";
        }

        if (progress.CurrentBestScore.HasValue)
        {
            // Four decimals, so 0.8123456 shows as "0.8123".
            CurrentBestScore = $"{progress.CurrentBestScore:F4}";
        }

        // Raised even while cancelling, after all fields are updated.
        ProgressUpdated?.Invoke(this, progress);
    }

    /// <summary>
    /// キャンセル処理開始時に呼ばれ、キャンセル中メッセージを表示して
    /// 以降の ProgressMessage 更新を抑制する
    /// </summary>
    public void MarkCancelling(string cancellingMessage = "キャンセル中...")
    {
        ProgressMessage = cancellingMessage;
        IsCancelling = true;
    }

    public void Reset()
    {
        // Cleared first, so the next UpdateProgress can write the message again.
        IsCancelling = false;
        ProgressMessage = string.Empty;
        ProgressPercent = 0;
        TuningProgress = string.Empty;
        CurrentBestScore = string.Empty;
        IsCalculatingFeatureImportance = false;
        ResetMixedPrecisionInfo();
    }

    public void UpdateMixedPrecisionInfo(MixedPrecisionMode mode, float? lossScale = null)
    {
        IsMixedPrecisionActive = mode != MixedPrecisionMode.Disabled;
        IsTensorCoreActive = mode.UsesTensorCore();
        PrecisionModeDisplay = mode.GetDisplayName();

        // A loss scale is shown only for Float16 and is ignored for other modes. With N0, 65536
        // shows as "65,536" in a culture that uses commas.
        if (mode == MixedPrecisionMode.Float16 && lossScale.HasValue)
        {
            LossScaleDisplay = $"Loss Scale: {lossScale.Value:N0}";
        }
        else
        {
            LossScaleDisplay = string.Empty;
        }

        // ShowLossScale の変更を通知
        OnPropertyChanged(nameof(ShowLossScale));
    }

    public void ResetMixedPrecisionInfo()
    {
        IsMixedPrecisionActive = false;
        IsTensorCoreActive = false;
        PrecisionModeDisplay = "FP32";
        LossScaleDisplay = string.Empty;

        // Same manual notification as in UpdateMixedPrecisionInfo, because the cleared
        // LossScaleDisplay hides the loss scale.
        OnPropertyChanged(nameof(ShowLossScale));
    }
}
