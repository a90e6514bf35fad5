/*
 * Checks imported-feature definitions in two situations. Validate examines one definition being
 * created or edited and collects every problem it finds. ValidateForGeneration checks each
 * configured definition, including injection-only ones, against the library by Id. Both return
 * message lists rather than throwing, and an empty list means success.
 */
using System.Text.RegularExpressions;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量定義の検証。
/// 作成時は1定義（Id/Name/結合キー/尺度、既存Idとの重複）を、生成時は設定の定義をライブラリ（ストア）の定義に照らして検査する。
/// </summary>
public class ImportedFeatureDefinitionValidator
{
    /// <summary>Idは英字またはアンダースコアで始まり、半角英数字とアンダースコアのみ（派生特徴量と同じ規則）</summary>
    private static readonly Regex IdPattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// This hint is appended to format errors in both methods.
    /// </summary>
    private const string IdFormatHint = "Idは英字またはアンダースコアで始まり、半角英数字とアンダースコアのみ使用できます。";

    /// <summary>
    /// 作成・編集中の定義を検証する。
    /// </summary>
    /// <param name="definition">検証する定義</param>
    /// <param name="knownIds">使用済みのId（派生特徴量・他の持込特徴量）。このIdとは重複できない</param>
    /// <returns>検証エラーメッセージの一覧（空ならエラーなし）</returns>
    public IReadOnlyList<string> Validate(ImportedFeatureDefinition definition, IReadOnlySet<string>? knownIds = null)
    {
        var errors = new List<string>();
        // A null definition yields this single message and nothing else is checked.
        if (definition is null)
        {
            errors.Add("定義がnullです。");
            return errors;
        }

        // A whitespace-only name is rejected here, while a whitespace-only Id passes the emptiness
        // check and then fails the pattern.
        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            errors.Add("名前を入力してください。");
        }

        if (string.IsNullOrEmpty(definition.Id))
        {
            errors.Add("Idを入力してください。");
        }
        else if (!IdPattern.IsMatch(definition.Id))
        {
            errors.Add($"Id '{definition.Id}' は不正な形式です。{IdFormatHint}");
        }
        else
        {
            // The duplicate and reserved-name checks run only on well-formed Ids; an Id that is
            // both taken and reserved gets both messages.
            if (knownIds is not null && knownIds.Contains(definition.Id))
            {
                errors.Add($"Id '{definition.Id}' は既に使われています。別のIdを指定してください。");
            }
            if (FeatureIdReservation.IsReserved(definition.Id))
            {
                errors.Add($"Id '{definition.Id}' は既存の項目名と衝突しています。別のIdを指定してください。");
            }
        }

        // IsDefined rejects values outside the declared members, such as an integer cast to the
        // enum.
        if (!Enum.IsDefined(definition.JoinKind))
        {
            errors.Add("結合キーの種類を選択してください。");
        }

        if (!Enum.IsDefined(definition.Scale))
        {
            errors.Add("尺度を選択してください。");
        }

        return errors;
    }

    /// <summary>
    /// データセット生成に使う持込特徴量定義を、ライブラリ（ストア）の定義に照らして検査する。
    /// 各定義はライブラリに存在し、結合キーの種類と尺度がライブラリと一致し、値が取り込まれている必要がある。
    /// </summary>
    /// <param name="configDefinitions">設定の持込特徴量定義（注入限定の定義を含む）</param>
    /// <param name="storeDefinitions">ライブラリの定義（Id → 定義）</param>
    /// <returns>検証エラーメッセージの一覧（空ならエラーなし）</returns>
    public IReadOnlyList<string> ValidateForGeneration(
        IReadOnlyList<ImportedFeatureDefinition> configDefinitions,
        IReadOnlyDictionary<string, ImportedFeatureDefinition> storeDefinitions)
    {
        var errors = new List<string>();
        // Null or empty input is not an error; there is simply nothing to check.
        if (configDefinitions is null || configDefinitions.Count == 0)
        {
            return errors;
        }

        // A null library is treated as empty, so every definition is then reported as missing.
        storeDefinitions ??= new Dictionary<string, ImportedFeatureDefinition>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var definition in configDefinitions)
        {
            // Later checks and messages need an Id, so this definition is skipped.
            if (definition is null || string.IsNullOrEmpty(definition.Id))
            {
                errors.Add("Idが指定されていない持込特徴量があります。");
                continue;
            }

            var label = string.IsNullOrWhiteSpace(definition.Name)
                ? definition.Id
                : $"{definition.Name} ({definition.Id})";

            // The first occurrence is validated fully; later ones are only reported as duplicates,
            // and Ids differing only in case count as distinct.
            if (!seenIds.Add(definition.Id))
            {
                errors.Add($"持込特徴量 '{label}' が重複しています。");
                continue;
            }

            // Format, reserved-name and lookup failures each stop the checks for that definition,
            // whereas the join-kind, scale and row-count checks below all run and can add several
            // messages.
            if (!IdPattern.IsMatch(definition.Id))
            {
                errors.Add($"持込特徴量 '{label}' のIdは不正な形式です。{IdFormatHint}");
                continue;
            }

            if (FeatureIdReservation.IsReserved(definition.Id))
            {
                errors.Add($"持込特徴量 '{label}' のIdは既存の項目名と衝突しています。");
                continue;
            }

            if (!storeDefinitions.TryGetValue(definition.Id, out var stored) || stored is null)
            {
                errors.Add($"持込特徴量 '{label}' がライブラリに見つかりません。削除された可能性があります。");
                continue;
            }

            if (stored.JoinKind != definition.JoinKind)
            {
                errors.Add($"持込特徴量 '{label}' の結合キーの種類がライブラリの定義と異なります。設定を作り直してください。");
            }

            if (stored.Scale != definition.Scale)
            {
                errors.Add($"持込特徴量 '{label}' の尺度がライブラリの定義と異なります。設定を作り直してください。");
            }

            // The library's row count decides whether values exist, not the count stored in the
            // configured copy.
            if (stored.RowCount <= 0)
            {
                errors.Add($"持込特徴量 '{label}' には値が取り込まれていません。CSVから値を投入してください。");
            }
        }

        return errors;
    }
}
