/*
 * Builds the displayed race list from WIN5 info and adds per-leg vote balances from the
 * valid-votes list. It remembers partial predictions together with their date. When info for that
 * same date is reloaded, the rebuilt rows get those predictions back. Info for another date drops
 * them. A final optimization result or ClearPredictions also discards them. Each load or
 * prediction change ends by reapplying the current SortOrder to every race.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5 情報（WF）と予測結果から画面表示用のレース一覧を組み立てます。
/// </summary>
public partial class Win5RaceListManager : ObservableObject
{
    /// <summary>
    /// Date the stored partial predictions belong to, or null when none are stored;
    /// LoadFromWin5Info compares it with the loaded info's date.
    /// </summary>
    private string? _partialPredictionsDate;
    private IReadOnlyList<Win5RacePrediction> _partialPredictions = Array.Empty<Win5RacePrediction>();

    /// <summary>
    /// 表示用レース一覧。
    /// </summary>
    public ObservableCollection<Win5RaceDisplayItem> Races { get; } = [];

    /// <summary>
    /// レース情報を表示できるかどうか。
    /// </summary>
    [ObservableProperty]
    private bool _hasRaces;

    /// <summary>
    /// 現在の AI 順グループ内ソート順。
    /// </summary>
    public Win5HorseSortOrder SortOrder { get; set; }

    /// <summary>
    /// 現在の <see cref="SortOrder"/> を全レースに適用します。
    /// </summary>
    public void ApplySortOrder()
    {
        foreach (var race in Races)
        {
            race.ApplySortOrder(SortOrder);
        }
    }

    /// <summary>
    /// WIN5 情報を表示用に読み込みます。
    /// </summary>
    public void LoadFromWin5Info(Win5Info win5Info)
    {
        Races.Clear();

        var validVotes = win5Info.ValidVotesList;
        var validVotesConfirmed = win5Info.ValidVotesConfirmedList;
        var totalVotes = win5Info.TotalVotes;
        foreach (var race in win5Info.Races)
        {
            var item = Win5RaceDisplayItem.FromRaceInfo(race);
            // RaceIndex is 1-based, so leg 1 reads element 0 of the votes list; races outside the
            // list keep the item's default vote values.
            var idx = race.RaceIndex - 1;
            if (idx >= 0 && idx < validVotes.Count)
            {
                item.RemainingVotes = validVotes[idx];
                // The confirmed list may be shorter than the votes list; a missing entry counts as
                // unconfirmed.
                item.IsRemainingVotesConfirmed = idx < validVotesConfirmed.Count && validVotesConfirmed[idx];
                item.TotalVotes = totalVotes;
                item.PreviousRemainingVotes = ComputePreviousRemainingVotes(validVotes[idx], validVotes, totalVotes);
                item.IsConfirmedOutOfOrder = IsLegConfirmedOutOfOrder(idx, validVotes);
            }

            Races.Add(item);
        }

        HasRaces = Races.Count > 0;

        // Races were just rebuilt from scratch, so stored predictions for the same date must be
        // re-synced to the new info and applied again. A different date, including no stored date,
        // discards them.
        if (_partialPredictionsDate != win5Info.Date)
        {
            ClearPartialPredictions();
        }
        else if (_partialPredictions.Count > 0)
        {
            Win5InfoCoordinator.SyncPredictionsToLatestInfo(_partialPredictions, win5Info);
            ApplyPredictions(_partialPredictions);
        }

        // Also covers the path where no predictions are applied, so freshly loaded rows still
        // follow SortOrder.
        ApplySortOrder();
    }

    /// <summary>
    /// 直前レグの残高（この値より大きい最小の残高、無い場合は総売上）を返します。
    /// </summary>
    private static long ComputePreviousRemainingVotes(
        long current,
        IReadOnlyList<long> validVotes,
        long totalVotes)
    {
        // Starts from the total when it exceeds current, then narrows to the smallest balance
        // above current. Example: votes [1000, 600, 300], total 1500, current 600 gives 1000;
        // current 1000 gives 1500.
        long? previous = null;
        if (totalVotes > current)
        {
            previous = totalVotes;
        }

        foreach (var vote in validVotes)
        {
            if (vote > current && (previous is null || vote < previous.Value))
            {
                previous = vote;
            }
        }

        // When nothing exceeds current, the larger of current and total is returned, so the result
        // is never below current.
        return previous ?? Math.Max(current, totalVotes);
    }

    /// <summary>
    /// レグの該当文字確定が何らかの理由で正順になっていないかを判定します。
    /// 残高は時系列で単調減少するため、より後のレグの残高が当該レグより大きければ逆行しているとみなします。
    /// </summary>
    private static bool IsLegConfirmedOutOfOrder(int idx, IReadOnlyList<long> validVotes)
    {
        if (idx is < 0 || idx >= validVotes.Count)
        {
            return false;
        }

        var current = validVotes[idx];
        // A leg with no positive balance is never flagged.
        if (current <= 0)
        {
            return false;
        }

        // Any later leg with a larger balance flags this one: votes [1000, 300, 600] flags index 1
        // because 600 > 300.
        for (var j = idx + 1; j < validVotes.Count; j++)
        {
            if (validVotes[j] > current)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 最適化結果を表示用に反映します。
    /// </summary>
    public void UpdateFromOptimizationResult(Win5OptimizationResult result)
    {
        // A final result replaces the partial ones, so a later reload will not bring them back.
        ClearPartialPredictions();
        ApplyPredictions(result.RacePredictions);
    }

    /// <summary>
    /// 予測途中結果を保存し、対象 leg を即時反映します。
    /// </summary>
    public void ApplyPartialPredictions(string date, IReadOnlyList<Win5RacePrediction> racePredictions)
    {
        if (racePredictions.Count > 0)
        {
            _partialPredictionsDate = date;
            // Stored as a new list so later changes to the caller's list do not alter what a
            // reload reapplies.
            _partialPredictions = racePredictions.ToList();
        }
        else
        {
            ClearPartialPredictions();
        }

        // An empty list restores every race to its entry list.
        ApplyPredictions(racePredictions);
    }

    private void ApplyPredictions(IReadOnlyList<Win5RacePrediction> racePredictions)
    {
        foreach (var race in Races)
        {
            // The first prediction with a matching RaceIndex wins; races without one revert to the
            // entry list.
            var prediction = racePredictions.FirstOrDefault(p => p.RaceIndex == race.RaceIndex);
            if (prediction is not null)
            {
                race.UpdateFromPrediction(prediction);
            }
            else
            {
                race.RestoreEntryList();
            }
        }

        ApplySortOrder();
    }

    private void ClearPartialPredictions()
    {
        _partialPredictionsDate = null;
        _partialPredictions = Array.Empty<Win5RacePrediction>();
    }

    /// <summary>
    /// 予測結果を画面表示から外し、入力前の出走一覧へ戻します。
    /// </summary>
    public void ClearPredictions()
    {
        ClearPartialPredictions();
        ApplyPredictions([]);
    }

    /// <summary>
    /// WIN5 情報と表示をクリアします。
    /// </summary>
    public void Clear()
    {
        // SortOrder is kept, so the next load uses the same ordering.
        Races.Clear();
        HasRaces = false;
        ClearPartialPredictions();
    }
}
