/*
 * Holds a list of prediction results with a cursor (CurrentIndex and TotalCount) and shows one
 * result at a time: the bound RaceSummary and the HorsePredictions rows are rebuilt from it.
 * UpdateResult, UpdateResults, MergeResults and Clear change the list and raise ResultsReplaced.
 * The navigation commands and NavigateToRace only move the cursor and redisplay. Every rebuild
 * passes the horses and the current staking settings to RecommendedStakeCalculator, so
 * UpdateStakingConfig re-renders the shown result. HorsePredictionItem wraps one HorsePrediction
 * and exposes the formatted values for a row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Services.Staking;
using Serilog;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予想結果管理コンポーネント
/// 単一の予想結果を管理します
/// </summary>
public partial class PredictionResultManager : ObservableObject
{
    /// <summary>
    /// 推奨賭け金額の表示をロックするかどうか
    /// </summary>
    public bool StakingLocked { get; private set; }

    /// <summary>
    /// These defaults are used until UpdateStakingConfig is called, and they are passed unchanged
    /// to RecommendedStakeCalculator.Calculate.
    /// </summary>
    public decimal StakingBankroll { get; private set; } = 100000m;
    public int StakingFractionPercent { get; private set; } = 25;
    public StakingThresholds StakingThresholds { get; private set; } = StakingThresholds.Default;

    /// <summary>
    /// All four values are stored before the refresh, so the rebuilt rows use the new settings;
    /// with no current result, nothing is redrawn and the settings apply at the next DisplayResult.
    /// </summary>
    public void UpdateStakingConfig(bool isLocked, decimal bankroll, int fractionPercent, StakingThresholds thresholds)
    {
        StakingLocked = isLocked;
        StakingBankroll = bankroll;
        StakingFractionPercent = fractionPercent;
        StakingThresholds = thresholds;
        
        // 設定が変更されたらUIを即座にリフレッシュする
        RefreshCurrentResult();
    }

    /// <summary>
    /// HasResult and RaceSummary are computed from this field, so setting it must also raise change
    /// notifications for both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyPropertyChangedFor(nameof(RaceSummary))]
    private PredictionResult? _currentResult;

    /// <summary>
    /// Index and count both feed the navigation properties and command CanExecute, so either one
    /// changing refreshes the previous and next buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleResults))]
    [NotifyPropertyChangedFor(nameof(ResultNavigationText))]
    [NotifyPropertyChangedFor(nameof(CanNavigatePrevious))]
    [NotifyPropertyChangedFor(nameof(CanNavigateNext))]
    [NotifyCanExecuteChangedFor(nameof(NavigatePreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateNextCommand))]
    private int _currentIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleResults))]
    [NotifyPropertyChangedFor(nameof(ResultNavigationText))]
    [NotifyPropertyChangedFor(nameof(CanNavigatePrevious))]
    [NotifyPropertyChangedFor(nameof(CanNavigateNext))]
    [NotifyCanExecuteChangedFor(nameof(NavigatePreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NavigateNextCommand))]
    private int _totalCount;

    /// <summary>
    /// 現在の結果があるか
    /// </summary>
    public bool HasResult => CurrentResult != null && CurrentResult.IsSuccess;

    /// <summary>
    /// 複数結果があるか
    /// </summary>
    public bool HasMultipleResults => TotalCount > 1;

    /// <summary>
    /// 前の結果へ遷移可能か
    /// </summary>
    public bool CanNavigatePrevious => CurrentIndex > 0;

    /// <summary>
    /// 次の結果へ遷移可能か
    /// </summary>
    public bool CanNavigateNext => CurrentIndex < TotalCount - 1;

    /// <summary>
    /// 結果ナビゲーションテキスト
    /// </summary>
    public string ResultNavigationText =>
        TotalCount > 0 ? $"{CurrentIndex + 1} / {TotalCount}" : "";

    /// <summary>
    /// レースサマリー
    /// </summary>
    public string RaceSummary =>
        CurrentResult == null
            ? "レースを選択してください"
            : !CurrentResult.IsSuccess
                ? CurrentResult.ErrorMessage
                : $"{CurrentResult.CourseName} {CurrentResult.RaceNum}R {CurrentResult.RaceName} ({CurrentResult.TrackType}{CurrentResult.Distance}m)";

    /// <summary>
    /// 馬の予想リスト
    /// </summary>
    public ObservableCollection<HorsePredictionItem> HorsePredictions { get; } = [];

    /// <summary>
    /// Results in navigation order; CurrentIndex points into this list, and the update methods keep
    /// TotalCount equal to its Count.
    /// </summary>
    private List<PredictionResult> _allResults = [];
    
    /// <summary>
    /// 結果リストが置き換え・変更された際に発生するイベント
    /// </summary>
    public event EventHandler? ResultsReplaced;

    /// <summary>
    /// 予想結果を更新
    /// </summary>
    public void UpdateResult(PredictionResult result)
    {
        // The single result replaces the list without an IsSuccess check, and navigation is
        // disabled because the count is 1.
        _allResults = [result];
        CurrentIndex = 0;
        TotalCount = 1;
        DisplayResult(result);
        ResultsReplaced?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 複数の予想結果を更新
    /// </summary>
    /// <param name="results">予想結果リスト</param>
    /// <param name="preferredRaceId">優先して表示するレースID。未指定時は現在表示中のレースを維持し、該当レースが存在しない場合は先頭を表示する</param>
    public void UpdateResults(List<PredictionResult> results, string? preferredRaceId = null)
    {
        // Without a preferred id, the race currently shown is kept across refreshes; for example,
        // if race A is shown and the new list has A at position 3, the index becomes 3.
        string? displayedRaceId = string.IsNullOrEmpty(preferredRaceId)
            ? CurrentResult?.RaceId
            : preferredRaceId;

        // Only successful results are kept, so TotalCount counts filtered entries, and if every
        // result failed the display is cleared.
        _allResults = results.FindAll(r => r.IsSuccess);
        TotalCount = _allResults.Count;
        
        if (_allResults.Count > 0)
        {
            int displayedIndex = string.IsNullOrEmpty(displayedRaceId)
                ? -1
                : _allResults.FindIndex(r => r.RaceId == displayedRaceId);
            // Falls back to the first result when no id is known or the id is not in the new list.
            CurrentIndex = displayedIndex >= 0 ? displayedIndex : 0;
            DisplayResult(_allResults[CurrentIndex]);
        }
        else
        {
            // Clears without raising the event, so ResultsReplaced fires exactly once, below.
            ClearDisplayOnly();
        }

        ResultsReplaced?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(CanNavigatePrevious))]
    private void NavigatePrevious()
    {
        // Repeats the CanExecute check so a direct call at index 0 does nothing.
        if (CurrentIndex > 0)
        {
            CurrentIndex--;
            DisplayResult(_allResults[CurrentIndex]);
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateNext))]
    private void NavigateNext()
    {
        // Uses the list's Count, which the update methods keep equal to TotalCount.
        if (CurrentIndex < _allResults.Count - 1)
        {
            CurrentIndex++;
            DisplayResult(_allResults[CurrentIndex]);
        }
    }

    /// <summary>
    /// CurrentResult is set first, then the collection is emptied and refilled; each Add raises its
    /// own collection-changed notification.
    /// </summary>
    private void DisplayResult(PredictionResult result)
    {
        CurrentResult = result;
        HorsePredictions.Clear();

        foreach (var item in BuildHorsePredictionItems(result))
        {
            HorsePredictions.Add(item);
        }
    }

    /// <summary>
    /// Public, with no side effects, so callers can build rows for any result without touching the
    /// display state; a null or failed result gives an empty list.
    /// </summary>
    public IReadOnlyList<HorsePredictionItem> BuildHorsePredictionItems(PredictionResult? result)
    {
        if (result == null || !result.IsSuccess)
        {
            return Array.Empty<HorsePredictionItem>();
        }

        // Scratched horses sort last, then by ascending predicted rank: ranks 2 and 1 plus a
        // scratched rank 1 give 1, 2, scratched.
        var orderedHorses = result.Horses.OrderBy(h => h.IsScratched ? 1 : 0).ThenBy(h => h.PredictedRank).ToList();
        // Stakes are looked up by HorsePrediction instance, so a horse the calculator left out
        // gets a null stake.
        var stakes = CalculateRecommendedStakes(orderedHorses);
        return orderedHorses
            .Select(horse => new HorsePredictionItem(
                horse,
                stakes.TryGetValue(horse, out var stake) ? stake : null,
                StakingLocked))
            .ToList();
    }

    private Dictionary<HorsePrediction, decimal> CalculateRecommendedStakes(List<HorsePrediction> horses)
    {
        // 共通ロジックへ委譲
        return RecommendedStakeCalculator.Calculate(
            horses, 
            StakingLocked, 
            StakingBankroll, 
            StakingFractionPercent, 
            StakingThresholds);
    }

    /// <summary>
    /// 結果をクリア
    /// </summary>
    public void Clear()
    {
        ClearDisplayOnly();

        ResultsReplaced?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared reset that raises no event, so UpdateResults and Clear each decide when to notify.
    /// </summary>
    private void ClearDisplayOnly()
    {
        _allResults.Clear();
        CurrentResult = null;
        CurrentIndex = 0;
        TotalCount = 0;
        HorsePredictions.Clear();
    }

    /// <summary>
    /// 指定したレースへジャンプする
    /// </summary>
    public bool NavigateToRace(string raceId)
    {
        // Jumps to the first result with that race id; if none matches, it returns false and
        // leaves the index and the display unchanged.
        var index = _allResults.FindIndex(r => r.RaceId == raceId);
        if (index >= 0)
        {
            CurrentIndex = index;
            DisplayResult(_allResults[index]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a read-only wrapper over the live list, not a copy: in-place changes from
    /// MergeResults and Clear show through it, while UpdateResult and UpdateResults switch to a new
    /// list.
    /// </summary>
    public IReadOnlyList<PredictionResult> GetAllResults() => _allResults.AsReadOnly();

    public bool HasResultForRace(string raceId) =>
        _allResults.Any(r => r.RaceId == raceId && r.IsSuccess);

    /// <summary>
    /// An empty model name falls back to the check that ignores the model; otherwise the names must
    /// match exactly under an ordinal comparison.
    /// </summary>
    public bool HasResultForRace(string raceId, string modelName) =>
        !string.IsNullOrEmpty(modelName)
            ? _allResults.Any(r => r.RaceId == raceId && r.IsSuccess && string.Equals(r.ModelName, modelName, StringComparison.Ordinal))
            : HasResultForRace(raceId);

        /// <summary>
        /// Each result either replaces the entry with the same race id or is appended; results are
        /// skipped and logged when the expected model name is empty or differs. HorsePredictions is
        /// not rebuilt here, and the index is clamped to the last entry, or to 0 for an empty list.
        /// </summary>
        public void MergeResults(IEnumerable<PredictionResult> results, string expectedModelName)
    {
        foreach (var result in results)
        {
            if (string.IsNullOrEmpty(expectedModelName) || !string.Equals(result.ModelName, expectedModelName, StringComparison.Ordinal))
            {
                Log.Warning("MergeResults: モデル不一致のため復元をスキップしました (RaceId={RaceId}, ResultModel={ResultModel}, ExpectedModel={ExpectedModel})", result.RaceId, result.ModelName, expectedModelName);
                continue;
            }
            
            var existingIdx = _allResults.FindIndex(r => r.RaceId == result.RaceId);
            if (existingIdx >= 0)
            {
                _allResults[existingIdx] = result;
            }
            else
            {
                _allResults.Add(result);
            }
        }
        TotalCount = _allResults.Count;
        if (CurrentIndex >= _allResults.Count)
        {
            CurrentIndex = Math.Max(0, _allResults.Count - 1);
        }
        ResultsReplaced?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the rows from the same result so that changed staking settings show without new
    /// data.
    /// </summary>
    public void RefreshCurrentResult()
    {
        if (CurrentResult != null)
        {
            DisplayResult(CurrentResult);
        }
    }

    /// <summary>
    /// Raises ResultsReplaced without changing any state, for callers that edited result contents
    /// in place.
    /// </summary>
    public void NotifyResultsContentChanged()
    {
        ResultsReplaced?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// 馬の予想データアイテム
/// </summary>
public class HorsePredictionItem
{
    /// <summary>
    /// Stake and lock state are fixed at construction, so a settings change needs new items, which
    /// DisplayResult creates.
    /// </summary>
    private readonly HorsePrediction _prediction;
    private readonly bool _isStakingLocked;

    public HorsePredictionItem(HorsePrediction prediction, decimal? recommendedStake = null, bool isStakingLocked = false)
    {
        _prediction = prediction;
        RecommendedStake = recommendedStake;
        _isStakingLocked = isStakingLocked;
    }

    public int PredictedRank => _prediction.PredictedRank;
    public string PredictedRankDisplay => _prediction.PredictedRankDisplay;
    /// <summary>
    /// int.MaxValue makes scratched horses sort after every ranked horse.
    /// </summary>
    public int PredictedRankSortKey => IsScratched ? int.MaxValue : PredictedRank;
    public int Wakuban => _prediction.Wakuban;
    public int Umaban => _prediction.Umaban;
    public string HorseName => _prediction.HorseName;
    public string JockeyName => _prediction.JockeyName;
    public double Score => _prediction.Score;
    public string ScoreDisplay => $"{Score:F3}";
    public double RawProbability => _prediction.RawProbability;
    /// <summary>
    /// P1 scales by 100 with one decimal, so 0.1234 shows as about 12.3 %, in culture-dependent
    /// form.
    /// </summary>
    public string RawProbabilityDisplay => $"{RawProbability:P1}";
    public double NormalizedProbability => _prediction.NormalizedProbability;
    public string NormalizedProbabilityDisplay => $"{NormalizedProbability:P1}";
    public decimal? Odds => _prediction.Odds;
    public bool IsScratched => _prediction.IsScratched;
    public string OddsDisplay
    {
        get
        {
            // A non-empty odds status text takes precedence over the numeric odds.
            if (!string.IsNullOrEmpty(_prediction.OddsStatus))
                return _prediction.OddsStatus;

            return _prediction.Odds.HasValue
                ? $"{_prediction.Odds.Value:F1}"
                : "---";
        }
    }
    /// <summary>
    /// Normalized probability times odds, for example 0.25 × 5.0 = 1.25, shown as "1.25"; null when
    /// the odds are missing or not above zero.
    /// </summary>
    public double? ExpectedValue =>
        _prediction.Odds.HasValue && _prediction.Odds.Value > 0
            ? NormalizedProbability * (double)_prediction.Odds.Value
            : null;
    public string ExpectedValueDisplay => ExpectedValue.HasValue
        ? $"{ExpectedValue.Value:F2}"
        : "---";
        
    public decimal? RecommendedStake { get; }
    /// <summary>
    /// The lock icon overrides any stake; a null or zero stake shows a dash, and N0 groups
    /// thousands, so 12500 becomes "12,500円".
    /// </summary>
    public string RecommendedStakeDisplay
        => _isStakingLocked
            ? "🔒"
            : RecommendedStake.HasValue && RecommendedStake.Value > 0
                ? $"{RecommendedStake.Value:N0}円"
                : "—";

    public string WakubanColor => GetWakubanColor(Wakuban);

    /// <summary>
    /// Maps frame numbers 1 to 8 to fixed hex colors; any other value falls back to the same color
    /// as frame 1.
    /// </summary>
    private static string GetWakubanColor(int wakuban) => wakuban switch
    {
        1 => "#FFFFFF",
        2 => "#000000",
        3 => "#FF0000",
        4 => "#0000FF",
        5 => "#FFFF00",
        6 => "#00FF00",
        7 => "#FFA500",
        8 => "#FFC0CB",
        _ => "#FFFFFF"
    };
}
