/*
 * Works out which past-race columns, and how many past races, the derived specs need, and merges
 * that into the user's past-race settings. CollectRequiredPastRace scans Window and Change specs
 * for base keys and the largest lookback. ComputeEffective unions those keys with the user's
 * selected columns and raises the race count to cover the largest window, clamped to MaxLookback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures
{
    /// <summary>
    /// 派生特徴量仕様が要求する past_race_* 列を派生特徴量の依存から逆算し、
    /// ユーザー設定の過去レース設定を仕様に応じて補正する。
    /// ユーザーが能力設定で明示した列は一切抑止しない（加算のみ）。
    /// </summary>
    public static class DerivedFeaturePastRaceProvisioning
    {
        /// <summary>
        /// 実効過去レース数の上限。実効値は 1..MaxLookback に clamp する。
        /// </summary>
        public const int MaxLookback = 5;

        /// <summary>
        /// 派生特徴量（Derived）が要求する past_race_* ソース列集合と最大ルックバック窓サイズを抽出する。
        /// Window の SourceColumnKey と Change の PastBaseKey を過去ベースキーとして集め、
        /// importedIds に含まれるキーは加えない。
        /// 窓サイズは Window の WindowSize と Change の実効窓サイズの最大値。
        /// </summary>
        public static (IReadOnlySet<string> BaseKeys, int MaxWindowSize) CollectRequiredPastRace(FeatureSpecSet derived, IReadOnlySet<string> importedIds = null)
        {
            var baseKeys = new HashSet<string>(StringComparer.Ordinal);
            var maxWindowSize = 0;

            if (derived?.Specs == null)
            {
                return (baseKeys, 0);
            }

            foreach (var spec in derived.Specs)
            {
                if (spec.Operator == DerivedFeatureOperator.Window
                    && spec.Window != null
                    && !string.IsNullOrEmpty(spec.Window.SourceColumnKey))
                {
                    // Imported keys are left out of the requested columns, but their window size
                    // still counts toward the lookback.
                    if (importedIds == null || !importedIds.Contains(spec.Window.SourceColumnKey))
                    {
                        baseKeys.Add(spec.Window.SourceColumnKey);
                    }

                    maxWindowSize = Math.Max(maxWindowSize, spec.Window.WindowSize);
                }
                else if (spec.Operator == DerivedFeatureOperator.Change
                         && spec.Change != null
                         && !string.IsNullOrEmpty(spec.Change.PastBaseKey))
                {
                    if (importedIds == null || !importedIds.Contains(spec.Change.PastBaseKey))
                    {
                        baseKeys.Add(spec.Change.PastBaseKey);
                        // The jockey-name column is requested alongside PastBaseKey because the
                        // DiffersFromPrevious comparison may fall back to it.
                        if (JockeyComparisonKeys.AppliesTo(spec.Change))
                        {
                            baseKeys.Add("__jockeyNameForComparison");
                        }
                    }

                    // Change adds WindowSize only for FirstValue; the other comparisons need past
                    // race 1 alone, so they add 1.
                    maxWindowSize = Math.Max(maxWindowSize, spec.Change.GetEffectiveWindowSize());
                }
            }

            return (baseKeys, maxWindowSize);
        }

        /// <summary>
        /// ユーザーの PastRaceConfig（能力設定で明示した列・有効状態）と派生仕様が求める列を統合し、
        /// 実効 PastRaceConfig を返す（加算のみ・抑止なし）。
        /// 派生依存が無くユーザー設定も無効の場合はユーザー設定をそのまま返す。
        /// </summary>
        public static PastRaceConfig ComputeEffective(PastRaceConfig userPastRace, FeatureSpecSet derived, IReadOnlySet<string> importedIds = null)
        {
            var (baseKeys, maxWindowSize) = CollectRequiredPastRace(derived, importedIds);

            var userEnabled = userPastRace?.Enabled == true;
            // If the derived specs need nothing and the user has past races disabled, the input is
            // returned unchanged, possibly null.
            if (baseKeys.Count == 0 && maxWindowSize == 0 && !userEnabled)
            {
                return userPastRace;
            }

            // A disabled user config contributes neither its columns nor its count, so only the
            // derived needs are enabled.
            var userSelected = userEnabled ? userPastRace.SelectedColumnKeys ?? new List<string>() : new List<string>();
            var union = new HashSet<string>(userSelected);
            union.UnionWith(baseKeys);
            union.Remove(string.Empty);

            var savedCount = userEnabled ? userPastRace.PastRaceCount : 0;
            // A saved count of 2 and a largest window of 7 give 5; a saved count of 0 with a
            // window of 0 still gives 1, since any result here is enabled.
            var effectiveCount = Math.Clamp(Math.Max(savedCount, maxWindowSize), 1, MaxLookback);

            return new PastRaceConfig
            {
                Enabled = true,
                PastRaceCount = effectiveCount,
                SelectedColumnKeys = union.ToList(),
            };
        }
    }
}
