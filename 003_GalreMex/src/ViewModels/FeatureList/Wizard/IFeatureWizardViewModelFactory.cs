namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// 特徴量ウィザード（3ステップ）の ViewModel を起動要求ごとに組み立てるファクトリ
/// </summary>
public interface IFeatureWizardViewModelFactory {
    /// <summary>起動要求からウィザードの ViewModel を新しく作る</summary>
    FeatureWizardViewModel Create(FeatureWizardLaunchRequest request);
}
