/*
 * Turns a bet slip's allocated lines into a vote confirmation dialog, and finds slip entries whose
 * combination no longer appears in a fresh expected-value recalculation. Vote validates its input,
 * drops scratched lines, checks the gate, reserves the affected races on the presenter, confirms
 * the disclaimer and any duplicate monitoring, then has BuildRequest rebuild the tickets race by
 * race and compare saved odds with recalculated ones. Recalculate serves both Vote and
 * FindScratchedTicketKeys: it resolves the current scratches once per race, marks them on the
 * result of cloning the stored predictions, and stores calculator results under the same
 * combination key that CombinationKey builds from entries. A failed scratch lookup becomes a
 * message in Vote but propagates out of FindScratchedTicketKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Voting;

namespace GalreMex.Services.Voting;

/// <summary>
/// <see cref="IBetSlipVoter"/> の実装。ゲート判定・事前確認とあとは
/// <see cref="ManualVotingContext"/> が担う。
/// </summary>
public sealed class BetSlipVoteService : IBetSlipVoter
{
    /// <summary>
    /// Shared source of the gate, presenter, disclaimer state, voting service, history store, clock
    /// and settings that Vote hands to the dialog.
    /// </summary>
    private readonly ManualVotingContext _context;
    private readonly IExpectedValueCalculator _calculator;
    /// <summary>
    /// May be null, in which case ResolveStartTime always falls back to the entry's recorded start
    /// time.
    /// </summary>
    private readonly Func<BetSlipEntry, DateTime?> _raceStartTimeResolver;
    /// <summary>
    /// Called once per race in each Recalculate; a null result, or any exception other than
    /// cancellation, is turned into ScratchInformationUnavailableException.
    /// </summary>
    private readonly Func<string, IReadOnlyCollection<int>> _scratchedHorsesResolver;

    /// <param name="scratchedHorsesResolver">
    /// レース単位の出走取消馬番を返す関数。取消情報が取れないときは
    /// <see cref="ScratchInformationUnavailableException"/> を投げてください。
    /// </param>
    /// <param name="raceStartTimeResolver">
    /// レース単位の発走時刻を返す関数(最新の開催日程から引く)。
    /// null か例外、または null を返したレースは、買い目に記録された発走時刻に
    /// フォールバックします。
    /// </param>
    public BetSlipVoteService(
        ManualVotingContext context,
        IExpectedValueCalculator calculator,
        Func<string, IReadOnlyCollection<int>> scratchedHorsesResolver,
        Func<BetSlipEntry, DateTime?>? raceStartTimeResolver = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _raceStartTimeResolver = raceStartTimeResolver;
        _scratchedHorsesResolver = scratchedHorsesResolver
            ?? throw new ArgumentNullException(nameof(scratchedHorsesResolver));

        // Re-raises gate changes with this service as sender, so subscribers never see the gate
        // source itself.
        _context.GateSource.Changed += (_, _) => GateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public event EventHandler? GateChanged;

    /// <inheritdoc />
    public VotingGateResult EvaluateGate() => _context.EvaluateGate();

    /// <inheritdoc />
    public string? Vote(
        IReadOnlyList<BetSlipAllocatedLine> lines,
        Func<bool> confirmDisclaimer,
        Func<bool> confirmDuplicate,
        Action<IReadOnlyCollection<string>> onVoted)
    {
        // Assigned inside the reservation block but shown only after it ends, which is why it is
        // declared out here.
        VoteConfirmationViewModel vm;
        IReadOnlyCollection<string> candidateKeys;

        // Return contract: null means the dialog was shown or the user cancelled; any string is a
        // message explaining why nothing was shown.
        if (lines == null) throw new ArgumentNullException(nameof(lines));
        if (confirmDisclaimer == null) throw new ArgumentNullException(nameof(confirmDisclaimer));
        if (confirmDuplicate == null) throw new ArgumentNullException(nameof(confirmDuplicate));
        if (onVoted == null) throw new ArgumentNullException(nameof(onVoted));

        // 出走取消を除いた行だけが、投票確認画面に渡る投票対象の買い目。
        var voted = lines.Where(l => !l.Entry.IsScratched).ToList();

        // If every line is scratched, this message wins over any gate reason, because the gate has
        // not been evaluated yet.
        if (voted.Count == 0)
        {
            return "投票する買い目がありません。";
        }

        var gate = _context.EvaluateGate();

        if (!gate.IsAvailable)
        {
            return gate.DisabledReason;
        }

        // The reservation covers the disclaimer prompt, duplicate check and request building, and
        // is released at the closing brace before TryShow.
        using (_context.Presenter.ReserveManualRaces(
            voted.Select(l => l.Entry.RaceId).Distinct(StringComparer.Ordinal).ToList()))
        {
        if (!EnsureDisclaimerAccepted(confirmDisclaimer))
        {
            return null;
        }

        // The disclaimer acceptance recorded just above stays recorded even when this early exit
        // is taken.
        if (!_context.Presenter.CanShowManual)
        {
            return "別の投票確認が表示中です。閉じてからもう一度お試しください。";
        }

        // confirmDuplicate is invoked only while monitoring is active; declining returns null, the
        // same as a cancel.
        if (_context.IsVotingMonitoringActive() && !confirmDuplicate())
        {
            return null;
        }

        VoteRequest? request;
        try
        {
            // Scratch lookup runs outside Recalculate's per-type try, so its two exception types
            // reach this point; any other exception leaves Vote uncaught.
            request = BuildRequest(voted);
        }
        catch (ScratchInformationUnavailableException)
        {
            return "出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。";
        }
        catch (OperationCanceledException)
        {
            return "取消情報の確認をキャンセルしました。";
        }

        // Null when no race produced even one ticket, because every line either failed to build or
        // repeated an earlier combination.
        if (request == null)
        {
            return "買い目から投票券を組み立てられませんでした。買い目を入れ直してください。";
        }

        // CurrentOdds holds the recalculated values and previousOddsByCombination holds the values
        // saved on the slip; the dialog compares the two under the same combination keys.
        vm = new VoteConfirmationViewModel(
            request.Races,
            _context.VotingService,
            _context.HistoryStore,
            _context.NowProvider,
            request.CurrentOdds,
            modelName: request.ModelName,
            previousOddsByCombination: request.DisplayedOdds,
            duplicateVotePolicy: DuplicateVotePolicy.WarnOnDuplicateTicket,
            noticeText: request.NoticeText,
            isUnderMaintenance: _context.IsUnderMaintenance,
            votingSettings: _context.VotingSettingsProvider());

        // Captured here so the handler reports against the keys of this request only.
        candidateKeys = request.SentTicketKeys;

        // 一度も実行されなかった投票は通知しない。送っていない投票を送信済みに
        // 見せてしまうと、重複チェックが二重投票として止めに行ってしまう。
        vm.VoteAttemptCompleted += (_, e) =>
        {
            if (e.Result.IsNeverExecuted) return;

            // Intersects the sent keys with keys rebuilt from the dialog's tickets, keeping
            // candidate order; for example, candidates A, B, C with tickets yielding A and C give
            // onVoted A and C.
            var executedTicketKeys = new HashSet<string>(
                vm.Tickets.Select(BetSlipEntry.BuildTicketKey),
                StringComparer.Ordinal);

            onVoted(candidateKeys.Where(executedTicketKeys.Contains).ToList());
        };

        // 先行予約は、投票券を組み立てて候補キーを確定する区間で生きていればよい。
        // 確認ダイアログを開く前に解放する。
        }

        // Checked again because the presenter may refuse now that the reservation has been
        // released.
        if (!_context.Presenter.TryShow(vm))
        {
            // 表示できなかったことをログで追えるようにしておく。
            Serilog.Log.Information("別の投票確認が表示中のため確認ダイアログを提示できませんでした (買い目ウィンドウ)");
            return "別の投票確認が表示中です。閉じてからもう一度お試しください。";
        }

        return null;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> FindScratchedTicketKeys(IReadOnlyList<BetSlipEntry> entries)
    {
        // Reports only entries whose ticket type recalculated successfully yet whose combination
        // is missing; entries of types that failed are never reported.
        if (entries == null) throw new ArgumentNullException(nameof(entries));

        var scratched = new List<string>();

        // Entries already marked scratched are excluded, and grouping by race means each race's
        // scratch information is resolved once.
        foreach (var raceGroup in entries
            .Where(e => !e.IsScratched)
            .GroupBy(e => e.RaceId, StringComparer.Ordinal))
        {
            var raceEntries = raceGroup.ToList();
            // ScratchInformationUnavailableException and cancellation thrown here propagate to the
            // caller.
            var (recalculated, registrableTicketTypes) = Recalculate(raceGroup.Key, raceEntries);

            foreach (var entry in raceGroup)
            {
                // For example, if the recalculated results for a type hold 1-3 but the entry is
                // 1-5 of that type, the entry's ticket key is reported.
                if (registrableTicketTypes.Contains(entry.TicketType)
                    && !recalculated.ContainsKey(CombinationKey(entry)))
                {
                    scratched.Add(entry.TicketKey);
                }
            }
        }

        return scratched;
    }

    /// <summary>
    /// 免責を承認済みならそのまま通し、未承認ならここで確認する。
    /// 承認されたら <see cref="ManualVotingContext.DisclaimerState"/> に承認済みとして記録する。
    /// </summary>
    private bool EnsureDisclaimerAccepted(Func<bool> confirmDisclaimer)
    {
        if (_context.DisclaimerState.IsAcceptedInSession)
        {
            return true;
        }

        if (!confirmDisclaimer())
        {
            return false;
        }

        _context.DisclaimerState.MarkAccepted();
        return true;
    }

    /// <summary>
    /// Groups lines by race in first-seen order, builds the tickets, skips repeated combinations,
    /// records saved and verified odds, and counts lines for the notices; returns null when no race
    /// keeps a ticket.
    /// </summary>
    private BetSlipVoteService.VoteRequest? BuildRequest(IReadOnlyList<BetSlipAllocatedLine> lines)
    {
        var races = new List<VoteBatchRace>();
        // Keyed by the ticket-derived combination key; it also acts as the set of combinations
        // already taken across the whole batch.
        var displayedOdds = new Dictionary<string, OddsSnapshot>(StringComparer.Ordinal);
        var currentOdds = new Dictionary<string, OddsSnapshot>(StringComparer.Ordinal);
        var sentTicketKeys = new List<string>();
        var sentEntries = new List<BetSlipEntry>();
        var changedOddsCount = 0;
        var verifiedOddsCount = 0;
        var unverifiedRaceLabels = new HashSet<string>(StringComparer.Ordinal);
        var disappearedCount = 0;
        var disappearedRaceLabels = new HashSet<string>(StringComparer.Ordinal);
        var buildFailedCount = 0;

        foreach (var raceGroup in lines.GroupBy(l => l.Entry.RaceId, StringComparer.Ordinal))
        {
            var raceId = raceGroup.Key;
            // Recalculation sees every entry of the race, including ones whose ticket will fail to
            // build below.
            var (recalculated, registrableTicketTypes) = Recalculate(raceId, raceGroup.Select(l => l.Entry).ToList());

            var raceTickets = new List<Nordatra.Ipat.VoteTicket>();

            foreach (var line in raceGroup)
            {
                // 投票券の組み立てに失敗した行はそのグループから外す。投票が 1 点でも
                // 残っていれば、失敗した行を他の行まで巻き添えにせず外して進む。
                // 1 点も組み立てられなかったレースは注文票(レグ)を作らない。
                Nordatra.Ipat.VoteTicket ticket;

                try
                {
                    ticket = line.CreateTicket();
                }
                catch (Exception exception)
                {
                    VotingLog.WarningWithoutDetails(
                        exception,
                        "投票券を組み立てられなかった買い目をスキップしました (RaceId={RaceId})",
                        raceId);
                    buildFailedCount++;
                    continue;
                }

                var combinationKey = VoteConfirmationViewModel.BuildCombinationKey(raceId, ticket);

                // A repeated combination is skipped silently: it is not counted, not sent, and its
                // ticket key never reaches onVoted.
                if (displayedOdds.ContainsKey(combinationKey))
                {
                    continue;
                }

                var savedOdds = line.Entry.DisplayedOdds;
                var typeRegistrable = registrableTicketTypes.Contains(line.Entry.TicketType);

                if (!typeRegistrable) unverifiedRaceLabels.Add(line.Entry.RaceLabel);

                // Looked up with the entry-derived key, the same form Recalculate used when
                // storing results.
                var recalculatedFound = recalculated.TryGetValue(CombinationKey(line.Entry), out var found);
                var disappeared = typeRegistrable && !recalculatedFound;

                if (disappeared) { disappearedCount++; disappearedRaceLabels.Add(line.Entry.RaceLabel); }

                // Found uses the recalculated odds; disappeared uses a default snapshot; a type
                // that was not recalculated keeps the saved odds, so it never counts as changed.
                var verifiedOdds = recalculatedFound
                    ? OddsSnapshot.FromItem(found!)
                    : disappeared ? default : savedOdds;

                raceTickets.Add(ticket);
                sentTicketKeys.Add(line.Entry.TicketKey);
                sentEntries.Add(line.Entry);
                displayedOdds[combinationKey] = savedOdds;
                currentOdds[combinationKey] = verifiedOdds;

                // Disappeared lines still count as verified. For example, with 5 lines of which 3
                // are of recalculated types, verified is 3 and the notice reports 2 of 5
                // unverified.
                if (typeRegistrable) verifiedOddsCount++;

                // Range-type odds are compared with the range flag so DisplayEquals can treat them
                // accordingly.
                var isRange = BetTabCatalog.TryGetByTicketType(ticket.TicketType, out var definition)
                    && definition.IsOddsRange;

                // 最新の計算結果から消えた行は、変動ではなく消失の注記に集約する
                if (!disappeared && !savedOdds.DisplayEquals(verifiedOdds, isRange)) changedOddsCount++;
            }

            // A race whose lines all failed or repeated earlier combinations adds no leg.
            if (raceTickets.Count == 0)
            {
                continue;
            }

            // ラベル・発走時刻はこのレースの最初の買い目から取る
            var representative = raceGroup.First().Entry;

            races.Add(new VoteBatchRace(
                raceId,
                representative.RaceLabel!,
                ResolveStartTime(representative),
                raceTickets));
        }

        if (races.Count == 0)
        {
            return null;
        }

        // Counts only the tickets actually placed in legs, which is the total used by the odds
        // notice.
        var builtTicketCount = races.Sum(r => r.Tickets.Count);

        // 投票券を組み立てられなかった買い目はこの時点で送信対象から外れるので、
        // 注記にも除外した点数を添えておく。
        var noticeText = CombineNotices(
            buildFailedCount > 0 ? $"投票券を組み立てられない買い目 {buildFailedCount} 点を除外しました。" : null,
            BuildOddsNoticeText(changedOddsCount, verifiedOddsCount, builtTicketCount, unverifiedRaceLabels),
            BuildDisappearedNoticeText(disappearedCount, disappearedRaceLabels));

        // 投票券の合成に使ったのと同じ買い目から組み立てる(たまたま最初にあったレースの分
        // だけを代表させない)。
        var modelName = ResolveModelName(sentEntries);

        // The notice order is build failures, then odds changes, then disappearances; modelName
        // comes only from the entries that were sent.
        return new VoteRequest(
            races,
            currentOdds,
            displayedOdds,
            noticeText,
            modelName,
            sentTicketKeys);
    }

    /// <summary>
    /// 発走時刻を返す。引けないとき・取得に失敗したときは買い目に記録したものを使う。
    /// </summary>
    private DateTime? ResolveStartTime(BetSlipEntry entry)
    {
        DateTime? resolved;

        try
        {
            resolved = _raceStartTimeResolver?.Invoke(entry);
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(
                exception,
                "発走時刻の取得に失敗したため、買い目に追加した時点の値を使います (RaceId={RaceId})",
                entry.RaceId);
            resolved = null;
        }

        return resolved ?? entry.RaceStartTime;
    }

    /// <summary>
    /// 買い目に記録されたモデル名を重複なく順に並べて返す。1 つも無ければ null。
    /// </summary>
    private static string? ResolveModelName(IEnumerable<BetSlipEntry> entries)
    {
        var names = entries
            .Select(e => e.ModelName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        // For example, entries with models B, A, B and an empty name yield "A, B".
        return names.Count > 0 ? string.Join(", ", names) : null;
    }

    /// <summary>
    /// Returns recalculated items keyed by combination, plus the ticket types whose calculation
    /// fully succeeded.
    /// </summary>
    private (IReadOnlyDictionary<string, ExpectedValueItem> Recalculated, IReadOnlySet<Nordatra.Ipat.TicketType> RegistrableTicketTypes)
        Recalculate(
            string raceId,
            IReadOnlyList<BetSlipEntry> entries)
    {
        var recalculated = new Dictionary<string, ExpectedValueItem>(StringComparer.Ordinal);
        var registrable = new HashSet<Nordatra.Ipat.TicketType>();
        // 出走取消は確認時点の最新情報を参照する。レース単位で 1 回だけ解決する
        var scratchedNow = ResolveScratchedHorses(raceId);

        foreach (var typeGroup in entries.GroupBy(e => e.TicketType))
        {
            // Only the first entry of the type with non-empty predictions supplies the horses; the
            // predictions of the other entries are ignored.
            var predictions = typeGroup
                .Select(e => e.Predictions)
                .FirstOrDefault(p => p is { Count: > 0 });

            // Skipped types stay out of the registrable set, so their lines are treated as
            // unverified rather than disappeared.
            if (predictions == null
                || !BetTabCatalog.TryGetByTicketType(typeGroup.Key, out var definition))
            {
                continue;
            }

            try
            {
                // 出走取消は保存済みの予想ではなく確認時点の取消欄に従わなければならない。
                // 順位欄に残っていても取消・除外された馬を、期待値・ケリー値の再計算から
                // 外すため、この時点の出走取消を上書きして相手馬から排除させる。
                var snapshot = predictions
                    .Select(h => h.Clone())
                    .Select(h =>
                    {
                        // The flag is set on the cloned values, and |= never clears a scratch that
                        // was already stored.
                        h.IsScratched |= scratchedNow.Contains(h.Umaban);
                        return h;
                    })
                    .ToList();

                // definition.Kind selects which calculation runs for this ticket type.
                var result = _calculator.Calculate(definition.Kind, raceId, snapshot);

                if (!result.IsSuccess)
                {
                    Serilog.Log.Warning(
                        "期待値の再計算に失敗しました ({TicketType}, RaceId={RaceId}): {Error}",
                        typeGroup.Key,
                        raceId,
                        result.ErrorMessage);
                    continue;
                }

                // BuildRequest の照合キー組み立てと同じ変換を使う。
                var ipatCode = Nordatra.Ipat.VoteTicket.GetIpatGoCode(typeGroup.Key);

                foreach (var item in result.Value)
                {
                    // If two items share a key, the later one overwrites the earlier.
                    recalculated[BuildCombinationKey(raceId, ipatCode, typeGroup.Key, item.HorseNumbers)] = item;
                }
                // A type is added only after all of its items are stored, so an exception partway
                // leaves it unregistered.
                registrable.Add(typeGroup.Key);
            }
            catch (Exception exception)
            {
                // 1 種別で例外が出ても他の種別の買い目は投票できるよう握りつぶす
                Serilog.Log.Warning(
                    exception,
                    "期待値の再計算でエラーが発生しました ({TicketType}, RaceId={RaceId})",
                    typeGroup.Key,
                    raceId);
            }
        }

        return (recalculated, registrable);
    }

    /// <summary>
    /// Lets cancellation and the unavailable exception pass unchanged; a null result, or any other
    /// exception after logging it as an error, becomes ScratchInformationUnavailableException.
    /// </summary>
    private IReadOnlyCollection<int> ResolveScratchedHorses(string raceId)
    {
        try
        {
            return _scratchedHorsesResolver(raceId)
                ?? throw new ScratchInformationUnavailableException();
        }
        catch (ScratchInformationUnavailableException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(
                exception,
                "最新の取消情報を取得できませんでした (RaceId={RaceId})",
                raceId);
            throw new ScratchInformationUnavailableException();
        }
    }

    private static string CombinationKey(BetSlipEntry entry)
    {
        return BuildCombinationKey(
            entry.RaceId,
            Nordatra.Ipat.VoteTicket.GetIpatGoCode(entry.TicketType),
            entry.TicketType,
            entry.HorseNumbers);
    }

    private static string BuildCombinationKey(
        string raceId,
        string ticketTypeCode,
        Nordatra.Ipat.TicketType ticketType,
        IReadOnlyList<int> horseNumbers)
    {
        // Order-insensitive types are sorted, so [7,2] and [2,7] give the same key;
        // order-significant types keep their order, so 7-2 and 2-7 stay distinct.
        var normalizedHorses = Nordatra.Ipat.VoteTicket.IsFinishOrderSignificant(ticketType)
            ? horseNumbers.ToArray()
            : horseNumbers.OrderBy(n => n).ToArray();

        return VoteConfirmationViewModel.BuildCombinationKey(raceId, ticketTypeCode, normalizedHorses);
    }

    private static string? CombineNotices(params string?[] notices)
    {
        // Null and empty notices are dropped and the rest are joined with a space; if none remain,
        // the result is null.
        var present = notices.Where(n => !string.IsNullOrEmpty(n)).ToList();
        return present.Count > 0 ? string.Join(" ", present) : null;
    }

    private static string? BuildOddsNoticeText(int changedCount, int verifiedCount, int totalCount, IReadOnlyCollection<string> unverifiedRaceLabels)
    {
        var parts = new List<string>();

        // For example, changed 2, verified 4, total 6 with one unverified race gives two
        // sentences, the second reporting 6 − 4 = 2 lines unverified.
        if (changedCount > 0)
        {
            parts.Add($"買い目に追加したときのオッズから {changedCount}/{verifiedCount} 点が変動しています。");
        }

        if (unverifiedRaceLabels.Count > 0)
        {
            // 取れなかったレースを伏せない。取れなかった点数は投票点数から逆算できる。
            parts.Add(
                $"{string.Join("・", unverifiedRaceLabels)} はオッズを再取得できなかったため、" +
                $"買い目に追加したときの値のままです (投票する {totalCount} 点のうち {totalCount - verifiedCount} 点)。");
        }

        return parts.Count > 0 ? string.Join(" ", parts) : null;
    }

    private static string? BuildDisappearedNoticeText(int disappearedCount, IReadOnlyCollection<string> raceLabels)
    {
        // The count is lines and the labels are distinct races, so "3 点" may sit next to a single
        // race label.
        return disappearedCount == 0
            ? null
            : $"{disappearedCount} 点は最新の計算結果から消えています " +
              $"({string.Join("・", raceLabels)})。出走取消・競走除外の可能性があります。" +
              "投票は可能ですが、内容をご確認のうえ実行してください。";
    }

    /// <summary>
    /// Passes BuildRequest's result to Vote; both odds maps use the ticket-derived combination key.
    /// </summary>
    private sealed record VoteRequest(
        IReadOnlyList<VoteBatchRace> Races,
        IReadOnlyDictionary<string, OddsSnapshot> CurrentOdds,
        IReadOnlyDictionary<string, OddsSnapshot> DisplayedOdds,
        string? NoticeText,
        string? ModelName,
        IReadOnlyCollection<string> SentTicketKeys);
}
