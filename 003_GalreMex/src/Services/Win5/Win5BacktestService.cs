/*
 * Replays WIN5 over a date range. It keeps the stored WIN5 dates that parse and fall inside the
 * range, runs the batch prediction once for the whole range, then loads each date's round and lets
 * every scenario run the optimiser with its own budget and mode. Each ScenarioState accumulates
 * investment, payout, balance peak, drawdown and the number of legs hit, and ToSummary turns that
 * into the returned summaries. A date whose round cannot be loaded counts as skipped for every
 * scenario, and progress is reported after every date either way.
 */
using System.Globalization;
using GalreMex.Services.Backtest;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Win5.Models;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Models;
using Serilog;

namespace GalreMex.Services.Win5;

/// <summary>
/// WIN5 のルールベースバックテスト。期間内の WIN5 各回の 5 レースをモデルで予測し、
/// シナリオ (予算 × 最適化モード) ごとに <see cref="IWin5OptimizationService"/> で買い目を決めて、
/// 確定した的中組番 (WF) と払戻で収支を集計する。
/// </summary>
public sealed class Win5BacktestService : IWin5BacktestService
{
    /// <summary>
    /// Both the config dates and the stored WIN5 dates are parsed against these formats, and
    /// FormatDate converts either form to yyyy/MM/dd for display.
    /// </summary>
    private static readonly string[] DateFormats = { "yyyyMMdd", "yyyy/MM/dd" };

    private readonly IRaceDbQuery _dbQuery;
    private readonly IBacktestPredictionService _predictionService;
    private readonly IWin5OptimizationService _optimizationService;

