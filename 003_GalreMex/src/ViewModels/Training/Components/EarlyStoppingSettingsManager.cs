/*
 * Holds early-stopping settings for binding and packs them into an EarlyStoppingConfig through
 * CreateConfig. UpdateForTrainer changes only the description text and the model-level support
 * flag, depending on whether the chosen trainer monitors per model, has a fixed iteration value,
 * or neither. The enabled, patience and delta values are left as the user set them. Reset restores
 * everything to the field initial values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// Early Stopping設定の管理を担当
/// </summary>
public partial class EarlyStoppingSettingsManager : ObservableObject, IEarlyStoppingSettingsManager
{
    /// <summary>
    /// Shared by the field initializer, Reset and the no-trainer case, so all three show identical
    /// text.
    /// </summary>
    private const string DefaultDescription = "有効にすると、指定回数連続でスコア改善がなければ自動停止します";

    /// <summary>
    /// Early Stoppingを有効にするか
    /// </summary>
    [ObservableProperty]
    private bool _useEarlyStopping;

    /// <summary>
    /// Early Stoppingの猶予（改善がない許容エポック数）
    /// </summary>
    [ObservableProperty]
    private int _patience = 5;

    /// <summary>
    /// 最小改善幅
    /// </summary>
    [ObservableProperty]
    private double _minDelta = 0.001;

    /// <summary>
    /// Early Stopping説明テキスト
    /// </summary>
    [ObservableProperty]
    private string _earlyStoppingDescription = DefaultDescription;

    /// <summary>
    /// 現在のアルゴリズムがモデル単位のEarly Stopping監視に対応しているか
    /// </summary>
    [ObservableProperty]
    private bool _supportsModelLevelEarlyStopping;

    /// <summary>
    /// EarlyStoppingConfigを作成
    /// </summary>
    public EarlyStoppingConfig CreateConfig()
    {
        // Values are copied as they are, and no range check on Patience or MinDelta happens here.
        return new EarlyStoppingConfig
        {
            Enabled = UseEarlyStopping,
            Patience = Patience,
            MinDelta = MinDelta
        };
    }

    /// <summary>
    /// デフォルト値にリセット
    /// </summary>
    public void Reset()
    {
        // These match the field initializers, so Reset yields the same state as a fresh instance.
        UseEarlyStopping = false;
        Patience = 5;
        MinDelta = 0.001;
        EarlyStoppingDescription = DefaultDescription;
        SupportsModelLevelEarlyStopping = false;
    }

    /// <summary>
    /// 選択されたアルゴリズムに応じて説明文を更新
    /// </summary>
    public void UpdateForTrainer(ITrainerDefinition? trainerDefinition)
    {
        // With no trainer selected, this branch restores only the default text and flag. The
        // user's settings stay.
        if (trainerDefinition == null)
        {
            EarlyStoppingDescription = DefaultDescription;
            SupportsModelLevelEarlyStopping = false;
            return;
        }

        // This check comes before the iteration value, so a model-level trainer gets this text
        // even if it also defines EarlyStoppingIterationValue.
        if (trainerDefinition.SupportsModelLevelEarlyStopping)
        {
            EarlyStoppingDescription = "有効にすると、学習中に検証データを監視し、改善がなければ自動停止します。Grid Searchでも試行間の改善を監視します。";
            SupportsModelLevelEarlyStopping = true;
            return;
        }

        var fixedIterationCount = trainerDefinition.EarlyStoppingIterationValue;
        if (fixedIterationCount.HasValue)
        {
            // For example, a value of 100 adds a sentence saying the iteration count is fixed at
            // 100.
            EarlyStoppingDescription =
                "有効にすると、Grid Searchで試行間の改善を監視し、改善がなければチューニングを停止します。" +
                $"反復回数は{fixedIterationCount.Value}に固定されます。";
        }
        else
        {
            EarlyStoppingDescription = "有効にすると、Grid Searchで試行間の改善を監視し、改善がなければチューニングを停止します。";
        }

        // Both Grid-Search-only branches reach this line and clear the flag.
        SupportsModelLevelEarlyStopping = false;
    }
}
