/*
 * Backs the single-win voting tab and feeds a shared bet-slip cart. BuildFromResult replaces the
 * current prediction, the horse list and a recommended plan built by TanshoVotePlanBuilder. The
 * generated AddHorse and AddRecommended commands turn horses into entries priced with
 * CreateTicket(100) and add them to the cart. A horse is skipped if it is scratched or if the cart
 * already holds a single-win entry for it in this race. Command availability is refreshed after
 * each rebuild and on every cart Changed event. The constructor subscribes to that event and
 * Detach unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.Staking;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using PredictionResult = GalreMex.Services.WeeklyPrediction.Models.PredictionResult;
using HorsePrediction = GalreMex.Services.WeeklyPrediction.Models.HorsePrediction;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予想ビューの「投票（少額テスト）」子タブを管理する。買い目は共有の <see cref="Services.Voting.BetSlipCart"/> へ追加する。
/// </summary>
public sealed partial class VotingPanelManager : ObservableObject
{
    /// <summary>
    /// Cart shared with other views; this instance stays subscribed to its Changed event until
    /// Detach is called.
    /// </summary>
    private readonly BetSlipCart _cart;
    private readonly Action? _openBetSlip;
    private readonly Func<PredictionResult, DateTime?>? _raceStartTimeProvider;
    private readonly Func<string?>? _fallbackModelName;

    /// <summary>
    /// A null value means no valid prediction is loaded, which disables both add commands and makes
    /// CreateEntry return null.
    /// </summary>
    private PredictionResult? _currentResult;
    private IReadOnlyList<HorsePredictionItem> _currentHorses = Array.Empty<HorsePredictionItem>();
    private IReadOnlyList<TanshoVotePlanItem> _currentRecommendedPlan = Array.Empty<TanshoVotePlanItem>();

    /// <summary>現在見ているレースの RaceId（<see cref="BuildFromResult"/> で更新）。</summary>
    public string? CurrentRaceId { get; private set; }

    public VotingPanelManager(
        BetSlipCart cart,
        Action? openBetSlip = null,
        Func<PredictionResult, DateTime?>? raceStartTimeProvider = null,
        Func<string?>? fallbackModelName = null)
    {
        _cart = cart ?? throw new ArgumentNullException(nameof(cart));
        _openBetSlip = openBetSlip;
        _raceStartTimeProvider = raceStartTimeProvider;
        _fallbackModelName = fallbackModelName;

        _cart.Changed += OnCartChanged;
    }

    /// <summary>共有カート。</summary>
    public BetSlipCart Cart => _cart;

    /// <summary>
    /// 共有カートの購読を解除する（一時パネル破棄時のリーク防止用）。
    /// </summary>
    public void Detach()
    {
        _cart.Changed -= OnCartChanged;
    }

    /// <summary>選択中の馬と予想結果から、推奨買い目計画・候補の選定基礎を組み立てる。</summary>
    public void BuildFromResult(PredictionResult? result, IReadOnlyList<HorsePredictionItem>? horsePredictions)
    {
        // The race id is updated even when the result fails validation, while _currentResult stays
        // null.
        CurrentRaceId = result?.RaceId;
        _currentResult = null;
        _currentHorses = Array.Empty<HorsePredictionItem>();
        _currentRecommendedPlan = Array.Empty<TanshoVotePlanItem>();

        if (result != null && result.IsSuccess && horsePredictions != null && !string.IsNullOrEmpty(result.RaceId))
        {
            _currentResult = result;
            // ToList copies the caller's list, so the Contains check in CanAddHorse sees only the
            // horses from this rebuild.
            _currentHorses = horsePredictions.ToList();
            _currentRecommendedPlan = BuildRecommendedPlan(_currentHorses);
        }

        // The horse list changed, so the enabled state of both buttons must be re-evaluated.
        NotifyCommandsChanged();
    }

    [RelayCommand(CanExecute = nameof(CanAddHorse))]
    private void AddHorse(HorsePredictionItem? horse)
    {
        // The condition is checked again because Execute can be called without a prior CanExecute
        // check.
        if (horse == null || !CanAddHorse(horse)) return;
        AddEntries(new[] { horse });
    }

    private bool CanAddHorse(HorsePredictionItem? horse)
    {
        // The horse must belong to the current list, must not be scratched, and must not already
        // be in the cart for this race.
        return horse != null
               && _currentResult != null
               && !horse.IsScratched
               && _currentHorses.Contains(horse)
               && !IsHorseAdded(horse.Umaban);
    }

    [RelayCommand(CanExecute = nameof(CanAddRecommended))]
    private void AddRecommended()
    {
        if (!CanAddRecommended()) return;

        // Collects the recommended horse numbers; AddEntries then drops horses that are scratched
        // or already added.
        var recommended = _currentRecommendedPlan
            .Select(p => p.Ticket.HorseNum)
            .ToHashSet();
        AddEntries(_currentHorses.Where(h => recommended.Contains(h.Umaban)));
    }

    private bool CanAddRecommended()
    {
        // Enabled while at least one recommended ticket is still missing from the cart.
        return _currentResult != null
               && _currentRecommendedPlan.Any(p => !IsHorseAdded(p.Ticket.HorseNum));
    }

    [RelayCommand]
    private void OpenBetSlip()
    {
        _openBetSlip?.Invoke();
    }

    /// <summary>単勝1点を BetSlipEntry に変換する。</summary>
    internal BetSlipEntry? CreateEntry(HorsePredictionItem horse)
    {
        var result = _currentResult;
        if (result == null) return null;

        // Any exception while building the entry or its ticket is logged, and that horse is
        // skipped by returning null.
        try
        {
            // Key of the form "<RaceId>|<Umaban>"; for horse 7 it ends in "|7".
            var entryId = $"{result.RaceId}|{horse.Umaban}";
            var raceId = result.RaceId;
            // Course name followed by the race number and "R", for example the course name plus
            // "11R".
            var raceName = $"{result.CourseName}{result.RaceNum}R";
            const TicketType ticketType = TicketType.Tansho;
            const string ticketTypeName = "単勝";
            var horseNumbers = new[] { horse.Umaban };
            var horseDisplay = $"{horse.Umaban} {horse.HorseName}";
            var kaisaiDate = FormatKaisaiDate(result);
            var jyoCode = result.JyoCd;
            var raceNum = result.RaceNum;
            double? probability = horse.NormalizedProbability;
            decimal? odds = horse.Odds;
            var horsePredictions = result.Horses;
            // An empty ModelName on the result falls back to the provider; without a provider the
            // value is null.
            var modelName = !string.IsNullOrEmpty(result.ModelName) ? result.ModelName : _fallbackModelName?.Invoke();
            var raceStartTime = _raceStartTimeProvider?.Invoke(result);
            var courseName = result.CourseName;

            var entry = new BetSlipEntry(
                entryId,
                raceId,
                raceName,
                ticketType,
                ticketTypeName,
                horseNumbers,
                horseDisplay,
                kaisaiDate,
                jyoCode,
                raceNum,
                probability,
                odds,
                null,
                false,
                null,
                horsePredictions,
                modelName,
                raceStartTime,
                courseName);
            entry.CreateTicket(100);
            return entry;
        }
        catch (Exception ex)
        {
            VotingLog.WarningWithoutDetails(ex, "買い目を組み立てられないためこの馬を追加しません (RaceId={RaceId})", result.RaceId);
            return null;
        }
    }

    private void AddEntries(IEnumerable<HorsePredictionItem> horses)
    {
        // Failed entries come back as null and are removed before the cart sees the batch.
        var entries = horses
            .Where(h => !h.IsScratched && !IsHorseAdded(h.Umaban))
            .Select(CreateEntry)
            .Where(e => e != null)
            .Select(e => e!)
            .ToList();

        _cart.Add(entries);
    }

    private bool IsHorseAdded(int horseNum)
    {
        var result = _currentResult;
        // Only single-horse single-win entries with an ordinal-equal RaceId count, so other ticket
        // types for the same horse do not block adding.
        return result != null && _cart.Entries.Any(e =>
                   e.TicketType == TicketType.Tansho
                   && string.Equals(e.RaceId, result.RaceId, StringComparison.Ordinal)
                   && e.HorseNumbers.Count == 1
                   && e.HorseNumbers[0] == horseNum);
    }

    private IReadOnlyList<TanshoVotePlanItem> BuildRecommendedPlan(IEnumerable<HorsePredictionItem> horses)
    {
        // Called only from BuildFromResult after _currentResult has been assigned.
        var result = _currentResult!;
        // Scratched horses never reach the plan builder.
        var candidates = horses
            .Where(h => !h.IsScratched)
            .Select(h => new TanshoStakeCandidate(h.Umaban, h.HorseName, h.Odds, h.RecommendedStake))
            .ToList();

        var kaisaiDate = FormatKaisaiDate(result);
        return TanshoVotePlanBuilder.Build(
            result.RaceId,
            kaisaiDate,
            result.JyoCd,
            result.RaceNum,
            candidates);
    }

    private static string FormatKaisaiDate(PredictionResult result)
    {
        // Uses the invariant-culture "D8" format, so the plan and each entry receive the same
        // kaisaiDate text.
        return result.RaceDate.ToString("D8", CultureInfo.InvariantCulture);
    }

    private void OnCartChanged(object? sender, EventArgs e)
    {
        // Any cart change can add or remove this race's horses, so both commands re-check whether
        // they can run.
        NotifyCommandsChanged();
    }

    private void NotifyCommandsChanged()
    {
        AddHorseCommand.NotifyCanExecuteChanged();
        AddRecommendedCommand.NotifyCanExecuteChanged();
    }
}
