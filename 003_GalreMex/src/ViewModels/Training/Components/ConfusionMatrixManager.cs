/*
 * Holds display strings for the true/false positive and negative counts of train, validation and
 * test results, as bindable observable properties that start at "-". UpdateFromAllMetrics takes
 * the task type from the first non-null metrics. For binary classification it shows the matrix and
 * formats each count, and for any other type it falls back to Reset. UpdateFromMetrics routes a
 * test-only result through the same path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 混同行列の表示管理を担当
/// </summary>
public partial class ConfusionMatrixManager : ObservableObject, IConfusionMatrixManager
{
    /// <summary>
    /// 混同行列を表示するかどうか（2値分類のみ）
    /// </summary>
    [ObservableProperty]
    private bool _showConfusionMatrix;

    /// <summary>
    /// Train混同行列
    /// </summary>
    [ObservableProperty]
    private string _trainTP = "-";

    [ObservableProperty]
    private string _trainTN = "-";

    [ObservableProperty]
    private string _trainFP = "-";

    [ObservableProperty]
    private string _trainFN = "-";

    /// <summary>
    /// Val混同行列
    /// </summary>
    [ObservableProperty]
    private string _valTP = "-";

    [ObservableProperty]
    private string _valTN = "-";

    [ObservableProperty]
    private string _valFP = "-";

    [ObservableProperty]
    private string _valFN = "-";

    /// <summary>
    /// Test混同行列
    /// </summary>
    [ObservableProperty]
    private string _testTP = "-";

    [ObservableProperty]
    private string _testTN = "-";

    [ObservableProperty]
    private string _testFP = "-";

    [ObservableProperty]
    private string _testFN = "-";

    /// <summary>
    /// 全データセットの評価指標から混同行列を更新（2値分類のみ）
    /// </summary>
    public void UpdateFromAllMetrics(
        EvaluationMetrics? trainMetrics,
        EvaluationMetrics? valMetrics,
        EvaluationMetrics? testMetrics)
    {
        // TaskTypeがBinaryClassificationの場合のみ表示
        var taskType = trainMetrics?.TaskType ?? valMetrics?.TaskType ?? testMetrics?.TaskType;
        // The type comes from train if present, otherwise validation, then test. If all three are
        // null the type is null, which is not BinaryClassification, so the matrix is hidden. If
        // the sets disagree, train's type wins.
        if (taskType != TaskType.BinaryClassification)
        {
            // Clearing here also removes counts left over from an earlier binary run.
            Reset();
            return;
        }

        // Set before the cells are filled, so the matrix is shown even when every count below ends
        // up as "-".
        ShowConfusionMatrix = true;

        // Train
        if (trainMetrics != null)
        {
            // "N0" gives whole numbers with the current culture's group separators, e.g. 12345
            // becomes "12,345" under an English culture. A null count shows "-" instead.
            TrainTP = trainMetrics.TruePositives?.ToString("N0") ?? "-";
            TrainTN = trainMetrics.TrueNegatives?.ToString("N0") ?? "-";
            TrainFP = trainMetrics.FalsePositives?.ToString("N0") ?? "-";
            TrainFN = trainMetrics.FalseNegatives?.ToString("N0") ?? "-";
        }
        else
        {
            // A missing set is blanked explicitly so values from a previous call do not linger
            // beside the new ones.
            TrainTP = TrainTN = TrainFP = TrainFN = "-";
        }

        // Val
        if (valMetrics != null)
        {
            ValTP = valMetrics.TruePositives?.ToString("N0") ?? "-";
            ValTN = valMetrics.TrueNegatives?.ToString("N0") ?? "-";
            ValFP = valMetrics.FalsePositives?.ToString("N0") ?? "-";
            ValFN = valMetrics.FalseNegatives?.ToString("N0") ?? "-";
        }
        else
        {
            ValTP = ValTN = ValFP = ValFN = "-";
        }

        // Test
        if (testMetrics != null)
        {
            TestTP = testMetrics.TruePositives?.ToString("N0") ?? "-";
            TestTN = testMetrics.TrueNegatives?.ToString("N0") ?? "-";
            TestFP = testMetrics.FalsePositives?.ToString("N0") ?? "-";
            TestFN = testMetrics.FalseNegatives?.ToString("N0") ?? "-";
        }
        else
        {
            TestTP = TestTN = TestFP = TestFN = "-";
        }
    }

    /// <summary>
    /// 評価指標から混同行列を更新（Testデータのみ、後方互換）
    /// </summary>
    public void UpdateFromMetrics(EvaluationMetrics metrics)
    {
        // Train and validation are passed as null, so the task type comes from this metrics object
        // alone and those cells become "-".
        UpdateFromAllMetrics(null, null, metrics);
    }

    /// <summary>
    /// リセット
    /// </summary>
    public void Reset()
    {
        // Hiding and blanking every cell returns the same state as a newly created instance.
        ShowConfusionMatrix = false;

        TrainTP = TrainTN = TrainFP = TrainFN = "-";
        ValTP = ValTN = ValFP = ValFN = "-";
        TestTP = TestTN = TestFP = TestFN = "-";
    }
}
