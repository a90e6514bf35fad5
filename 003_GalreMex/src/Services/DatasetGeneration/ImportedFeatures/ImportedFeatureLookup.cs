/*
 * Holds imported feature values preloaded from the store, keyed by feature ID and then by join
 * key, and answers per-row lookups. GetValue first picks the inner dictionary by the definition's
 * ID, then builds the key from the row's race ID and ketto number. A stored value is found only if
 * the loader built its keys with BuildKey as well. Empty is one shared instance with no features,
 * so it returns null for every lookup.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 取込特徴量の値のルックアップ（ストアから読み込んだ値の辞書）。
/// 特徴量ID → 結合キー → 値 の2段の辞書を持ち、行のレースID・血統登録番号から値を引く。
/// </summary>
public sealed class ImportedFeatureLookup
{
    /// <summary>値を1件も持たないルックアップ（どのキーでも null を返す）</summary>
    public static ImportedFeatureLookup Empty { get; } =
        new(new Dictionary<string, IReadOnlyDictionary<string, object?>>());

    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> _valuesByFeatureId;

    /// <param name="valuesByFeatureId">
    /// 特徴量ID → (<see cref="BuildKey"/> で作ったキー → 値)。値は数値なら double、それ以外は string
    /// </param>
    public ImportedFeatureLookup(IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> valuesByFeatureId)
    {
        _valuesByFeatureId = valuesByFeatureId ?? throw new ArgumentNullException(nameof(valuesByFeatureId));
    }

    /// <summary>
    /// 結合キーを作る。馬単位は血統登録番号、レース単位はレースID、出走単位はその両方から作る。
    /// null は空文字として扱う（ストアの既定値と同じ）
    /// </summary>
    public static string BuildKey(ImportedFeatureJoinKind joinKind, string? raceId, string? kettoNum)
    {
        // Null is turned into an empty string so that it matches the store's default; a Horse key
        // with a null ketto number becomes "".
        raceId ??= string.Empty;
        kettoNum ??= string.Empty;
        // Any kind other than Horse or Race uses the combined form; for example, race ID "R1" and
        // ketto number "K" give "R1|K".
        return joinKind switch
        {
            ImportedFeatureJoinKind.Horse => kettoNum,
            ImportedFeatureJoinKind.Race => raceId,
            _ => raceId + "|" + kettoNum,
        };
    }

    /// <summary>
    /// 定義の結合キーで値を引く。読み込んでいない特徴量、値のないキーは null
    /// </summary>
    public object? GetValue(ImportedFeatureDefinition definition, string? raceId, string? kettoNum)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // A feature that was not loaded returns null, the same as a key with no value, so callers
        // cannot tell the two cases apart.
        if (!_valuesByFeatureId.TryGetValue(definition.Id, out var byKey))
            return null;
        return byKey.TryGetValue(BuildKey(definition.JoinKind, raceId, kettoNum), out var value)
            ? value
            : null;
    }
}
