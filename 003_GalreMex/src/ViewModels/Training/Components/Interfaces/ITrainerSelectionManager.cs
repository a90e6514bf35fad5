namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// トレーナー選択を管理するマネージャーのインターフェース
/// </summary>
public interface ITrainerSelectionManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 利用可能なトレーナーのコレクション
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<TrainerItem> AvailableTrainers { get; }

    /// <summary>
    /// 選択されたトレーナー
    /// </summary>
    TrainerItem? SelectedTrainer { get; set; }

    /// <summary>
    /// トレーナーが選択されているかどうか
    /// </summary>
    bool HasSelectedTrainer { get; }

    /// <summary>
    /// カスタム反復数を使用するかどうか
    /// </summary>
    bool UseCustomIterations { get; set; }

    /// <summary>
    /// カスタム反復数（カンマ区切り文字列）
    /// </summary>
    string CustomIterationsText { get; set; }

    /// <summary>
    /// トレーナーが選択された場合に発生するイベント
    /// </summary>
    event System.EventHandler<TrainerItem>? TrainerSelected;

    /// <summary>
    /// トレーナーのコレクションを設定します
    /// </summary>
    void SetTrainers(System.Collections.Generic.IEnumerable<TrainerItem> trainers);

    /// <summary>
    /// トレーナー情報をクリアします
    /// </summary>
    void Clear();

    /// <summary>
    /// カスタム反復数テキストから int 配列を取得します
    /// </summary>
    int[] GetCustomIterationValues();

    /// <summary>
    /// 既定の反復数を設定します
    /// </summary>
    void SetDefaultIterations(int[] iterations);
}
