using System.Collections.Generic;
using System.Threading.Tasks;
using GalreMex.Services.Prediction;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.Services.Voting;

/// <summary>
/// 投票監視エンジン (<see cref="VotingMonitorEngine"/>) が読む予想結果の取得元。
/// 本番は <see cref="VotingWorkspace"/>。
/// </summary>
public interface IVotingPredictionSource
{
    /// <summary>選択中のモデル名。</summary>
    string? SelectedModelName { get; }

    /// <summary>対象レース一覧。</summary>
    IReadOnlyList<RaceListItem> Races { get; }

    /// <summary>予測を実行できる状態か。</summary>
    bool CanExecutePrediction { get; }

    /// <summary>投票パネルのゲートが開いているか。</summary>
    bool IsVotingPanelAvailable { get; }

    /// <summary>全ての予測結果。</summary>
    IReadOnlyList<PredictionResult> GetAllResults();

    /// <summary>予測結果から馬ごとの表示行を作る。</summary>
    IReadOnlyList<HorsePredictionItem> BuildHorsePredictionItems(PredictionResult result);

    /// <summary>レースの発走・取消などの状態。</summary>
    RaceScheduleStatus GetRaceScheduleStatus(string raceId);

    /// <summary>指定モデルの予測結果があるか。</summary>
    bool HasResultForRace(string raceId, string? modelName);

    /// <summary>投票パネルのゲートを再評価する。</summary>
    void RefreshVotingPanelGate();

    /// <summary>投票パネルの表示を更新する。</summary>
    void RefreshVotingPanel();

    /// <summary>自動予測のキューから 1 レースを予測する。</summary>
    Task<PredictionRunOutcome> RunSinglePredictionForAutoPredictAsync(string raceId);

    /// <summary>馬体重が発表されたことをレース一覧に反映する。</summary>
    void MarkHorseWeightAvailable(string raceId);
}
