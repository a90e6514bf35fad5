using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 特徴量重要度の表示と計算を管理するマネージャーのインターフェース
/// </summary>
public interface IFeatureImportanceManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 特徴量重要度のリスト
    /// </summary>
    ObservableCollection<FeatureImportanceItem> FeatureImportances { get; }

    /// <summary>
    /// 特徴量重要度の棒グラフモデル
    /// </summary>
    OxyPlot.PlotModel? FeatureImportancePlotModel { get; }

    /// <summary>
    /// 特徴量重要度が利用可能かどうか
    /// </summary>
    bool HasFeatureImportance { get; }

    /// <summary>
    /// リークが疑われる特徴量重要度の警告があるかどうか
    /// </summary>
    bool HasLeakageWarning { get; }

    /// <summary>
    /// リークが疑われる場合の警告メッセージ
    /// </summary>
    string LeakageWarningMessage { get; }

    /// <summary>
    /// 特徴量重要度に負数が含まれているかどうか
    /// </summary>
    bool HasNegativeImportance { get; }

    /// <summary>
    /// 負の特徴量重要度の警告テキスト
    /// </summary>
    string NegativeImportanceMessage { get; }

    /// <summary>
    /// 結果から特徴量重要度を更新します
    /// </summary>
    /// <param name="featureImportance">特徴量重要度のディクショナリ</param>
    /// <param name="derivedSpecs">導出特徴量の仕様（表示名・カテゴリ解決用、任意）</param>
    /// <param name="importedFeatures">追加特徴量のレジストリ（表示名解決用、任意）</param>
    void UpdateFromResult(Dictionary<string, float> featureImportance, FeatureSpecSet? derivedSpecs = null, ImportedFeatureSet? importedFeatures = null);

    /// <summary>
    /// 特徴量重要度をクリアします
    /// </summary>
    void Clear();
}
