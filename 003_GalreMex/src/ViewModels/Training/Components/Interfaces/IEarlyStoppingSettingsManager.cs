using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 早期終了設定を管理するマネージャーのインターフェース
/// </summary>
public interface IEarlyStoppingSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 早期終了を使用するかどうか
    /// </summary>
    bool UseEarlyStopping { get; set; }

    /// <summary>
    /// 早期終了までに許容する改善なしの回数
    /// </summary>
    int Patience { get; set; }

    /// <summary>
    /// スコア改善とみなす最小変化量
    /// </summary>
    double MinDelta { get; set; }

    /// <summary>
    /// 早期終了の説明テキスト
    /// </summary>
    string EarlyStoppingDescription { get; }

    /// <summary>
    /// 学習器が早期終了を独自に扱うかどうか
    /// </summary>
    bool SupportsModelLevelEarlyStopping { get; }

    /// <summary>
    /// 現在の設定から早期終了設定を生成します
    /// </summary>
    /// <returns>早期終了設定</returns>
    EarlyStoppingConfig CreateConfig();

    /// <summary>
    /// 設定をリセットします
    /// </summary>
    void Reset();

    /// <summary>
    /// 学習器の早期終了サポート状態を更新します
    /// </summary>
    /// <param name="trainerDefinition">学習器定義</param>
    void UpdateForTrainer(ITrainerDefinition trainerDefinition);
}