    public Win5BacktestService(
        IRaceDbQuery dbQuery,
        IBacktestPredictionService predictionService,
        IWin5OptimizationService optimizationService)
    {
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _predictionService = predictionService ?? throw new ArgumentNullException(nameof(predictionService));
        _optimizationService = optimizationService ?? throw new ArgumentNullException(nameof(optimizationService));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Win5BacktestSummary>> RunBacktestAsync(
        Win5BacktestConfig config,
        SavedModelInfo model,
        IProgress<Win5BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(model);
        // Both ends are inclusive: parsed dates are midnight values, so a date equal to EndDate
        // still passes the day <= end test below.
        var start = ParseDate(config.StartDate);
        var end = ParseDate(config.EndDate);

        // Dates that fail to parse are dropped here rather than raising; ordinal order is
        // chronological for yyyyMMdd strings.
        var dates = (await _dbQuery.GetAvailableWin5DatesAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => TryParseDate(d, out var day) && day >= start && day <= end)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
        // ToDictionary throws if two scenarios share an Id.
        var states = config.Scenarios.ToDictionary(s => s.Id, s => new ScenarioState(s), StringComparer.Ordinal);
        // With no dates, the prediction run is skipped and each scenario reports zero rounds.
        if (dates.Count == 0)
        {
            return states.Values.Select(s => s.ToSummary()).ToList();
        }

        var predictions = await _predictionService
            .GeneratePredictionsAsync(model, start, end, null, cancellationToken)
            .ConfigureAwait(false);
        // A failed prediction aborts the whole backtest instead of skipping rounds.
        if (!predictions.IsSuccess)
        {
            throw new InvalidOperationException(predictions.ErrorMessage ?? "WIN5 バックテストの予測に失敗しました。");
        }

        for (var i = 0; i < dates.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var date = dates[i];
            // The round is loaded once and shared by every scenario, so scenarios differ only in
            // budget and mode.
            var round = await LoadRoundAsync(date, predictions.PredictionsByRaceId, cancellationToken).ConfigureAwait(false);
            var completed = new List<Win5BacktestRoundResult>();
            foreach (var state in states.Values)
            {
                // completed stays empty for a skipped date, but progress is still reported below.
                if (round is null)
                {
                    state.SkippedRounds++;
                    continue;
                }
                // The WF record's initial carryover goes into the optimiser, where the
                // expected-value mode counts it in the estimated payout.
                var result = _optimizationService.Optimize(round.Value.Legs, state.Scenario.Budget, round.Value.Wf.CarryoverAmountInitial, state.Scenario.Mode);
                completed.Add(state.Add(date, result, round.Value.Winners, round.Value.Wf));
            }

            progress?.Report(new Win5BacktestProgress
            {
                CurrentRound = i + 1,
                TotalRounds = dates.Count,
                ProgressPercentage = (double)(i + 1) / dates.Count,
                Message = $"WIN5バックテスト {i + 1}/{dates.Count} ({FormatDate(date)})",
                CompletedRoundResults = completed,
            });
        }

        return states.Values.Select(s => s.ToSummary()).ToList();
    }

    /// <summary>
    /// 1 回分の 5 レグの予測と的中組番を読む。払戻未確定・予測の無いレグがある回は null (見送り)。
    /// </summary>
    private async Task<(List<Win5RacePrediction> Legs, int[] Winners, WF Wf)?> LoadRoundAsync(
        string date,
        IReadOnlyDictionary<string, List<GalreMex.Services.Backtest.Models.BacktestPrediction>> predictionsByRaceId,
        CancellationToken cancellationToken)
    {
        var wf = await _dbQuery.GetWin5ByDateAsync(date, cancellationToken).ConfigureAwait(false);
        var winners = ParseKumiban(wf?.PayoutKumiban);
        var races = await _dbQuery.GetWin5RacesAsync(date, cancellationToken).ConfigureAwait(false);
        // ParseKumiban returns null for a null record, so a missing WF and an unconfirmed payout
        // both land here; anything other than exactly five legs is skipped too.
        if (wf is null || winners is null || races.Count != 5)
        {
            Log.Debug("WIN5バックテスト: {Date} は払戻未確定または対象レース不足のため見送ります", date);
            return null;
        }

        var legs = new List<Win5RacePrediction>();
        // Ordering by RaceIndex makes leg k line up with winners[k], which ScenarioState.Add
        // compares by position.
        foreach (var race in races.OrderBy(r => r.RaceIndex))
        {
            if (!predictionsByRaceId.TryGetValue(race.RaceId, out var horses) || horses.Count == 0)
            {
                Log.Debug("WIN5バックテスト: {Date} のレース {RaceId} に予測が無いため見送ります", date, race.RaceId);
                return null;
            }
            // Grouping by Umaban keeps the first row per number, so a repeated number cannot make
            // ToDictionary throw.
            var entries = (await _dbQuery.GetHorsesByRaceIdAsync(race.RaceId, cancellationToken).ConfigureAwait(false))
                .GroupBy(h => h.Umaban)
                .ToDictionary(g => g.Key, g => g.First());
            // Candidates come from the prediction list, not the entries. A horse with no
            // prediction is never offered, and one with no entry gets an empty Bamei and odds 0.
            legs.Add(new Win5RacePrediction
            {
                RaceIndex = race.RaceIndex,
                RaceInfo = new Win5RaceInfo { RaceIndex = race.RaceIndex, RaceId = race.RaceId, Horses = entries.Values.ToList() },
                HorsePredictions = horses.Select(h => new Win5HorsePrediction
                {
                    Umaban = h.Umaban,
                    Bamei = entries.TryGetValue(h.Umaban, out var se) ? se.Bamei ?? string.Empty : string.Empty,
                    WinProbability = (float)h.Probability,
                    // Entry-list odds are stored in tenths.
                    WinOdds = entries.TryGetValue(h.Umaban, out var odds) && odds.Odds > 0 ? odds.Odds / 10m : 0m,
                }).ToList(),
            });
        }
        return (legs, winners, wf);
    }

    /// <summary>"06-02-03-01-12" → [6, 2, 3, 1, 12]。未確定・不正なら null。</summary>
    private static int[]? ParseKumiban(string? kumiban)
    {
        // Empty segments are removed, so "06--02-03-01-12" still yields five parts.
        // NumberStyles.None rejects signs and decimals, and a zero or unparsable part makes the
        // whole result null.
        var parts = kumiban?.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts is not { Length: 5 }) return null;
        var numbers = new int[5];
        for (var i = 0; i < 5; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]) || numbers[i] <= 0) return null;
        }
        return numbers;
    }

    private static DateTime ParseDate(string text) =>
        TryParseDate(text, out var date) ? date : throw new ArgumentException($"日付を解釈できません: {text}");

    private static bool TryParseDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Unparsable input is returned unchanged, so a bad date still appears in messages.
    /// </summary>
    private static string FormatDate(string yyyyMMdd) =>
        TryParseDate(yyyyMMdd, out var date) ? date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : yyyyMMdd;

    /// <summary>シナリオ 1 つ分の累積。</summary>
    private sealed class ScenarioState(Win5BacktestScenario scenario)
    {
        private readonly List<Win5BacktestRoundResult> _rounds = new();
        /// <summary>
        /// Indexed by how many of the five legs were hit, from 0 to 5.
        /// </summary>
        private readonly int[] _partialHits = new int[6];
        private long _investment;
        private long _return;
        /// <summary>
        /// The peak starts at 0, so drawdown is also measured from break-even: balances of -500,
        /// +2,000 and -1,000 give drawdowns of 500, 500 and 3,000.
        /// </summary>
        private long _peak;
        private long _maxDrawdown;

        public Win5BacktestScenario Scenario { get; } = scenario;
        public int SkippedRounds { get; set; }

        public Win5BacktestRoundResult Add(string date, Win5OptimizationResult result, int[] winners, WF wf)
        {
            // Position k of RacePredictions is checked against winners[k], the same position used
            // for the legs passed in.
            var hits = Enumerable.Range(0, 5)
                .Select(k => result.RacePredictions[k].SelectedUmabans.Contains(winners[k]))
                .ToArray();
            var isHit = hits.All(h => h);
            // One 100-yen ticket on the winning combination is paid the declared payout.
            var payout = isHit ? wf.PayoutAmount : 0L;
            // TotalCost is charged even when the round misses, and balance is cumulative return
            // minus cumulative investment.
            _investment += result.TotalCost;
            _return += payout;
            var balance = _return - _investment;
            _peak = Math.Max(_peak, balance);
            _maxDrawdown = Math.Max(_maxDrawdown, _peak - balance);
            var partial = hits.Count(h => h);
            _partialHits[partial]++;

            // Date and DateDisplay both carry the yyyy/MM/dd form. The return rate is cumulative,
            // so 3,000 returned on 2,000 invested gives 1.5.
            var round = new Win5BacktestRoundResult
            {
                Date = FormatDate(date),
                DateDisplay = FormatDate(date),
                ScenarioId = Scenario.Id,
                Investment = result.TotalCost,
                CombinationCount = result.CombinationCount,
                IsWin5Hit = isHit,
                RaceHits = hits,
                PartialHitCount = partial,
                Payout = payout,
                Profit = payout - result.TotalCost,
                CumulativeBalance = balance,
                CumulativeReturnRate = _investment > 0 ? (double)_return / _investment : 0,
                SelectionCounts = result.SelectionCounts.ToArray(),
                WinningKumibanDisplay = string.Join("-", winners),
                Win5Probability = result.Win5Probability,
            };
            _rounds.Add(round);
            return round;
        }

        /// <summary>
        /// Arrays and lists are copied, so later Add calls do not change a summary already
        /// returned. TotalRounds counts only played rounds, and SkippedRounds is reported
        /// separately.
        /// </summary>
        public Win5BacktestSummary ToSummary() => new()
        {
            ScenarioId = Scenario.Id,
            ScenarioDisplayName = Scenario.DisplayName,
            TotalRounds = _rounds.Count,
            Win5Hits = _rounds.Count(r => r.IsWin5Hit),
            TotalInvestment = _investment,
            TotalReturn = _return,
            MaxDrawdown = _maxDrawdown,
            SkippedRounds = SkippedRounds,
            PartialHitDistribution = _partialHits.ToArray(),
            RoundResults = _rounds.ToList(),
        };
    }
}
