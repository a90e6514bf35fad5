using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// モデル設定ウィザードの各ステップViewModelを生成するファクトリ
/// </summary>
public interface IWizardStepViewModelFactory
{
    /// <summary>
    /// 指定した<paramref name="config"/>から
    /// <see cref="Step1DataGranularityViewModel"/>を生成する。
    /// </summary>
    Step1DataGranularityViewModel CreateStep1(ModelConfig config);

    /// <summary>
    /// 指定した<paramref name="config"/>から
    /// <see cref="Step2DataFilterViewModel"/>を生成する。
    /// </summary>
    Step2DataFilterViewModel CreateStep2(ModelConfig config);

    /// <summary>
    /// 指定した<paramref name="config"/>から
    /// <see cref="Step3ColumnSelectionViewModel"/>を生成する。
    /// </summary>
    Step3ColumnSelectionViewModel CreateStep3ColumnSelection(ModelConfig config);

    /// <summary>
    /// 指定した<paramref name="config"/>から
    /// <see cref="Step4ConfirmationViewModel"/>を生成する。
    /// </summary>
    Step4ConfirmationViewModel CreateStep4Confirmation(ModelConfig config);
}
