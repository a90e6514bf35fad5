/*
 * Turns per-horse probabilities from a prediction list into expected-value rows for eight bet
 * types, pairing a Plackett-Luce probability for each possible ticket with the latest odds record
 * for that bet type. Each public Calculate method follows the same path: check the prediction
 * count, fetch odds through the injected query service, check the sale flag where one is checked,
 * build a horse-number-to-probability map without scratched horses, enumerate the combinations and
 * pass each one to CreateExpectedValueItem. Expected value is probability times decimal odds,
 * where decimal odds are the raw integer divided by ten. Rows come back sorted by probability,
 * highest first, and validation or lookup problems come back as Result failures with a Japanese
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.Query;
using GalreMex.Services.WeeklyPrediction.Models;
using Serilog;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// 期待値計算サービス
/// オッズとPlackett-Luce方式による確率から期待値を計算
/// </summary>
public class ExpectedValueCalculator : IExpectedValueCalculator
{
    /// <summary>
    /// This is the only dependency. Each Calculate call asks it again for the latest odds record,
    /// and the class itself keeps no odds or results between calls.
    /// </summary>
    private readonly IOddsQueryService _oddsQueryService;

    /// <summary>
    /// 枠連の最大枠番（JRA は 1〜8）。
    /// </summary>
    private const int MaxBracketNumber = 8;

    /// <summary>
    /// 発売フラグ: 発売中
    /// </summary>
    private const string HatsubaiOnSale = "7";

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="oddsQueryService">オッズクエリサービス</param>
    public ExpectedValueCalculator(IOddsQueryService oddsQueryService)
    {
        // A null service is rejected here, so the Calculate methods can call it without checking
        // it again.
        _oddsQueryService = oddsQueryService ?? throw new ArgumentNullException(nameof(oddsQueryService));
    }

    /// <summary>
    /// 単勝の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateTansho(string raceId, List<HorsePrediction> predictions)
    {
        // The count includes scratched horses, so the check on the probability map further down is
        // still needed.
        if (predictions == null || predictions.Count < 1)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低1頭必要）");
        }

        // O1（単複枠連オッズ）を取得
        var oddsResult = _oddsQueryService.GetLatestO1Odds(raceId);
        // A failed lookup passes its own message through and falls back to a generic one only when
        // that message is null.
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o1 = oddsResult.Value;
        // A successful lookup can still carry no record, and that case is reported as missing win
        // odds.
        if (o1 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("単勝オッズが見つかりません");
        }

        // 単勝発売チェック
        if (o1.HatsubaiTansyo != "7") // 7=発売中
        {
            return Result<List<ExpectedValueItem>>.Failure("このレースでは単勝が発売されていません");
        }

        // 確率マップを作成（除外馬を含めない）
        var probabilityMap = BuildProbabilityMap(predictions);

        // If every prediction is scratched, the map is empty, and this returns a failure instead
        // of an empty success list.
        if (probabilityMap.Count == 0)
        {
            return Result<List<ExpectedValueItem>>.Failure("出走可能な馬がいません");
        }

        // 各馬の期待値を計算
        var results = new List<ExpectedValueItem>();
        // Keys are visited in ascending horse number. Because OrderByDescending is a stable sort,
        // rows with equal probability keep that order after the final sort.
        foreach (var horseNum in probabilityMap.Keys.OrderBy(x => x))
        {
            // 1着になる確率を Plackett-Luce で計算
            double probability = PlackettLuceCalculator.CalculateSequentialProbability(
                probabilityMap,
                [horseNum]);

            // A missing or sentinel raw value does not drop the horse. The row is still listed,
            // with only its probability set and no decimal odds or expected value.
            var oddsRaw = o1.GetTanshoOddsRaw(horseNum);
            var popularity = o1.GetTanshoPopularity(horseNum);

            // For single-horse bets, the label is the horse number itself and HorseNumbers has one
            // element, so the sort index equals the horse number.
            var item = CreateExpectedValueItem(
                horseNum.ToString(),
                [horseNum],
                probability,
                oddsRaw,
                popularity);

            results.Add(item);
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 複勝の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateFukusho(string raceId, List<HorsePrediction> predictions)
    {
        // This uses the same guard and O1 fetch as the win calculation, because place odds come
        // from the same O1 record.
        if (predictions == null || predictions.Count < 1)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低1頭必要）");
        }

        // O1（単複枠連オッズ）を取得
        var oddsResult = _oddsQueryService.GetLatestO1Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o1 = oddsResult.Value;
        if (o1 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("複勝オッズが見つかりません");
        }

        // 複勝発売チェック
        if (o1.HatsubaiFukusyo != "7") // 7=発売中
        {
            return Result<List<ExpectedValueItem>>.Failure("このレースでは複勝が発売されていません");
        }

        // 着払対象順位（FukusyoChakubarai）から払戻対象馬数を復元する。
        // JRA 複勝制度: 7頭以上→3着圏内、5〜6頭→2着圏内、4頭以下は返還（発売なし）。
        // 確定値（"2"/"3"）のみ有効とし、それ以外は失敗を返す。
        if (!TryGetFukushoPayoutPlaces(o1.FukusyoChakubarai, out int payoutPlaces))
        {
            // Any flag other than exactly "2" or "3" stops the calculation. The code does not
            // guess how many places pay.
            return Result<List<ExpectedValueItem>>.Failure("複勝の着払対象順位を判定できません");
        }

        // 確率マップを作成（除外馬を含めない）
        var probabilityMap = BuildProbabilityMap(predictions);

        if (probabilityMap.Count == 0)
        {
            return Result<List<ExpectedValueItem>>.Failure("出走可能な馬がいません");
        }

        // 健全性チェック: O1 の出走頭数と有効な予測対象馬数が食い違うと、
        // 着払対象順位（FukusyoChakubarai）の値が古い可能性がある。
        // 中断はせず、Warning ログを残して続行する。
        if (o1.SyussoTosu > 0 && o1.SyussoTosu != probabilityMap.Count)
        {
            // A mismatch is only logged. For example, if the record shows 7 starters but there are
            // 6 active predictions, payoutPlaces stays at 3 from the record, even though 6 runners
            // alone would mean 2 places.
            Log.Warning(
                "複勝: オッズレコードの出走頭数 ({OddsCount}) と予測対象の出走頭数 ({ActiveCount}) が食い違っています。着払対象順位 ({PayoutPlaces}着まで) が古い可能性があります (RaceId={RaceId})",
                o1.SyussoTosu, probabilityMap.Count, payoutPlaces, raceId);
        }

        // 各馬の期待値を計算
        var results = new List<ExpectedValueItem>();
        // The probability here is finishing within payoutPlaces (2 or 3), not winning. The lower
        // end of the odds range is passed as oddsRaw, so expected value uses the minimum odds, and
        // the upper end only fills OddsMax.
        foreach (var horseNum in probabilityMap.Keys.OrderBy(x => x))
        {
            // payoutPlaces 着以内に入る確率を Plackett-Luce で計算
            double probability = PlackettLuceCalculator.CalculateFukushoProbability(
                probabilityMap,
                horseNum,
                payoutPlaces);

            // 複勝はレンジ表示オッズ（最低〜最高）を取得する。
            var item = CreateExpectedValueItem(
                horseNum.ToString(),
                [horseNum],
                probability,
                o1.GetFukushoMinOddsRaw(horseNum),
                o1.GetFukushoPopularity(horseNum),
                isOddsRange: BetTabCatalog.Get(BetTabKind.Fukusho).IsOddsRange,
                oddsMaxRaw: o1.GetFukushoMaxOddsRaw(horseNum));

            results.Add(item);
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 枠連の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateWakuren(string raceId, List<HorsePrediction> predictions)
    {
        // At least two predictions are required because a bracket quinella needs two runners, even
        // when both share one bracket.
        if (predictions == null || predictions.Count < 2)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低2頭必要）");
        }

        // O1（単複枠連オッズ）を取得
        var oddsResult = _oddsQueryService.GetLatestO1Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o1 = oddsResult.Value;
        if (o1 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("枠連オッズが見つかりません");
        }

        // 枠連発売チェック
        if (o1.HatsubaiWakuren != "7") // 7=発売中
        {
            return Result<List<ExpectedValueItem>>.Failure("このレースでは枠連が発売されていません");
        }

        // 確率マップを作成（除外馬を含めない）
        var probabilityMap = BuildProbabilityMap(predictions);
        // This is checked again after dropping scratched horses, because the earlier count
        // includes them.
        if (probabilityMap.Count < 2)
        {
            return Result<List<ExpectedValueItem>>.Failure("出走可能な馬が不足しています（最低2頭必要）");
        }

        // 枠番マップを作成（除外馬を含めない）
        var wakubanMap = new Dictionary<int, int>();
        // Brackets are read only for active horses and keyed by horse number, matching the
        // probability map's keys. Any active horse with a bracket outside 1 to 8, such as 0, fails
        // the whole calculation instead of being skipped.
        foreach (var pred in predictions.Where(x => !x.IsScratched))
        {
            if (pred.Wakuban < 1 || pred.Wakuban > MaxBracketNumber)
            {
                return Result<List<ExpectedValueItem>>.Failure($"枠番が取得できないため枠連を計算できません（馬番 {pred.Umaban}）");
            }

            // A repeated horse number overwrites the earlier bracket, the same last-wins rule
            // BuildProbabilityMap follows.
            wakubanMap[pred.Umaban] = pred.Wakuban;
        }

        // 枠別の馬頭数を集計する。
        // 同枠スキップ・枠ペア存在チェックはループ内の辞書参照で行う。
        var bracketOccupancy = wakubanMap.Values
            .GroupBy(w => w)
            .ToDictionary(g => g.Key, g => g.Count());

        // 各枠連の期待値を計算
        var results = new List<ExpectedValueItem>();
        // bracket2 starts at bracket1, so each unordered pair is visited once with the smaller
        // bracket first, matching the "1-2" label. Example: with one horse in bracket 1 and two in
        // bracket 2, 1-1 is skipped, and 1-2 and 2-2 are produced.
        for (int bracket1 = 1; bracket1 <= MaxBracketNumber; bracket1++)
        {
            // bracket1 に所属する馬が 0 件ならスキップ
            if (!bracketOccupancy.TryGetValue(bracket1, out int n1)) continue;

            for (int bracket2 = bracket1; bracket2 <= MaxBracketNumber; bracket2++)
            {
                bool sameBracket = bracket1 == bracket2;
                if (sameBracket)
                {
                    if (n1 < 2) continue; // 同枠ペアは馬が 2 頭以上必要
                }
                else if (!bracketOccupancy.ContainsKey(bracket2)) continue; // 枠ペア側に馬がいなければスキップ

                double probability = PlackettLuceCalculator.CalculateWakurenProbability(
                    probabilityMap,
                    wakubanMap,
                    bracket1,
                    bracket2);

                string combination = $"{bracket1}-{bracket2}";

                // HorseNumbers holds the two bracket numbers here, not horse numbers, so the sort
                // index orders rows by bracket pair.
                var item = CreateExpectedValueItem(
                    combination,
                    new[] { bracket1, bracket2 },
                    probability,
                    o1.GetWakurenOddsRaw(bracket1, bracket2),
                    o1.GetWakurenPopularity(bracket1, bracket2));
                // This is set after construction because CreateExpectedValueItem has no parameter
                // for it. The value comes from the catalog entry for this bet type.
                item.UsesWakuban = BetTabCatalog.Get(BetTabKind.Wakuren).UsesWakuban;

                results.Add(item);
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// ワイドの期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateWide(string raceId, List<HorsePrediction> predictions)
    {
        if (predictions == null || predictions.Count < 3)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低3頭必要）");
        }

        // Wide odds come from the O3 record instead of O1, and the same failure handling follows.
        var oddsResult = _oddsQueryService.GetLatestO3Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o3 = oddsResult.Value;
        if (o3 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("ワイドオッズが見つかりません");
        }

        // ワイド発売チェック
        if (o3.HatsubaiWide != "7") // 7=発売中
        {
            return Result<List<ExpectedValueItem>>.Failure("このレースではワイドが発売されていません");
        }

        var probabilityMap = BuildProbabilityMap(predictions);
        // Active horse numbers are de-duplicated and sorted. Each pair below then has horse1 <
        // horse2, and a repeated prediction cannot form a pair with itself.
        var activeHorses = predictions
            .Where(p => !p.IsScratched)
            .Select(p => p.Umaban)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        // The earlier minimum counted scratched entries, so the active count is checked again
        // here.
        if (activeHorses.Count < 3)
        {
            return Result<List<ExpectedValueItem>>.Failure("出走可能な馬が不足しています（最低3頭必要）");
        }

        var results = new List<ExpectedValueItem>();

        // This is read once outside the loops because the flag is the same for every pair.
        bool isOddsRange = BetTabCatalog.Get(BetTabKind.Wide).IsOddsRange;

        // Each unordered pair is visited once: n active horses give n(n-1)/2 rows, so 16 horses
        // give 120.
        for (int i = 0; i < activeHorses.Count; i++)
        {
            for (int j = i + 1; j < activeHorses.Count; j++)
            {
                int horse1 = activeHorses[i];
                int horse2 = activeHorses[j];

                double probability = PlackettLuceCalculator.CalculateWideProbability(probabilityMap, horse1, horse2);
                string combination = $"{horse1}-{horse2}";

                // As with place bets, expected value comes from the minimum odds, and the maximum
                // only fills OddsMax.
                var item = CreateExpectedValueItem(
                    combination,
                    new[] { horse1, horse2 },
                    probability,
                    o3.GetMinOddsRaw(horse1, horse2),
                    o3.GetPopularity(horse1, horse2),
                    isOddsRange,
                    o3.GetMaxOddsRaw(horse1, horse2));

                results.Add(item);
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 馬連の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト（出走馬のみ）</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateUmaren(string raceId, List<HorsePrediction> predictions)
    {
        if (predictions == null || predictions.Count < 2)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低2頭必要）");
        }

        // Quinella odds come from the O2 record, with the same handling for a failed lookup or a
        // missing record.
        var oddsResult = _oddsQueryService.GetLatestO2Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o2 = oddsResult.Value;
        if (o2 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("馬連オッズが見つかりません");
        }

        var probabilityMap = BuildProbabilityMap(predictions);
        // Horses are sorted ascending so each pair is looked up and labelled with the smaller
        // number first. There is no count check after filtering, so fewer than two active horses
        // give an empty success list.
        var activeHorses = predictions.Where(p => !p.IsScratched).Select(p => p.Umaban).OrderBy(x => x).ToList();

        var results = new List<ExpectedValueItem>();

        // 全ての2頭の組み合わせを計算
        for (int i = 0; i < activeHorses.Count; i++)
        {
            // Because j starts after i, each unordered pair appears once, for example 120 rows for
            // 16 horses.
            for (int j = i + 1; j < activeHorses.Count; j++)
            {
                int horse1 = activeHorses[i];
                int horse2 = activeHorses[j];

                // 確率計算
                double probability = PlackettLuceCalculator.CalculateUmarenProbability(probabilityMap, horse1, horse2);

                // オッズ取得
                int? oddsRaw = o2.GetOddsRaw(horse1, horse2);
                int? popularity = o2.GetPopularity(horse1, horse2);

                // 期待値項目を作成
                var item = CreateExpectedValueItem(
                    $"{horse1}-{horse2}",
                    new[] { horse1, horse2 },
                    probability,
                    oddsRaw,
                    popularity);

                results.Add(item);
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 馬単の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト（出走馬のみ）</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateUmatan(string raceId, List<HorsePrediction> predictions)
    {
        if (predictions == null || predictions.Count < 2)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低2頭必要）");
        }

        // Exacta odds come from the O4 record and are looked up in finishing order.
        var oddsResult = _oddsQueryService.GetLatestO4Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o4 = oddsResult.Value;
        if (o4 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("馬単オッズが見つかりません");
        }

        var probabilityMap = BuildProbabilityMap(predictions);
        // These are kept in prediction order, not sorted. Order only matters for ties, because the
        // rows are sorted again by probability at the end.
        var activeHorses = predictions.Where(p => !p.IsScratched).Select(p => p.Umaban).ToList();

        var results = new List<ExpectedValueItem>();

        // 全ての順序付き2頭の組み合わせを計算
        for (int i = 0; i < activeHorses.Count; i++)
        {
            // j runs over every horse, so both A→B and B→A are produced and only a repeated horse
            // number is skipped. That gives n(n-1) ordered rows, 240 for 16 horses.
            for (int j = 0; j < activeHorses.Count; j++)
            {
                int first = activeHorses[i]; // 1着
                int second = activeHorses[j]; // 2着

                if (first == second) continue;

                // 確率計算
                double probability = PlackettLuceCalculator.CalculateUmatanProbability(probabilityMap, first, second);

                // オッズ取得
                int? oddsRaw = o4.GetOddsRaw(first, second);
                int? popularity = o4.GetPopularity(first, second);

                // 期待値項目を作成
                var item = CreateExpectedValueItem(
                    $"{first}→{second}",
                    new[] { first, second },
                    probability,
                    oddsRaw,
                    popularity);

                results.Add(item);
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 3連複の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト（出走馬のみ）</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateSanrenpuku(string raceId, List<HorsePrediction> predictions)
    {
        if (predictions == null || predictions.Count < 3)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低3頭必要）");
        }

        // Trio odds come from the O5 record.
        var oddsResult = _oddsQueryService.GetLatestO5Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o5 = oddsResult.Value;
        if (o5 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("三連複オッズが見つかりません");
        }

        var probabilityMap = BuildProbabilityMap(predictions);
        // Sorting makes every triple satisfy horse1 < horse2 < horse3, the order used for both the
        // O5 lookup and the label.
        var activeHorses = predictions.Where(p => !p.IsScratched).Select(p => p.Umaban).OrderBy(x => x).ToList();

        var results = new List<ExpectedValueItem>();

        // 全ての3頭の組み合わせを計算
        for (int i = 0; i < activeHorses.Count; i++)
        {
            for (int j = i + 1; j < activeHorses.Count; j++)
            {
                // Three strictly increasing indices give each unordered triple once, n(n-1)(n-2)/6
                // rows, so 560 for 16 horses.
                for (int k = j + 1; k < activeHorses.Count; k++)
                {
                    int horse1 = activeHorses[i];
                    int horse2 = activeHorses[j];
                    int horse3 = activeHorses[k];

                    // 確率計算
                    double probability = PlackettLuceCalculator.CalculateSanrenpukuProbability(probabilityMap, horse1, horse2, horse3);

                    // オッズ取得
                    int? oddsRaw = o5.GetOddsRaw(horse1, horse2, horse3);
                    int? popularity = o5.GetPopularity(horse1, horse2, horse3);

                    // 期待値項目を作成
                    var item = CreateExpectedValueItem(
                        $"{horse1}-{horse2}-{horse3}",
                        new[] { horse1, horse2, horse3 },
                        probability,
                        oddsRaw,
                        popularity);

                    results.Add(item);
                }
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 3連単の期待値を計算
    /// </summary>
    /// <param name="raceId">レースID</param>
    /// <param name="predictions">予測結果リスト（出走馬のみ）</param>
    /// <returns>期待値リスト（確率順）</returns>
    public Result<List<ExpectedValueItem>> CalculateSanrentan(string raceId, List<HorsePrediction> predictions)
    {
        if (predictions == null || predictions.Count < 3)
        {
            return Result<List<ExpectedValueItem>>.Failure("予測結果が不足しています（最低3頭必要）");
        }

        // Trifecta odds come from the O6 record. The odds for each triple are read as strings by
        // GetO6OddsRaw below.
        var oddsResult = _oddsQueryService.GetLatestO6Odds(raceId);
        if (oddsResult.IsFailure)
        {
            return Result<List<ExpectedValueItem>>.Failure(oddsResult.ErrorMessage ?? "オッズ取得に失敗しました");
        }

        var o6 = oddsResult.Value;
        if (o6 == null)
        {
            return Result<List<ExpectedValueItem>>.Failure("三連単オッズが見つかりません");
        }

        var probabilityMap = BuildProbabilityMap(predictions);
        var activeHorses = predictions.Where(p => !p.IsScratched).Select(p => p.Umaban).ToList();

        var results = new List<ExpectedValueItem>();

        // 全ての順序付き3頭の組み合わせを計算
        for (int i = 0; i < activeHorses.Count; i++)
        {
            // All three loops span the whole list and skip any horse number already used in an
            // earlier position. This yields every ordered triple, n(n-1)(n-2) rows, 3360 for 16
            // horses.
            for (int j = 0; j < activeHorses.Count; j++)
            {
                if (activeHorses[j] == activeHorses[i]) continue;
                for (int k = 0; k < activeHorses.Count; k++)
                {
                    if (activeHorses[k] == activeHorses[i] || activeHorses[k] == activeHorses[j]) continue;

                    int first = activeHorses[i];  // 1着
                    int second = activeHorses[j]; // 2着
                    int third = activeHorses[k];  // 3着

                    // 確率計算
                    double probability = PlackettLuceCalculator.CalculateSanrentanProbability(
                        probabilityMap, first, second, third);

                    // オッズ取得（生文字列から取消・発売なし等を判定）
                    int? oddsRaw = GetO6OddsRaw(o6, first, second, third);
                    // Popularity is read straight from the record. Only the odds go through the
                    // string conversion, which turns special patterns into the sentinels that
                    // IsValidOdds rejects.
                    int? popularity = o6.GetPopularity(first, second, third);

                    // 期待値項目を作成
                    var item = CreateExpectedValueItem(
                        $"{first}→{second}→{third}",
                        new[] { first, second, third },
                        probability,
                        oddsRaw,
                        popularity);

                    results.Add(item);
                }
            }
        }

        // 確率順（降順）にソート
        results = results.OrderByDescending(x => x.Probability).ToList();

        return Result<List<ExpectedValueItem>>.Success(results);
    }

    /// <summary>
    /// 期待値上位N件を取得
    /// </summary>
    /// <param name="items">期待値リスト</param>
    /// <param name="count">取得件数</param>
    /// <returns>期待値上位N件</returns>
    public static List<ExpectedValueItem> GetTopExpectedValues(List<ExpectedValueItem> items, int count)
    {
        // Rows without a valid expected value are dropped first, and the rest are ranked by
        // expected value instead of probability. A count of zero or less yields an empty list, and
        // a null list makes LINQ throw.
        return items
            .Where(x => x.HasValidExpectedValue)
            .OrderByDescending(x => x.ExpectedValue)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// 確率マップを作成（除外馬を含めない）
    /// </summary>
    private static Dictionary<int, double> BuildProbabilityMap(List<HorsePrediction> predictions)
    {
        // Keys are the horse numbers of active horses. Values are NormalizedProbability as given,
        // not renormalised after scratched horses are removed, and a horse number seen twice keeps
        // the later value.
        var map = new Dictionary<int, double>();
        foreach (var p in predictions.Where(x => !x.IsScratched))
        {
            // NormalizedProbability（正規化済み確率）を使用
            map[p.Umaban] = p.NormalizedProbability;
        }
        return map;
    }

    /// <summary>
    /// ExpectedValueItem を作成（オッズと期待値を自動計算）
    /// </summary>
    private static ExpectedValueItem CreateExpectedValueItem(
        string combination,
        int[] horseNumbers,
        double probability,
        int? oddsRaw,
        int? popularity,
        bool isOddsRange = false,
        int? oddsMaxRaw = null)
    {
        // Every row is built here, including rows without usable odds. Those keep the item's
        // defaults for Odds and ExpectedValue but still carry probability, popularity and sort
        // index.
        var item = new ExpectedValueItem
        {
            Combination = combination,
            HorseNumbers = horseNumbers,
            Probability = probability,
            OddsRaw = oddsRaw,
            Popularity = popularity,
            SortIndex = CalculateSortIndex(horseNumbers),
            IsOddsRange = isOddsRange,
            OddsMaxRaw = oddsMaxRaw
        };

        // 有効なオッズがあれば期待値を算出する
        if (oddsRaw.HasValue && IsValidOdds(oddsRaw.Value))
        {
            // Raw odds are in tenths. A raw 35 becomes 3.5, and with probability 0.2 the expected
            // value is 0.2 × 3.5 = 0.7, meaning the expected return is below the stake.
            item.Odds = oddsRaw.Value / 10.0m;
            item.ExpectedValue = probability * (double)item.Odds.Value;
        }

        // レンジ表示の上限オッズ: 期待値は下限オッズで算出したものを使用する
        if (oddsMaxRaw.HasValue && IsValidOdds(oddsMaxRaw.Value))
        {
            // Each end is checked separately. An invalid maximum leaves OddsMax empty even when
            // the minimum was valid, and a valid maximum is still shown when the minimum was not.
            item.OddsMax = oddsMaxRaw.Value / 10.0m;
        }

        return item;
    }

    /// <summary>
    /// 着払対象順位（複勝）から払戻対象馬数（2/3）を復元する
    /// "2"=2着圏内（5〜6頭）、"3"=3着圏内（7頭以上）、それ以外は復元不能。
    /// </summary>
    private static bool TryGetFukushoPayoutPlaces(string fukusyoChakubarai, out int payoutPlaces)
    {
        // Only the exact strings "2" and "3" match. Padded values such as " 3", or null, fall to
        // the default, which sets payoutPlaces to 0 and reports failure.
        switch (fukusyoChakubarai)
        {
            case "2":
                payoutPlaces = 2;
                return true;
            case "3":
                payoutPlaces = 3;
                return true;
            default:
                payoutPlaces = 0;
                return false;
        }
    }

    /// <summary>
    /// ソートインデックスを計算（3頭までの組み合わせに対応）
    /// </summary>
    private static long CalculateSortIndex(int[] horseNumbers)
    {
        // Each number takes a four-digit slot, so [3, 12] gives 3 × 10000 + 12 = 30012 and [1, 2,
        // 3] gives 100020003. Indexes compare like the sequences themselves while every number
        // stays below 10000, and ordered bets keep their finishing order in the index.
        long index = 0;
        foreach (var num in horseNumbers)
        {
            index = index * 10000 + num;
        }
        return index;
    }

    /// <summary>
    /// オッズが有効な値かを判定
    /// </summary>
    private static bool IsValidOdds(int oddsRaw)
    {
        // 取消(2147483646)、発売前(2147483645)、特払(2147483644)、返還(2147483643)、負数、0 を無効とする
        return oddsRaw != 2147483646
            && oddsRaw != 2147483645
            && oddsRaw != 2147483644
            && oddsRaw != 2147483643
            && oddsRaw > 0;
    }

    /// <summary>
    /// 三連単の組み合わせから生オッズ値を取得する。
    /// GetOddsString() で生文字列を取得し、取消・発売なし・特払・返還の各パターンは
    /// 対応する無効値（sentinel）に変換する。文字列がない、または解釈できない場合は null。
    /// </summary>
    private static int? GetO6OddsRaw(O6 o6, int horse1, int horse2, int horse3)
    {
        // The raw string is read so the special patterns can be told apart before parsing. Null or
        // empty means there is no entry and returns null, leaving the row without odds.
        var oddsStr = o6.GetOddsString(horse1, horse2, horse3);
        if (string.IsNullOrEmpty(oddsStr))
        {
            return null;
        }

        // 取消（SPACES）→ 無効扱い
        if (oddsStr.Trim() == string.Empty || oddsStr == "       ")
        {
            // Any whitespace-only string, of any length, is caught here before parsing. It becomes
            // the cancelled sentinel instead of null.
            return 2147483646;
        }

        // 発売なし（HYPHENS）→ 無効扱い
        if (oddsStr == "-------")
        {
            // Only the exact seven-hyphen pattern matches; any other hyphen string goes on to
            // parsing.
            return 2147483645;
        }

        // 特払（ASTERISKS）→ 無効扱い
        if (oddsStr == "*******")
        {
            // Only the exact seven-asterisk pattern maps to the special-payout sentinel.
            return 2147483644;
        }

        // 返還（ZEROS）→ 無効扱い
        if (oddsStr == "0000000")
        {
            // This is checked before parsing so a refund gets its own sentinel instead of a parsed
            // 0. IsValidOdds rejects both, but the sentinel keeps them distinct.
            return 2147483643;
        }

        // 正常値として解釈を試みる（負数は IsValidOdds で弾かれる）
        return int.TryParse(oddsStr.Trim(), out int parsed) ? parsed : null;
    }
}
