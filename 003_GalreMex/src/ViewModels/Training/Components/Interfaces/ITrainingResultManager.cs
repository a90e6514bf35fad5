using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習結果を管理するマネージャーのインターフェース
/// </summary>
public interface ITrainingResultManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 最終パラメータの表示文字列
    /// </summary>
    string FinalParametersDisplay { get; set; }

    /// <summary>
    /// 学習時間の表示文字列
    /// </summary>
    string TrainingTimeDisplay { get; set; }

    /// <summary>
    /// 学習曲線グラフViewModel
    /// </summary>
    TrainingGraphViewModel TrainingGraph { get; }

    /// <summary>
    /// 結果を保持しているかどうか
    /// </summary>
    bool HasResult { get; }

    /// <summary>
    /// 最後に反映した学習結果
    /// </summary>
    TrainingResult? LastResult { get; }

    /// <summary>
    /// 結果クリア時の通知
    /// </summary>
    event System.EventHandler? ResultCleared;

    /// <summary>
    /// 学習結果から表示情報を更新します
    /// </summary>
    /// <param name="result">学習結果</param>
    void UpdateFromResult(TrainingResult result);

    /// <summary>
    /// 学習経過グラフを初期化します
    /// </summary>
    /// <param name="metricName">主評価指標名</param>
    void InitializeGraph(string metricName);

    /// <summary>
    /// 試行結果を学習経過グラフに追加します
    /// </summary>
    /// <param name="trialNumber">試行番号</param>
    /// <param name="trainScore">学習データのスコア</param>
    /// <param name="validationScore">検証データのスコア</param>
    void AddTrialResult(int trialNumber, double trainScore, double validationScore);

    /// <summary>
    /// 試行結果一覧を学習経過グラフに一括追加します
    /// </summary>
    /// <param name="results">試行結果一覧</param>
    void AddTrialResults(System.Collections.Generic.IReadOnlyList<TrialResult> results);

    /// <summary>
    /// 学習結果情報をクリアします
    /// </summary>
    void Clear();
}
