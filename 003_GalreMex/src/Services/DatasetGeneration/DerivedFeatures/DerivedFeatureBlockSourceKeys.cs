/*
 * Lists the column keys that a single derived feature spec reads directly, as an ordinal set, for
 * each of the six operators. A null spec, an operator with no case, or a null block config for
 * that operator gives an empty set, and empty keys are dropped. Window's source key and Change's
 * PastBaseKey are base keys as configured: DerivedFeatureComputer passes them through
 * PastRaceColumnKeys.GetPastNKey, so they are not the literal columns it reads.
 */
using System.Collections.Generic;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    public static class DerivedFeatureBlockSourceKeys
    {
        public static IReadOnlySet<string> Collect(DerivedFeatureSpec spec)
        {
            // Ordinal comparison keeps apart keys that differ only in case.
            var result = new HashSet<string>(System.StringComparer.Ordinal);
            if (spec == null)
            {
                return result;
            }

            var op = spec.Operator;
            switch (op)
            {
                case DerivedFeatureOperator.Window:
                    if (spec.Window != null)
                    {
                        AddIfNotEmpty(result, spec.Window.SourceColumnKey);
                    }
                    break;
                case DerivedFeatureOperator.Ratio:
                    if (spec.Ratio != null)
                    {
                        AddIfNotEmpty(result, spec.Ratio.NumeratorColumnKey);
                        // An empty or null DenominatorColumnKey is dropped here, as when the
                        // denominator is a race aggregate; that aggregate reads the numerator
                        // column.
                        AddIfNotEmpty(result, spec.Ratio.DenominatorColumnKey);
                    }
                    break;
                case DerivedFeatureOperator.Rank:
                    if (spec.Rank != null)
                    {
                        AddIfNotEmpty(result, spec.Rank.SourceColumnKey);
                    }
                    break;
                case DerivedFeatureOperator.Aggregate:
                    if (spec.Aggregate != null)
                    {
                        AddIfNotEmpty(result, spec.Aggregate.SourceColumnKey);
                    }
                    break;
                case DerivedFeatureOperator.Change:
                    if (spec.Change != null)
                    {
                        AddIfNotEmpty(result, spec.Change.CurrentColumnKey);
                        AddIfNotEmpty(result, spec.Change.PastBaseKey);
                    }
                    break;
                case DerivedFeatureOperator.Arithmetic:
                    if (spec.Arithmetic != null)
                    {
                        AddIfNotEmpty(result, spec.Arithmetic.LeftColumnKey);
                        AddIfNotEmpty(result, spec.Arithmetic.RightColumnKey);
                    }
                    break;
            }

            return result;
        }

        private static void AddIfNotEmpty(HashSet<string> result, string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                // Duplicates collapse, so a Ratio that uses one column for both numerator and
                // denominator yields a single key.
                result.Add(key);
            }
        }
    }
}
