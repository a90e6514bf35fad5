/*
 * Builds a JSON string that identifies a preview request, so requests with the same file, write
 * time, target type, split options and transformations produce equal strings for cache comparison.
 * Transformation entries are sorted by key before serialization so that dictionary enumeration
 * order cannot change the result.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training;

/// <summary>
/// プレビュー結果を一時キャッシュする際のキーを生成します。
/// </summary>
public static class TransformedDataPreviewKey
{
    /// <summary>
    /// 入力条件からキーを生成します。
    /// </summary>
    /// <param name="filePath">ファイルパス</param>
    /// <param name="lastWriteTimeUtc">最終更新日時</param>
    /// <param name="targetType">目的変数種別</param>
    /// <param name="splitOptions">分割設定</param>
    /// <param name="transformations">変換設定</param>
    /// <returns>比較用キー</returns>
    public static string Create(
        string filePath,
        DateTime lastWriteTimeUtc,
        GalreMex.Services.ModelConfig.Models.TargetType targetType,
        DatasetSplitOptions splitOptions,
        IReadOnlyDictionary<string, GalreMex.Services.ModelConfig.Models.TransformationConfig> transformations)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(splitOptions);
        ArgumentNullException.ThrowIfNull(transformations);

        // Ordinal sorting makes the key independent of insertion order; for example, entries added
        // as "b" then "a" both serialize in the order "a", "b".
        var transformationPayload = transformations
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new
            {
                pair.Key,
                pair.Value
            })
            .ToList();

        // The path is made absolute and upper-cased so relative and differently cased spellings of
        // one file compare equal, and the time is stored as UTC ticks so local and UTC values of
        // the same instant match.
        return Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            FilePath = System.IO.Path.GetFullPath(filePath).ToUpperInvariant(),
            LastWriteTimeUtcTicks = lastWriteTimeUtc.ToUniversalTime().Ticks,
            TargetType = targetType,
            SplitOptions = splitOptions,
            Transformations = transformationPayload
        });
    }
}
