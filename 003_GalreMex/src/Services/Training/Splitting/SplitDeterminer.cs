/*
 * Assigns a race to train, validation or test. It hashes the seed and race id into a fraction in
 * [0,1) and compares that fraction with the cumulative ratios. The result depends only on the
 * seed, the id and the ratios, so reruns reproduce the same split.
 */
using System.Text;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Splitting;

/// <summary>分割先</summary>
public enum DatasetSplit
{
    Train,
    Validation,
    Test
}

/// <summary>
/// レースIDのハッシュで分割先を決める（同じレースの行は常に同じ分割に入る）
/// </summary>
public static class SplitDeterminer
{
    /// <summary>
    /// シードとレースIDから [0,1) の値を作り、比率で分割先を決める。
    /// プロセスごとに変わる string.GetHashCode は使わない（FNV-1a 64bit + fmix64）。
    /// </summary>
    public static DatasetSplit DetermineSplit(string raceId, DatasetSplitOptions options)
    {
        // FNV-1a offset basis and prime. The seed prefix means a different seed reshuffles the
        // races.
        ulong hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes($"{options.RandomSeed}:{raceId}"))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }

        // FNV の上位ビットは末尾の文字でほとんど変わらないため、MurmurHash3 の fmix64 で混ぜる
        hash ^= hash >> 33;
        hash *= 0xff51afd7ed558ccdUL;
        hash ^= hash >> 33;
        hash *= 0xc4ceb9fe1a85ec53UL;
        hash ^= hash >> 33;

        // The top 53 bits fill a double's mantissa exactly, giving a value below 1.
        var position = (hash >> 11) / (double)(1UL << 53);
        if (position < options.TrainRatio) return DatasetSplit.Train;
        // The bounds are cumulative: with 0.8 and 0.1, position 0.85 goes to Validation and 0.95
        // goes to Test.
        if (position < options.TrainRatio + options.ValidationRatio) return DatasetSplit.Validation;
        return DatasetSplit.Test;
    }
}
