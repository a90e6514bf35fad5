using System.Security.Cryptography;
using System.Text;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Splitting;

/// <summary>
/// ランダム分割で、レースIDから割り当て先を決める。
/// </summary>
/// <remarks>
/// 割り当てはレースIDと乱数シードだけで決まるため、同じレースの全行は同じ分割に入り、
/// 何度実行しても・どのPCでも同じ結果になる（string.GetHashCode はプロセスごとに変わるので使わない）。
/// </remarks>
public static class SplitDeterminer
{
    /// <summary>
    /// レースIDとシードから [0, 1) の値を作り、TrainRatio 未満なら学習、
    /// TrainRatio + ValidationRatio 未満なら検証、それ以外はテストに割り当てる。
    /// </summary>
    public static DatasetSplit DetermineSplit(string? raceId, DatasetSplitOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var position = ToUnitInterval(raceId ?? string.Empty, options.RandomSeed);
        if (position < options.TrainRatio)
            return DatasetSplit.Train;
        if (position < options.TrainRatio + options.ValidationRatio)
            return DatasetSplit.Validation;
        return DatasetSplit.Test;
    }

    /// <summary>
    /// "シード:レースID" の SHA-256 の先頭8バイトを [0, 1) の小数にする。
    /// </summary>
    private static double ToUnitInterval(string raceId, int seed)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(Encoding.UTF8.GetBytes($"{seed}:{raceId}"), hash);
        // The top 53 bits fill a double's mantissa exactly, giving a uniform value below 1.
        var bits = BitConverter.ToUInt64(hash[..8]) >> 11;
        return bits / (double)(1UL << 53);
    }
}
