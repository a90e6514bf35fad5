/*
 * Hashes an .oaidata file by reading its fixed-size header and checking the declared metadata size
 * against the file length. It then reads exactly that many metadata bytes and feeds the header and
 * the metadata, in that order, into one SHA256, returned as lowercase hex. Bytes after the
 * metadata are never read, so they do not affect the result.
 */
using System.IO;
using System.Security.Cryptography;

namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidata の SHA256（ヘッダー + メタデータ）を計算する。
///
/// 前提: v1 フォーマット限定の設計。
/// ヘッダー32バイト固定 + MetadataSize + メタデータ本体の順にハッシュするため、
/// ヘッダー形式が変わったら対象バイト列の取り方も見直す必要がある。
/// </summary>
public static class DatasetHasher
{
    /// <summary>
    /// .oaidata のヘッダーとメタデータからSHA256ハッシュ（小文字16進数）を計算する
    /// </summary>
    public static async Task<string> ComputeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var headerBytes = new byte[OaiDataFormat.HeaderSize];
        await stream.ReadExactlyAsync(headerBytes, 0, headerBytes.Length, cancellationToken);

        var header = OaiDataHeader.FromBytes(headerBytes);
        var fileLength = stream.Length;
        var remainingLength = fileLength - OaiDataFormat.HeaderSize;
        // Throws when the metadata size cannot fit an int-sized array or claims more bytes than
        // remain after the header.
        if (remainingLength < 0 || header.MetadataSize > int.MaxValue || header.MetadataSize > remainingLength)
        {
            throw new InvalidDataException($"不正な .oaidata メタデータサイズ: {header.MetadataSize} ({filePath})");
        }

        var metadataBytes = new byte[(int)header.MetadataSize];
        await stream.ReadExactlyAsync(metadataBytes, 0, metadataBytes.Length, cancellationToken);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(headerBytes);
        hash.AppendData(metadataBytes);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
