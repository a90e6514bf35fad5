/*
 * Keeps the train, validation and random-seed split settings for binding, and derives the test
 * share as whatever remains. CreateSplitOptions copies them into a DatasetSplitOptions, and
 * Validate delegates checking to that object. Tuning on or off is handled by moving the validation
 * share into train or restoring defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// データセット分割設定の管理を担当
/// </summary>
public partial class DatasetSplitSettingsManager : ObservableObject, IDatasetSplitSettingsManager
{
    /// <summary>
    /// 学習データ比率
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestRatio))]
    private float _trainRatio = 0.8f;

    /// <summary>
    /// 検証データ比率
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestRatio))]
    private float _validationRatio = 0.1f;

    /// <summary>
    /// テストデータ比率（計算プロパティ）
    /// </summary>
    public float TestRatio => 1.0f - TrainRatio - ValidationRatio;

    /// <summary>
    /// 時系列分割を使用するか
    /// </summary>
    [ObservableProperty]
    private bool _useTimeSeriesSplit = true;

    /// <summary>
    /// ランダムシード
    /// </summary>
    [ObservableProperty]
    private int _randomSeed = 42;

    /// <summary>
    /// 分割オプションを作成
    /// </summary>
    public DatasetSplitOptions CreateSplitOptions()
    {
        // This is a snapshot of the current values. Later edits to the properties do not change an
        // options object already returned.
        return new DatasetSplitOptions
        {
            TrainRatio = TrainRatio,
            ValidationRatio = ValidationRatio,
            UseTimeSeriesSplit = UseTimeSeriesSplit,
            RandomSeed = RandomSeed
        };
    }

    /// <summary>
    /// 入力値を検証（エラーメッセージを返す、問題なければnull）
    /// </summary>
    public string? Validate()
    {
        // Validation uses the same object training would receive, so checks match what is actually
        // passed on.
        var options = CreateSplitOptions();
        return options.Validate();
    }

    /// <summary>
    /// チューニング無効時に検証データを学習データに統合
    /// </summary>
    public void SetForTuningDisabled()
    {
        // チューニング無効時は検証データを学習データに統合
        TrainRatio += ValidationRatio;
        // Train has already absorbed the validation share above, so test stays unchanged. For
        // example, 0.8/0.1 becomes 0.9/0 and TestRatio stays about 0.1. A second call adds 0 and
        // changes nothing.
        ValidationRatio = 0f;
    }

    /// <summary>
    /// デフォルトの分割比率に戻す
    /// </summary>
    public void SetDefaultRatios()
    {
        // Both assignments also raise a change notification for TestRatio, which returns to about
        // 0.1.
        TrainRatio = 0.8f;
        ValidationRatio = 0.1f;
    }
}
