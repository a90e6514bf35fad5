using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 特徴量変換設定を管理するマネージャーのインターフェース
/// </summary>
public interface ITransformationSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 特徴量変換設定のコレクション
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<TransformationItem> FeatureTransformations { get; }

    /// <summary>
    /// 変換設定セクションを表示すべきかどうか
    /// </summary>
    bool CanShowTransformations { get; }

    /// <summary>
    /// 展開状態かどうか
    /// </summary>
    bool IsExpanded { get; set; }

    /// <summary>
    /// 変換タイプのリスト
    /// </summary>
    System.Array TransformationTypes { get; }

    /// <summary>
    /// 特徴量変換設定をクリアします
    /// </summary>
    void Clear();

    /// <summary>
    /// 特徴量変換設定を設定します
    /// </summary>
    void SetTransformations(System.Collections.Generic.IEnumerable<TransformationItem> items);

    /// <summary>
    /// 現在の設定を Dictionary&lt;string, TransformationConfig&gt; 形式に変換します
    /// </summary>
    System.Collections.Generic.Dictionary<string, TransformationConfig> GetTransformationsDictionary();

    /// <summary>
    /// データ読み込み完了待機用の Task を登録する
    /// </summary>
    void RegisterPendingLoad(System.Threading.Tasks.Task loadTask);

    /// <summary>
    /// データ読み込み完了を待機する
    /// </summary>
    System.Threading.Tasks.Task WaitForPendingLoadAsync();
}
