using System;
using System.Collections.Generic;

using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// ExtendedDataset 生成の DerivedFeature パス用コア計算エンジン。
/// IAsyncEnumerable&lt;DatasetRow&gt; を RaceId で groupby し、row-local spec は即時 in-place 拡張、
/// race-scoped spec は race 単位で materialize+compute+イテレータ yield する。
/// GC.Collect / メモリ閾値ヒューリスティックは使用しない。
/// </summary>
public static class DerivedFeatureStreamProcessor
{
    /// <summary>
    /// ExtendedDataset 生成パスの一次コンポーネント。specs が空 or null の時は早期パスで入力をそのまま返す。
    /// specs が非空なら各 race ブロックを list に materialize し、row-local spec を各 row に対して順次適用、
    /// その後 race-scoped 計算を行ってから yield する。
    /// </summary>
    public static async IAsyncEnumerable<DatasetRow> Process(
        IAsyncEnumerable<DatasetRow> source,
        FeatureSpecSet? specs)
    {
        // With nothing to compute, rows pass through without buffering.
        if (specs?.Specs == null || specs.Specs.Count == 0)
        {
            await foreach (var row in source)
            {
                yield return row;
            }
            yield break;
        }

        var specList = specs.Specs;
        var blocksByRace = new List<DatasetRow>();
        var processedRaceIds = new HashSet<string>();
        string? currentRaceId = null;

        await foreach (var row in source)
        {
            // A change of RaceId closes the buffered race; rows of one race must be contiguous.
            if (currentRaceId != null && row.RaceId != currentRaceId)
            {
                // Rows are yielded only after the whole race is computed, because race-scoped
                // values need every runner in the race.
                ComputeRace(blocksByRace, specList);
                foreach (var processed in blocksByRace)
                {
                    yield return processed;
                }

                // Remembering finished races detects a race that reappears later, which would
                // otherwise be split into two partial groups with wrong race-scoped values.
                processedRaceIds.Add(currentRaceId);
                blocksByRace.Clear();

                if (processedRaceIds.Contains(row.RaceId))
                {
                    throw new InvalidOperationException(
                        $"入力ストリームが RaceId 順にソートされていません: '{row.RaceId}' が再出現しました");
                }
            }

            currentRaceId = row.RaceId;
            blocksByRace.Add(row);
        }

        // The last race has no following row to trigger its flush, so it is handled here; an empty
        // source yields nothing.
        if (blocksByRace.Count > 0)
        {
            ComputeRace(blocksByRace, specList);
            foreach (var processed in blocksByRace)
            {
                yield return processed;
            }
        }
    }

    private static void ComputeRace(List<DatasetRow> raceRows, List<DerivedFeatureSpec> specs)
    {
        foreach (var row in raceRows)
        {
            foreach (var spec in specs)
            {
                // Row-local values run for every row before race-scoped ones, so race-scoped specs
                // can read the per-row outputs.
                DerivedFeatureComputer.ComputeRowLocal(spec, row);
            }
        }

        DerivedFeatureComputer.ComputeRaceScoped(specs, raceRows);
    }
}
