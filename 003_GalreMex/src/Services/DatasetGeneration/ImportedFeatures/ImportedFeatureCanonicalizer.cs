/*
 * Serializes imported-feature definitions into stable text for hashing. Non-null definitions are
 * ordered by Id with ordinal comparison. Each becomes one "id=…|join=…|scale=…|injectionOnly=0/1"
 * line, and the lines are joined with newlines.
 */
using System.Text;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量定義の正規化直列化（特徴量カタログhashに使う）。
/// </summary>
/// <remarks>
/// 同じ定義集合からは常に同じ文字列を返す。Id の昇順に並べ、出力列の意味を決める
/// Id・結合キー・尺度・注入限定だけを書く。名前・説明・取込日時・件数は含めない
/// （表示名の変更や値の再取込で互換性が崩れないようにするため）。
/// </remarks>
public static class ImportedFeatureCanonicalizer
{
    private const string FieldSeparator = "|";
    private const string DefinitionSeparator = "\n";

    /// <summary>
    /// 定義集合を正規化した文字列を返す。定義が無ければ空文字。
    /// </summary>
    public static string Canonicalize(ImportedFeatureSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        // A null Definitions list, or one holding only nulls, yields an empty string.
        var ordered = (set.Definitions ?? Enumerable.Empty<ImportedFeatureDefinition>())
            .Where(d => d is not null)
            .OrderBy(d => d.Id, StringComparer.Ordinal)
            .Select(CanonicalizeDefinition);

        return string.Join(DefinitionSeparator, ordered);
    }

    private static string CanonicalizeDefinition(ImportedFeatureDefinition definition)
    {
        var sb = new StringBuilder();
        // JoinKind and Scale are written through their enum ToString, that is by member name, so
        // renaming an enum member changes the output.
        sb.Append("id=").Append(Escape(definition.Id)).Append(FieldSeparator)
          .Append("join=").Append(definition.JoinKind).Append(FieldSeparator)
          .Append("scale=").Append(definition.Scale).Append(FieldSeparator)
          .Append("injectionOnly=").Append(definition.InjectionOnly ? '1' : '0');
        return sb.ToString();
    }

    /// <summary>
    /// 区切り文字を含む Id でも別の定義集合と同じ文字列にならないようエスケープする。
    /// </summary>
    private static string Escape(string? value)
    {
        if (value is null) return "<null>";
        // The backslash is escaped first so the later escapes stay unambiguous: "a|b" becomes
        // "a\pb", while a literal "a\pb" becomes "a\\pb".
        return value.Replace("\\", "\\\\")
                    .Replace(FieldSeparator, "\\p")
                    .Replace(DefinitionSeparator, "\\n");
    }
}
