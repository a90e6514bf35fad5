/*
 * Builds the operator-choice cards for step one of the feature-adding wizard and tracks which
 * operator the user picked. Each card reads its operator's label, description and example from
 * DerivedFeatureLabels. The view model builds its card list once per instance, one card per entry
 * of OperatorChoices in that order. The generated SelectOperator command sets SelectedOperator,
 * which also raises a change notification for SelectedOperatorLabel.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// 特徴量追加ウィザードのステップ1（演算子選択）用カード。
/// </summary>
public sealed class FeatureWizardOperatorCard
{
    /// <summary>この選択肢が表す演算子。</summary>
    public DerivedFeatureOperator Operator { get; }

    /// <summary>UI 向けの演算子ラベル。</summary>
    public string Label { get; }

    /// <summary>演算の考え方の説明文。</summary>
    public string Description { get; }

    /// <summary>初心者向けの具体例。</summary>
    public string Example { get; }

    /// <summary>
    /// <see cref="FeatureWizardOperatorCard"/> を生成する。
    /// </summary>
    /// <param name="op">演算子。</param>
    public FeatureWizardOperatorCard(DerivedFeatureOperator op)
    {
        // The label, description and example are read once here, so a card keeps the text it got
        // when it was built.
        Operator = op;
        Label = DerivedFeatureLabels.GetLabel(op);
        Description = DerivedFeatureLabels.GetDescription(op);
        Example = DerivedFeatureLabels.GetExample(op);
    }
}

/// <summary>
/// 特徴量追加ウィザードのステップ1（演算子選択；カード一覧）用 ViewModel。
/// </summary>
public partial class FeatureWizardStep1ViewModel : ObservableObject
{
    /// <summary>ウィザード上で選択された演算子。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOperatorLabel))]
    private DerivedFeatureOperator _selectedOperator;

    /// <summary>選択中の演算子の表示名（画面の「選択中」表示用）。</summary>
    public string SelectedOperatorLabel => DerivedFeatureLabels.GetLabel(SelectedOperator);

    /// <summary>演算子選択カードの一覧。</summary>
    public IReadOnlyList<FeatureWizardOperatorCard> Cards { get; } =
        DerivedFeatureLabels.OperatorChoices.Select(op => new FeatureWizardOperatorCard(op)).ToList();

    /// <summary>
    /// 演算子を選択する（UIのボタン等からバインドして呼び出す想定）。
    /// </summary>
    /// <param name="op">選択する演算子。</param>
    [RelayCommand]
    private void SelectOperator(DerivedFeatureOperator op)
    {
        // Setting the generated property instead of the field raises PropertyChanged for
        // SelectedOperator and SelectedOperatorLabel; picking the operator that is already
        // selected raises nothing.
        SelectedOperator = op;
    }
}
