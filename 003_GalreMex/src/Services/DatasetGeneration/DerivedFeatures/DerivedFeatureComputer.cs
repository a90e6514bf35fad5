/*
 * Computes derived feature values on rows in two phases. ComputeRowLocal fills per-row operators
 * (Window, column-denominator Ratio, Change, Arithmetic) from the row's own columns.
 * ComputeRaceScoped fills operators that need every row of a race (Rank, Aggregate, race-aggregate
 * Ratio). Both read through IDerivedFeatureRow.GetSourceValue, convert with TryToDouble and write
 * with SetDerivedValue; the DatasetRow overloads wrap rows in DatasetRowAdapter so results land in
 * Features. Past-race reads go through PastRaceColumnKeys.GetPastNKey and are gated by that race's
 * "exists" flag. Missing, unparsable or non-finite results are stored as null, while unknown
 * reducer, comparison or arithmetic kinds throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    public static class DerivedFeatureComputer
    {
        /// <summary>
        /// Returns null for a null or empty list; Last takes the final element, which in
        /// ComputeWindow is the past race 1 value.
        /// </summary>
        public static double? Reduce(ReducerKind reducer, IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }

            double? result = reducer switch
            {
                ReducerKind.Mean => values.Average(),
                ReducerKind.Min => values.Min(),
                ReducerKind.Max => values.Max(),
                ReducerKind.Last => values[values.Count - 1],
                ReducerKind.Sum => values.Sum(),
                ReducerKind.Slope => ComputeSlope(values),
                _ => throw new ArgumentOutOfRangeException(nameof(reducer), reducer, "未知の ReducerKind です。"),
            };

            // Slope can itself return null, so the pattern covers both a null result and a NaN or
            // infinite one such as an overflowing Sum.
            if (result is not { } final || !double.IsFinite(final))
            {
                return null;
            }

            return final;
        }

        /// <summary>
        /// 単回帰（最小二乗）の傾き
        /// x = 0 始まりの添字（古い順 = values[0] が最古）
        /// N &lt; 2 または x の分散が 0 の場合は欠損
        /// </summary>
        private static double? ComputeSlope(IReadOnlyList<double> values)
        {
            var n = values.Count;
            if (n < 2)
            {
                return null;
            }

            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            for (var i = 0; i < n; i++)
            {
                var x = (double)i;
                var y = values[i];
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumX2 += x * x;
            }

            // This is n·Σx² − (Σx)², the scaled variance of the indices.
            var denom = n * sumX2 - sumX * sumX;
            if (denom == 0)
            {
                return null;
            }

            // Example values 1, 3, 5: n = 3, Σx = 3, Σy = 9, Σxy = 13, Σx² = 5, so (39 − 27) / (15
            // − 9) = 2.
            return (n * sumXY - sumX * sumY) / denom;
        }

        /// <summary>
        /// Succeeds only for finite numbers. int and long always convert; double, float and decimal
        /// must be finite after conversion. Strings are parsed with the invariant culture, allowing
        /// whitespace, sign, decimal point, thousands separators and an exponent (" 1,234.5 " gives
        /// 1234.5, "1e3" gives 1000). Null and any other runtime type give false with result 0.
        /// </summary>
        public static bool TryToDouble(object value, out double result)
        {
            switch (value)
            {
                case null:
                    result = 0;
                    return false;
                case double d:
                    result = d;
                    return double.IsFinite(result);
                case float f:
                    result = f;
                    return double.IsFinite(result);
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal dec:
                    result = (double)dec;
                    return double.IsFinite(result);
                case string s:
                    if (double.TryParse(
                            s,
                            NumberStyles.AllowLeadingWhite
                                | NumberStyles.AllowTrailingWhite
                                | NumberStyles.AllowLeadingSign
                                | NumberStyles.AllowDecimalPoint
                                | NumberStyles.AllowThousands
                                | NumberStyles.AllowExponent,
                            CultureInfo.InvariantCulture,
                            out var parsed))
                    {
                        result = parsed;
                        return double.IsFinite(result);
                    }

                    result = 0;
                    return false;
            }

            result = 0;
            return false;
        }

        /// <summary>
        /// Only operators that need the row alone run here; Rank, Aggregate and a Ratio with a null
        /// DenominatorColumnKey are left to ComputeRaceScoped. A spec whose block config is null
        /// writes nothing and leaves any existing value under spec.Id.
        /// </summary>
        public static void ComputeRowLocal(DerivedFeatureSpec spec, IDerivedFeatureRow row)
        {
            ArgumentNullException.ThrowIfNull(spec);
            ArgumentNullException.ThrowIfNull(row);

            var op = spec.Operator;
            switch (op)
            {
                case DerivedFeatureOperator.Window:
                    if (spec.Window != null)
                    {
                        // With DatasetRowAdapter the value is stored in Features, where
                        // GetSourceValue looks first, so a later spec can read this spec's Id as a
                        // source and spec order matters.
                        row.SetDerivedValue(spec.Id, ComputeWindow(spec.Window, row));
                    }
                    break;
                case DerivedFeatureOperator.Ratio:
                    if (spec.Ratio is { DenominatorColumnKey: not null })
                    {
                        row.SetDerivedValue(spec.Id, ComputeRatioColumnDenominator(spec.Ratio, row));
                    }
                    break;
                case DerivedFeatureOperator.Change:
                    if (spec.Change != null)
                    {
                        row.SetDerivedValue(spec.Id, ComputeChange(spec.Change, row));
                    }
                    break;
                case DerivedFeatureOperator.Arithmetic:
                    if (spec.Arithmetic != null)
                    {
                        row.SetDerivedValue(spec.Id, ComputeArithmetic(spec.Arithmetic, row));
                    }
                    break;
            }
        }

        /// <summary>
        /// DatasetGeneration 経路から派生特徴量行ローカル計算を呼ぶ薄いラッパー
        /// <see cref="DatasetRowAdapter"/> 経由で共有ロジックを再利用する
        /// </summary>
        public static void ComputeRowLocal(DerivedFeatureSpec spec, DatasetRow row)
        {
            // The row is checked here because the adapter constructor does not check it; spec is
            // checked by the shared overload.
            ArgumentNullException.ThrowIfNull(row);
            ComputeRowLocal(spec, new DatasetRowAdapter(row));
        }

        /// <summary>
        /// Walks past indices from WindowSize down to 1, so collected runs from the furthest
        /// lookback to past race 1, the oldest-first order Slope expects.
        /// </summary>
        private static double? ComputeWindow(WindowBlockConfig window, IDerivedFeatureRow row)
        {
            var collected = new List<double>();
            var foundAny = false;
            for (var n = window.WindowSize; n >= 1; n--)
            {
                var existsForRun = PastRaceExists(row, n);
                var key = PastRaceColumnKeys.GetPastNKey(window.SourceColumnKey, n);
                var rawValid = TryToDouble(row.GetSourceValue(key), out var v);
                // A past value counts only when that race's exists flag is non-zero and the value
                // converts to a finite number, so a value left in a slot with no race is ignored.
                if (existsForRun && rawValid)
                {
                    collected.Add(v);
                    foundAny = true;
                    continue;
                }

                // Under Zero policy a gap becomes 0; otherwise it is dropped. With WindowSize 3,
                // past 3 missing, past 2 = 4 and past 1 = 6, Mean gives 10/3 under Zero and 5
                // otherwise.
                if (window.MissingPolicy == WindowMissingPolicy.Zero)
                {
                    collected.Add(0);
                }
            }

            // Even under Zero policy a window with no real value yields null rather than a
            // reduction of zeros.
            if (!foundAny)
            {
                return null;
            }

            return Reduce(window.Reducer, collected);
        }

        /// <summary>
        /// An unusable numerator always gives null. Only a missing, unparsable or zero denominator
        /// falls to ZeroDenominatorPolicy, so 3 / 0 gives 0.0 under Zero and null otherwise.
        /// </summary>
        private static double? ComputeRatioColumnDenominator(RatioBlockConfig ratio, IDerivedFeatureRow row)
        {
            if (!TryToDouble(row.GetSourceValue(ratio.NumeratorColumnKey), out var n))
            {
                return null;
            }

            if (!TryToDouble(row.GetSourceValue(ratio.DenominatorColumnKey), out var d) || d == 0)
            {
                return ratio.ZeroDenominatorPolicy == ZeroDenominatorPolicy.Zero ? 0.0 : null;
            }

            var result = n / d;
            // Finite operands can still overflow, as 1e308 / 1e-10 does, and that result is stored
            // as null.
            return double.IsFinite(result) ? result : null;
        }

        private static double? ComputeChange(ChangeBlockConfig change, IDerivedFeatureRow row)
        {
            return change.Comparison switch
            {
                ChangeComparisonKind.FirstValue => ComputeChangeFirstValue(change, row),
                ChangeComparisonKind.DiffersFromPrevious => ComputeChangeDiffersFromPrevious(change, row),
                ChangeComparisonKind.NumericDiff => ComputeChangeNumericDiff(change, row),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(change.Comparison),
                    change.Comparison,
                    "未知の ChangeComparisonKind です。"),
            };
        }

        /// <summary>
        /// Returns 1.0 when the current value matches none of the values in past races
        /// 1..WindowSize and 0.0 when it matches at least one. Past slots with no race or an empty
        /// value are skipped.
        /// </summary>
        private static double? ComputeChangeFirstValue(ChangeBlockConfig change, IDerivedFeatureRow row)
        {
            var current = NormalizeForComparison(row.GetSourceValue(change.CurrentColumnKey));
            var hasAnyPast = false;
            var foundMatch = false;
            for (var n = 1; n <= change.WindowSize; n++)
            {
                if (!PastRaceExists(row, n))
                {
                    continue;
                }

                var key = PastRaceColumnKeys.GetPastNKey(change.PastBaseKey, n);
                var past = NormalizeForComparison(row.GetSourceValue(key));
                if (past == null)
                {
                    continue;
                }

                hasAnyPast = true;
                // Values are compared as normalized strings, so numeric forms agree: current "12"
                // and past 12.0 both become "12" and match.
                if (current != null && past == current)
                {
                    foundMatch = true;
                }
            }

            // With no usable past value there is nothing to compare against, so the result is null
            // rather than 1.0 even when a current value is present.
            if (!hasAnyPast)
            {
                return null;
            }

            if (current == null)
            {
                return null;
            }

            return foundMatch ? 0.0 : 1.0;
        }

        /// <summary>
        /// Compares the current value with past race 1 only, giving 1.0 when they differ and 0.0
        /// when they are equal.
        /// </summary>
        private static double? ComputeChangeDiffersFromPrevious(ChangeBlockConfig change, IDerivedFeatureRow row)
        {
            var past1Key = PastRaceColumnKeys.GetPastNKey(change.PastBaseKey, 1);
            // For specs that JockeyComparisonKeys applies to, if either the current or the past-1
            // value lacks a usable code, both sides switch to the __jockeyNameForComparison
            // column, so like is compared with like.
            var useJockeyName = JockeyComparisonKeys.AppliesTo(change)
                                && (!JockeyComparisonKeys.HasUsableCode(row.GetSourceValue(change.CurrentColumnKey))
                                    || !JockeyComparisonKeys.HasUsableCode(row.GetSourceValue(past1Key)));
            // A missing past race 1 or an empty past value yields null before the current side is
            // read.
            if (!TryGetPast1Normalized(change, row, useJockeyName, out var pastNormalized))
            {
                return null;
            }

            var currentKey = useJockeyName
                ? "__jockeyNameForComparison"
                : change.CurrentColumnKey;
            var current = NormalizeForComparison(row.GetSourceValue(currentKey));
            if (current == null)
            {
                return null;
            }

            return current != pastNormalized ? 1.0 : 0.0;
        }

        /// <summary>
        /// Gives current minus past race 1, so 480 now and 472 before gives 8; a missing race or an
        /// unparsable side gives null.
        /// </summary>
        private static double? ComputeChangeNumericDiff(ChangeBlockConfig change, IDerivedFeatureRow row)
        {
            if (!PastRaceExists(row, 1))
            {
                return null;
            }

            if (!TryToDouble(row.GetSourceValue(change.CurrentColumnKey), out var current))
            {
                return null;
            }

            var pastKey = PastRaceColumnKeys.GetPastNKey(change.PastBaseKey, 1);
            if (!TryToDouble(row.GetSourceValue(pastKey), out var past))
            {
                return null;
            }

            var result = current - past;
            return double.IsFinite(result) ? result : null;
        }

        /// <summary>
        /// Reads past race 1 of either PastBaseKey or the jockey-name column, the same choice made
        /// for the current side. Returns false when that race is absent or the value normalizes to
        /// null.
        /// </summary>
        private static bool TryGetPast1Normalized(
            ChangeBlockConfig change,
            IDerivedFeatureRow row,
            bool useJockeyName,
            out string pastNormalized)
        {
            pastNormalized = null;
            if (!PastRaceExists(row, 1))
            {
                return false;
            }

            var baseKey = useJockeyName
                ? "__jockeyNameForComparison"
                : change.PastBaseKey;
            var pastKey = PastRaceColumnKeys.GetPastNKey(baseKey, 1);
            pastNormalized = NormalizeForComparison(row.GetSourceValue(pastKey));
            return pastNormalized != null;
        }

        /// <summary>
        /// A past race counts as present only when its exists flag converts to a non-zero finite
        /// number; a missing or non-numeric flag means absent.
        /// </summary>
        private static bool PastRaceExists(IDerivedFeatureRow row, int n)
        {
            var existsKey = PastRaceColumnKeys.GetPastNKey("exists", n);
            return TryToDouble(row.GetSourceValue(existsKey), out var v) && v != 0;
        }

        /// <summary>
        /// Numbers become invariant-culture text, so 1, 1.0 and " 1 " compare equal; other values
        /// are trimmed, and blank text counts as missing.
        /// </summary>
        private static string NormalizeForComparison(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (TryToDouble(value, out var d))
            {
                return d.ToString(CultureInfo.InvariantCulture);
            }

            var s = value.ToString()?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Both operands must convert to finite numbers. Only Subtract and Add are handled and any
        /// other kind throws. An overflowing result such as 1e308 + 1e308 becomes null.
        /// </summary>
        private static double? ComputeArithmetic(ArithmeticBlockConfig arithmetic, IDerivedFeatureRow row)
        {
            if (!TryToDouble(row.GetSourceValue(arithmetic.LeftColumnKey), out var left))
            {
                return null;
            }

            if (!TryToDouble(row.GetSourceValue(arithmetic.RightColumnKey), out var right))
            {
                return null;
            }

            double result = arithmetic.Operation switch
            {
                ArithmeticKind.Subtract => left - right,
                ArithmeticKind.Add => left + right,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(arithmetic.Operation),
                    arithmetic.Operation,
                    "未知の ArithmeticKind です。"),
            };

            return double.IsFinite(result) ? result : null;
        }

        /// <summary>
        /// Specs run in list order, and each one writes spec.Id on every row passed in, because all
        /// the rows are treated as one group. Operators other than Rank, Aggregate and
        /// race-aggregate Ratio are skipped here.
        /// </summary>
        public static void ComputeRaceScoped(
            IReadOnlyList<DerivedFeatureSpec> specs,
            IReadOnlyList<IDerivedFeatureRow> raceRows)
        {
            ArgumentNullException.ThrowIfNull(specs);
            ArgumentNullException.ThrowIfNull(raceRows);

            foreach (var spec in specs)
            {
                var op = spec.Operator;
                switch (op)
                {
                    case DerivedFeatureOperator.Rank:
                        if (spec.Rank != null)
                        {
                            ComputeRank(spec, raceRows);
                        }
                        break;
                    case DerivedFeatureOperator.Aggregate:
                        if (spec.Aggregate != null)
                        {
                            ComputeAggregate(spec, raceRows);
                        }
                        break;
                    case DerivedFeatureOperator.Ratio:
                        if (spec.Ratio is { DenominatorRaceAggregate: not null })
                        {
                            ComputeRatioRaceAggregateDenominator(spec, raceRows);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// DatasetGeneration 経路から派生特徴量レース単位計算を呼ぶ薄いラッパー
        /// <see cref="DatasetRowAdapter"/> で各 DatasetRow を包み、共有ロジックを再利用する
        /// </summary>
        public static void ComputeRaceScoped(
            IReadOnlyList<DerivedFeatureSpec> specs,
            IReadOnlyList<DatasetRow> raceRows)
        {
            ArgumentNullException.ThrowIfNull(raceRows);

            // The adapters are built once into a list so every spec sees the same wrappers, and
            // their writes go through to each DatasetRow's Features.
            var adaptedRows = raceRows.Select(r => (IDerivedFeatureRow)new DatasetRowAdapter(r)).ToList();
            ComputeRaceScoped(specs, adaptedRows);
        }

        private static void ComputeRank(DerivedFeatureSpec spec, IReadOnlyList<IDerivedFeatureRow> raceRows)
        {
            var rank = spec.Rank;

            // 対象列が数値でない行は null のまま残し、値のある行だけで順位付けする
            foreach (var r in raceRows)
            {
                r.SetDerivedValue(spec.Id, null);
            }

            // Pending keeps each valued row's position in raceRows so results can be written back
            // after sorting.
            var pending = new List<(int Index, double Value)>();
            for (var i = 0; i < raceRows.Count; i++)
            {
                if (TryToDouble(raceRows[i].GetSourceValue(rank.SourceColumnKey), out var val))
                {
                    pending.Add((i, val));
                }
            }

            // If no row has a numeric value, every row keeps the null written above.
            if (pending.Count == 0)
            {
                return;
            }

            // TopFlag marks the maximum and BottomFlag the minimum; any other output kind is
            // ranked.
            switch (rank.OutputKind)
            {
                case RankOutputKind.TopFlag:
                    ApplyExtremeFlag(spec.Id, raceRows, pending, isTop: true);
                    return;
                case RankOutputKind.BottomFlag:
                    ApplyExtremeFlag(spec.Id, raceRows, pending, isTop: false);
                    return;
                default:
                    ApplyRawOrNormalizedRank(spec.Id, raceRows, rank, pending);
                    return;
            }
        }

        /// <summary>
        /// Every row tied at the extreme gets 1.0, so values 5, 9, 9 with isTop give 0, 1, 1. Rows
        /// without a value are not in indexed and stay null.
        /// </summary>
        private static void ApplyExtremeFlag(
            string specId,
            IReadOnlyList<IDerivedFeatureRow> raceRows,
            IReadOnlyList<(int Index, double Value)> indexed,
            bool isTop)
        {
            var extreme = isTop ? indexed.Max(x => x.Value) : indexed.Min(x => x.Value);
            foreach (var (idx, val) in indexed)
            {
                raceRows[idx].SetDerivedValue(specId, val == extreme ? 1.0 : 0.0);
            }
        }

        /// <summary>
        /// Ascending gives rank 1 to the smallest value, otherwise to the largest. Normalized maps
        /// rank r to (r − 1)/(k − 1) over the k valued rows: descending 9, 7, 7, 3 ranks as 1, 2.5,
        /// 2.5, 4 and normalizes to 0, 0.5, 0.5, 1. A single valued row normalizes to 0.
        /// </summary>
        private static void ApplyRawOrNormalizedRank(
            string specId,
            IReadOnlyList<IDerivedFeatureRow> raceRows,
            RankBlockConfig rank,
            IReadOnlyList<(int Index, double Value)> indexed)
        {
            var orderedIndexed = rank.Ascending
                ? indexed.OrderBy(x => x.Value).ToList()
                : indexed.OrderByDescending(x => x.Value).ToList();

            var ranks = ComputeAverageRanks(orderedIndexed.Select(x => x.Value).ToList());
            var k = indexed.Count;
            for (var i = 0; i < orderedIndexed.Count; i++)
            {
                var r = ranks[i];
                var outVal = rank.OutputKind == RankOutputKind.Normalized
                    ? (k == 1 ? 0.0 : (r - 1.0) / (k - 1.0))
                    : r;
                // ranks[i] lines up with orderedIndexed[i], so the stored Index maps each rank
                // back to its row.
                raceRows[orderedIndexed[i].Index].SetDerivedValue(specId, outVal);
            }
        }

        /// <summary>
        /// 入力は並べ替え済みである前提。同値は平均順位として同順位になる
        /// </summary>
        private static List<double> ComputeAverageRanks(IReadOnlyList<double> orderedValues)
        {
            var k = orderedValues.Count;
            var ranks = new double[k];

            var i = 0;
            while (i < k)
            {
                var j = i;
                // Extends j across the run of values equal to orderedValues[i]; equality is exact,
                // so nearly equal doubles are ranked separately.
                while (j + 1 < k && orderedValues[j + 1] == orderedValues[i])
                {
                    j++;
                }

                // The run covers 1-based positions i+1..j+1 and each gets their mean, so positions
                // 2 and 3 both get 2.5.
                var averageRank = (double)(i + 1 + (j + 1)) / 2.0;
                for (var m = i; m <= j; m++)
                {
                    ranks[m] = averageRank;
                }

                i = j + 1;
            }

            return ranks.ToList();
        }

        /// <summary>
        /// Reduces the valid source values of all rows and writes the same value to every row,
        /// including rows whose own source is missing; with no valid values every row gets null.
        /// </summary>
        private static void ComputeAggregate(DerivedFeatureSpec spec, IReadOnlyList<IDerivedFeatureRow> raceRows)
        {
            var aggregate = spec.Aggregate;
            var collected = new List<double>();
            foreach (var row in raceRows)
            {
                if (!TryToDouble(row.GetSourceValue(aggregate.SourceColumnKey), out var v))
                {
                    continue;
                }

                collected.Add(v);
            }

            var aggregateValue = Reduce(aggregate.Reducer, collected);
            foreach (var row in raceRows)
            {
                row.SetDerivedValue(spec.Id, aggregateValue);
            }
        }

        /// <summary>
        /// race 集約 denominator
        ///   各行で <c>agg = Reduce(Reducer, collectedValidValues)</c> を求め、行ごとに以下を適用する。
        ///     - 行の分子が非有限      → null
        ///     - agg == null または 0  → ZeroDenominatorPolicy に従う（Zero→0.0 / Null→null）
        ///     - それ以外              → numerator / agg
        ///                                 IsFinite に落ちる場合は null
        /// </summary>
        private static void ComputeRatioRaceAggregateDenominator(
            DerivedFeatureSpec spec,
            IReadOnlyList<IDerivedFeatureRow> raceRows)
        {
            var ratio = spec.Ratio;
            var numeratorByRow = new List<(IDerivedFeatureRow Row, bool NumeratorValid, double Numerator)>(raceRows.Count);
            // The denominator is reduced from the numerator column itself, so with Sum and
            // numerators 2, 3, 5 each row gets its share of the total: 0.2, 0.3, 0.5.
            var collected = new List<double>(raceRows.Count);
            foreach (var row in raceRows)
            {
                var numValid = TryToDouble(row.GetSourceValue(ratio.NumeratorColumnKey), out var n);
                // Each row is stored with its parse result so the second pass does not read the
                // sources again.
                numeratorByRow.Add((row, numValid, n));
                if (numValid)
                {
                    collected.Add(n);
                }
            }

            // The ! relies on ComputeRaceScoped calling this only when DenominatorRaceAggregate is
            // set; agg is computed once for the whole race.
            var agg = Reduce(ratio.DenominatorRaceAggregate!.Value, collected);
            foreach (var (row, numValid, n) in numeratorByRow)
            {
                if (!numValid)
                {
                    row.SetDerivedValue(spec.Id, null);
                    continue;
                }

                if (agg == null || agg.Value == 0)
                {
                    row.SetDerivedValue(
                        spec.Id,
                        ratio.ZeroDenominatorPolicy == ZeroDenominatorPolicy.Zero ? 0.0 : null);
                    continue;
                }

                var ratioResult = n / agg.Value;
                row.SetDerivedValue(spec.Id, double.IsFinite(ratioResult) ? ratioResult : null);
            }
        }
    }
}
