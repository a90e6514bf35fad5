/*
 * Display row for one WIN5 target race, holding the race's horse and winner lists, the selection
 * summary, the horse-weight and prediction-model badges, and the remaining-vote figures. The
 * computed display properties are plain getters, so each generated change hook raises
 * PropertyChanged for every getter that reads the changed field. ApplySortOrder reorders the
 * existing Horses collection in place rather than rebuilding it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5対象レース表示行アイテム。
/// </summary>
public partial class Win5RaceDisplayItem : ObservableObject
{
    /// <summary>
    /// The race info the horse rows were last built from, kept so they can be rebuilt later; set by
    /// UpdateFromWin5Info.
    /// </summary>
    private Win5RaceInfo? _sourceRaceInfo;

    public int RaceIndex { get; set; }
    /// <summary>
    /// For example RaceIndex 3, JyoName "中山" and RaceNumber "11" give "3. 中山11".
    /// </summary>
    public string HeaderDisplay => $"{RaceIndex}. {JyoName}{RaceNumber}";
    public string RaceId { get; set; } = string.Empty;
    public string JyoName { get; set; } = string.Empty;
    public string RaceNumber { get; set; } = string.Empty;
    public string RaceName { get; set; } = string.Empty;
    public ObservableCollection<Win5HorseDisplayItem> Horses { get; } = [];
    public ObservableCollection<Win5WinnerDisplayItem> Winners { get; } = [];

    [ObservableProperty] private string _selectedUmabansDisplay = "-";
    [ObservableProperty] private string _selectionProbabilityDisplay = "-";
    [ObservableProperty] private string _oddsShareDisplay = "-";
    [ObservableProperty] private int _selectionCount;
    [ObservableProperty] private bool _isHorseWeightAnnounced;

    /// <summary>馬体重バッジの表示文言。</summary>
    public string HorseWeightBadgeDisplay =>
        IsHorseWeightAnnounced ? "馬体重発表済" : "馬体重未発表";

    /// <summary>馬体重バッジの説明。</summary>
    public string HorseWeightBadgeToolTip =>
        IsHorseWeightAnnounced
            ? "このレースの馬体重は発表済みです。"
            : "このレースの馬体重はまだ発表されていません。「馬体重・オッズ・開催情報・成績更新」で最新化できます。";

    /// <summary>
    /// Both badge getters read IsHorseWeightAnnounced, so the binding has to be told they changed
    /// too.
    /// </summary>
    partial void OnIsHorseWeightAnnouncedChanged(bool value)
    {
        OnPropertyChanged(nameof(HorseWeightBadgeDisplay));
        OnPropertyChanged(nameof(HorseWeightBadgeToolTip));
    }

    /// <summary>
    /// <para>このレースを予測したモデルの表示名（未予測なら空）。</para>
    /// </summary>
    [ObservableProperty] private string _predictionModelName = string.Empty;

    /// <summary>
    /// <para>このレースを予測したモデルの用途。</para>
    /// </summary>
    [ObservableProperty] private Win5PredictionModelRole _predictionModelRole;

    /// <summary>
    /// <para>このレースを予測したモデルのバッジ表示文言。未予測なら「未予測」、予測済みならモデル用途の略称。</para>
    /// </summary>
    public string PredictionModelBadgeDisplay =>
        PredictionModelName.Length == 0
            ? "未予測"
            : Win5ModelRoleLabels.ShortFor(PredictionModelRole);

    /// <summary>このレースを予測したモデルのバッジのホバー説明。</summary>
    public string PredictionModelBadgeToolTip =>
        PredictionModelName.Length == 0
            ? "このレースはまだ予測していません。"
            : $"このレースは「{Win5ModelRoleLabels.For(PredictionModelRole)}」{PredictionModelName} で予測しました。";

    /// <summary>
    /// The two badge getters read both name and role, so changing either one re-notifies both.
    /// </summary>
    partial void OnPredictionModelNameChanged(string value) => NotifyPredictionModelBadgeChanged();

    partial void OnPredictionModelRoleChanged(Win5PredictionModelRole value) => NotifyPredictionModelBadgeChanged();

    private void NotifyPredictionModelBadgeChanged()
    {
        OnPropertyChanged(nameof(PredictionModelBadgeDisplay));
        OnPropertyChanged(nameof(PredictionModelBadgeToolTip));
    }

    /// <summary>
    /// モデル名・用途の両方をクリアして未予測の状態に戻す。
    /// </summary>
    private void ClearPredictionModel()
    {
        PredictionModelName = string.Empty;
        // The role is reset to HorseWeightAnnounced as its default; the badge still shows 「未予測」
        // because it checks only that the name is empty.
        PredictionModelRole = Win5PredictionModelRole.HorseWeightAnnounced;
    }

    [ObservableProperty] private long _remainingVotes;
    [ObservableProperty] private bool _isRemainingVotesConfirmed;
    [ObservableProperty] private long _totalVotes;
    [ObservableProperty] private long _previousRemainingVotes;
    [ObservableProperty] private bool _isConfirmedOutOfOrder;

    [ObservableProperty] private bool _isFinished;

    /// <summary>
    /// The vote getters below are computed, so every getter that reads RemainingVotes is
    /// re-notified here.
    /// </summary>
    partial void OnRemainingVotesChanged(long value)
    {
        OnPropertyChanged(nameof(RemainingVotesDisplay));
        OnPropertyChanged(nameof(SurvivalRateDisplay));
        OnPropertyChanged(nameof(DecreaseRateDisplay));
        OnPropertyChanged(nameof(HasDecreaseRate));
        OnPropertyChanged(nameof(HasRemainingVotes));
    }

    /// <summary>
    /// Confirmation gates every vote display, so all of them are re-notified, the same as for
    /// RemainingVotes.
    /// </summary>
    partial void OnIsRemainingVotesConfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(RemainingVotesDisplay));
        OnPropertyChanged(nameof(SurvivalRateDisplay));
        OnPropertyChanged(nameof(DecreaseRateDisplay));
        OnPropertyChanged(nameof(HasDecreaseRate));
        OnPropertyChanged(nameof(HasRemainingVotes));
    }

    partial void OnTotalVotesChanged(long value)
    {
        OnPropertyChanged(nameof(SurvivalRateDisplay));
    }

    partial void OnPreviousRemainingVotesChanged(long value)
    {
        OnPropertyChanged(nameof(DecreaseRateDisplay));
        OnPropertyChanged(nameof(HasDecreaseRate));
    }

    partial void OnIsConfirmedOutOfOrderChanged(bool value)
    {
        OnPropertyChanged(nameof(OutOfOrderDisplay));
    }

    /// <summary>
    /// 発表順入替の行に付ける表示文言。
    /// </summary>
    public string OutOfOrderDisplay =>
        IsConfirmedOutOfOrder ? "発表順入替" : string.Empty;

    public string RemainingVotesDisplay =>
        IsRemainingVotesConfirmed
            ? $"{RemainingVotes:N0}票"
            : "-";

    /// <summary>
    /// Survival rate is remaining over total votes, e.g. 2,500 of 10,000 gives "25.00%"; the
    /// TotalVotes check avoids dividing by zero.
    /// </summary>
    public string SurvivalRateDisplay =>
        TotalVotes > 0 && IsRemainingVotesConfirmed
            ? $"{(double)RemainingVotes / TotalVotes * 100:F2}%"
            : "-";

    /// <summary>
    /// The share of the previous race's remaining votes still alive, e.g. 2,500 of 5,000 gives
    /// "50.0%残存".
    /// </summary>
    public string DecreaseRateDisplay =>
        PreviousRemainingVotes > 0 && IsRemainingVotesConfirmed
            ? $"{(double)RemainingVotes / PreviousRemainingVotes * 100:F1}%残存"
            : "-";

    public bool HasDecreaseRate =>
        PreviousRemainingVotes > 0 && IsRemainingVotesConfirmed;

    public bool HasRemainingVotes =>
        IsRemainingVotesConfirmed;

    /// <summary>出走馬の表示上の並び順を切り替える。</summary>
    public void ApplySortOrder(Win5HorseSortOrder sortOrder)
    {
        // In FinishOrder, a KakuteiJyuni of 0 or less counts as int.MaxValue so unplaced horses go
        // last; finishes 2, 0 and 1 sort as 1, 2, then the unplaced horse, with ties by Umaban.
        IEnumerable<Win5HorseDisplayItem> ordered = sortOrder switch
        {
            Win5HorseSortOrder.WinProbability => Horses
                .OrderByDescending(h => h.WinProbability)
                .ThenBy(h => h.Umaban),
            Win5HorseSortOrder.FinishOrder => Horses
                .OrderBy(h => h.KakuteiJyuni > 0 ? h.KakuteiJyuni : int.MaxValue)
                .ThenBy(h => h.Umaban),
            _ => Horses.OrderBy(h => h.Umaban),
        };

        List<Win5HorseDisplayItem> target = ordered.ToList();
        // Once slots 0 to i-1 hold their targets, target[i] is at index i or later, so one Move
        // per step brings it forward; bound views see Move notifications instead of a full reset.
        for (int i = 0; i < target.Count; i++)
        {
            int current = Horses.IndexOf(target[i]);
            if (current != i)
                Horses.Move(current, i);
        }
    }
}
