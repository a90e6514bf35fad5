/*
 * Checks derived feature specs in two stages that share the column helpers. Validate judges a spec
 * set on its own: Id format, duplicates and reserved names, a non-blank Name, exactly one block
 * matching Operator, value ranges, and that each referenced column is a known source key and not
 * another derived spec. ValidateForGeneration rechecks the set against a ModelConfig: which
 * columns carry values at generation time, whether past race data is enabled and deep enough, and
 * whether a referenced column is a post-race leak or missing from the catalog. Both collect all
 * messages rather than stopping at the first, except on null input or a granularity mismatch.
 */
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.FeatureList;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量スペックの検証。
/// 保存時は1スペック(レーン構成/Id/必須項目/参照)と、スペック間(Id重複・相互参照)を検査する。
/// 生成時はModelConfigの列構成・過去のレースの設定に照らして参照列を検査する。
/// </summary>
public class FeatureSpecValidator
{
    /// <summary>Idは英字またはアンダースコアで始まり、半角英数字とアンダースコアのみ</summary>
    private static readonly System.Text.RegularExpressions.Regex IdPattern =
        new("^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // 検証メッセージ中で各指定欄を示すラベル。
    private const string IdFormatHint = "Idは英字またはアンダースコアで始まり、半角英数字とアンダースコアのみ使用できます。";
    private const string FieldWindowSource = "集計対象の過去のレースの列";
    private const string FieldRatioNumerator = "分子の列";
    private const string FieldRatioDenominatorColumn = "分母の列";
    private const string FieldRankSource = "順位付けの対象列";
    private const string FieldAggregateSource = "集計対象の列";
    private const string FieldChangeCurrent = "現在値の列";
    private const string FieldChangePastBase = "比較対象の過去のレースの列";
    private const string FieldArithmeticLeft = "左辺の列";
    private const string FieldArithmeticRight = "右辺の列";

    /// <summary>
    /// スペック集合全体を検証する。
    /// </summary>
    /// <param name="set">検証対象のスペック集合</param>
    /// <param name="knownSourceKeys">参照可能な既知の列キー集合</param>
    /// <returns>検証エラーメッセージの一覧(空ならエラーなし)</returns>
    public IReadOnlyList<string> Validate(FeatureSpecSet set, IReadOnlySet<string> knownSourceKeys)
    {
        var errors = new List<string>();

        // A null set gives a single message and no further checks.
        if (set == null)
        {
            errors.Add("スペック集合がnullです。");
            return errors;
        }

        // A null key set is treated as empty, so every column reference that isn't a derived Id
        // then fails as unknown.
        knownSourceKeys ??= new HashSet<string>();
        var specs = set.Specs ?? [];

        // Built from all specs before the loop, so a reference to a spec listed later is caught as
        // well.
        var allDerivedIds = new HashSet<string>(
            specs.Select(s => s.Id).Where(id => !string.IsNullOrEmpty(id)));

        // Id重複検査用
        var seenIds = new HashSet<string>();

        foreach (var spec in specs)
        {
            // A whitespace-only Id gets the placeholder label, but only a null or empty Id is
            // reported as missing; a blank one fails the pattern check instead.
            var specLabel = string.IsNullOrWhiteSpace(spec.Id) ? "(Id未設定)" : spec.Id;

            // Id検証
            if (string.IsNullOrEmpty(spec.Id))
            {
                errors.Add("Idが指定されていません。");
            }
            else if (!IdPattern.IsMatch(spec.Id))
            {
                // Examples: '_rank1' and 'Odds2' pass the pattern, while '1st', 'a-b' and a blank
                // Id fail it.
                errors.Add($"Id '{spec.Id}' は不正な形式です。{IdFormatHint}");
            }
            else
            {
                // Only well-formed Ids enter the duplicate set; three specs sharing one Id produce
                // two duplicate messages.
                if (!seenIds.Add(spec.Id))
                {
                    errors.Add($"Id '{spec.Id}' が重複しています。");
                }
                if (FeatureIdReservation.IsReserved(spec.Id))
                {
                    errors.Add($"Id '{spec.Id}' は既存の項目名と衝突しています。別のIdを指定してください。");
                }
            }

            // Name検証
            if (string.IsNullOrWhiteSpace(spec.Name))
            {
                errors.Add($"'{specLabel}': Nameが指定されていません。");
            }

            // レーン検証: 非nullブロックがちょうど1つ、かつ Operator に対応するブロックが非null
            var blockCount = CountNonNullBlocks(spec);
            // A spec with both Window and Ratio set counts 2 and fails here; the operator match is
            // checked only when the count is exactly 1.
            if (blockCount != 1)
            {
                errors.Add($"選択したブロックの種類に対応する設定は1つだけ指定してください(現在 {blockCount} 個設定されています)。");
            }
            else if (!IsBlockMatchingOperator(spec))
            {
                errors.Add($"'{DerivedFeatureLabels.GetLabel(spec.Operator)}' に必要な設定が入力されていません。");
            }

            // 各ブロックの入力値検証・参照検証(null でないブロックのみ)
            if (spec.Window != null)
            {
                // These block checks run whatever the count check found, so a spec with two blocks
                // gets messages for both.
                ValidateWindow(spec.Window, allDerivedIds, knownSourceKeys, errors);
            }
            if (spec.Ratio != null)
            {
                ValidateRatio(spec.Ratio, allDerivedIds, knownSourceKeys, errors);
            }
            if (spec.Rank != null)
            {
                ValidateSingleColumnBlock(FieldRankSource, spec.Rank.SourceColumnKey, allDerivedIds, knownSourceKeys, errors);
            }
            if (spec.Aggregate != null)
            {
                ValidateSingleColumnBlock(FieldAggregateSource, spec.Aggregate.SourceColumnKey, allDerivedIds, knownSourceKeys, errors);
                ValidateRaceAggregateReducer(spec.Aggregate.Reducer, errors);
            }
            if (spec.Change != null)
            {
                ValidateChange(spec.Change, allDerivedIds, knownSourceKeys, errors);
            }
            if (spec.Arithmetic != null)
            {
                ValidateArithmetic(spec.Arithmetic, allDerivedIds, knownSourceKeys, errors);
            }
        }

        return errors;
    }

    /// <summary>
    /// レース内の集計(比率の分母)・Aggregate で直近値・トレンドは使えない。
    /// レース内の他の馬の値には並び順の意味がないため。
    /// </summary>
    private static void ValidateRaceAggregateReducer(ReducerKind reducer, List<string> errors)
    {
        // Shared by Aggregate and by a Ratio whose denominator is a race aggregate.
        if (reducer == ReducerKind.Last || reducer == ReducerKind.Slope)
        {
            errors.Add("レース内の集計や比率の分母では「直近値」「傾き(トレンド)」は使用できません(同じレース内の他の馬の値には並び順の意味がないため)。");
        }
    }

    /// <summary>
    /// データセット生成に使うModelConfig(Columns/ImportedFeatures/PastRace)に照らして、
    /// 派生特徴量が参照する列を検査する。予約済みIdと衝突するスペックもエラーにする。
    /// </summary>
    public IReadOnlyList<string> ValidateForGeneration(
        FeatureSpecSet set,
        ModelConfig.Models.ModelConfig config,
        IReadOnlySet<string>? additionalImportedIds = null)
    {
        var errors = new List<string>();

        if (set == null)
        {
            errors.Add("スペック集合がnullです。");
            return errors;
        }
        if (config == null)
        {
            errors.Add("ModelConfigがnullです。");
            return errors;
        }

        var specs = set.Specs ?? [];

        // Reserved Ids are reported before the granularity check, so they still appear when the
        // config is not at Horse granularity.
        foreach (var spec in specs.Where(s => FeatureIdReservation.IsReserved(s.Id)))
        {
            errors.Add($"Id '{spec.Id}' は既存の項目名と衝突しています。別のIdを指定してください。");
        }

        // An empty spec set passes at any granularity; otherwise a non-Horse config ends the
        // checks here.
        if (specs.Any() && config.DataGranularity != DataGranularity.Horse)
        {
            errors.Add("派生特徴量は馬粒度(Horse)のみ対応しています。");
            return errors;
        }

        // 生成時に値が取れる既知の列。
        var knownColumns = new HashSet<string>(
            (config.Columns?.AnalysisData ?? []) !);
        // Known columns combine analysis data, identifiers, the config's imported feature ids and
        // additionalImportedIds.
        foreach (var id in config.Columns?.Identifiers ?? [])
        {
            knownColumns.Add(id);
        }

        var importedIds = new HashSet<string>(
            config.ImportedFeatures?.Definitions?.Select(d => d.Id) ?? []);
        additionalImportedIds?.ToList().ForEach(i => importedIds.Add(i));
        foreach (var id in importedIds)
        {
            knownColumns.Add(id);
        }

        // Past race settings as adjusted for this spec set; when the result is null, past race
        // data counts as disabled, with depth 0 and no selected columns.
        var effectivePastRace = DerivedFeaturePastRaceProvisioning.ComputeEffective(config.PastRace, set, importedIds);
        var pastRaceEnabled = effectivePastRace?.Enabled ?? false;
        var pastRaceCount = effectivePastRace?.PastRaceCount ?? 0;
        var selectedPastColumns = new HashSet<string>(effectivePastRace?.SelectedColumnKeys ?? []);

        foreach (var spec in specs)
        {
            if (spec.Window != null)
            {
                ValidateWindowForGeneration(spec.Window, pastRaceEnabled, pastRaceCount, selectedPastColumns, importedIds, errors);
            }

            if (spec.Ratio != null)
            {
                ValidateGenerationSource(FieldRatioNumerator, spec.Ratio.NumeratorColumnKey, knownColumns, errors, importedIds);
                // A race-aggregate denominator leaves this key null, so only a column denominator
                // is checked.
                if (spec.Ratio.DenominatorColumnKey != null)
                {
                    ValidateGenerationSource(FieldRatioDenominatorColumn, spec.Ratio.DenominatorColumnKey, knownColumns, errors, importedIds);
                }
            }

            if (spec.Rank != null)
            {
                ValidateGenerationSource(FieldRankSource, spec.Rank.SourceColumnKey, knownColumns, errors, importedIds);
            }

            if (spec.Aggregate != null)
            {
                // The reducer is not rechecked here; Validate covers it.
                ValidateGenerationSource(FieldAggregateSource, spec.Aggregate.SourceColumnKey, knownColumns, errors, importedIds);
            }

            if (spec.Change != null)
            {
                ValidateChangeForGeneration(spec.Change, pastRaceEnabled, pastRaceCount, selectedPastColumns, knownColumns, importedIds, errors);
            }

            if (spec.Arithmetic != null)
            {
                ValidateGenerationSource(FieldArithmeticLeft, spec.Arithmetic.LeftColumnKey, knownColumns, errors, importedIds);
                ValidateGenerationSource(FieldArithmeticRight, spec.Arithmetic.RightColumnKey, knownColumns, errors, importedIds);
            }
        }

        return errors;
    }

    /// <summary>
    /// Past race rules apply only when enabled: the depth from GetEffectiveWindowSize must not
    /// exceed PastRaceCount, and a non-imported past base key must be a known and selected past
    /// race column. The current column is checked in every case.
    /// </summary>
    private static void ValidateChangeForGeneration(ChangeBlockConfig change, bool pastRaceEnabled, int pastRaceCount, ISet<string> selectedPastColumns, ISet<string> knownColumns, ISet<string> importedIds, List<string> errors)
    {
        if (!pastRaceEnabled)
        {
            errors.Add($"'{DerivedFeatureLabels.GetLabel(DerivedFeatureOperator.Change)}'を使用するには、過去のレースのデータを有効にしてください。");
        }
        else
        {
            var windowSize = change.GetEffectiveWindowSize();
            if (windowSize > pastRaceCount)
            {
                errors.Add($"遡り範囲({windowSize})が設定されている過去のレース数({pastRaceCount})を超えています。");
            }
            // インポート特徴量は過去のレースの列としての検査の対象外。
            var isImportedPastBase = !string.IsNullOrEmpty(change.PastBaseKey)
                && importedIds.Contains(change.PastBaseKey);
            // An imported past base key skips both past race column checks.
            if (!isImportedPastBase)
            {
                if (!string.IsNullOrEmpty(change.PastBaseKey) && !PastRaceColumnKeys.AllKeys.Contains(change.PastBaseKey))
                {
                    errors.Add($"比較対象の過去のレースの列 '{DerivedFeatureLabels.ToColumnDisplay(change.PastBaseKey!)}' は認識できない列です。");
                }
                if (!string.IsNullOrEmpty(change.PastBaseKey) && !selectedPastColumns.Contains(change.PastBaseKey))
                {
                    errors.Add($"比較対象の過去のレースの列 '{DerivedFeatureLabels.ToColumnDisplay(change.PastBaseKey!)}' は過去のレースのデータの対象列として選択されていません。");
                }
            }
        }
        ValidateGenerationSource(FieldChangeCurrent, change.CurrentColumnKey, knownColumns, errors, importedIds);
    }

    /// <summary>
    /// Unlike Change, a disabled past race setting ends the check here with one message. Example:
    /// WindowSize 3 with PastRaceCount 2 adds the depth error.
    /// </summary>
    private static void ValidateWindowForGeneration(WindowBlockConfig window, bool pastRaceEnabled, int pastRaceCount, ISet<string> selectedPastColumns, ISet<string> importedIds, List<string> errors)
    {
        if (!pastRaceEnabled)
        {
            errors.Add($"'{DerivedFeatureLabels.GetLabel(DerivedFeatureOperator.Window)}'を使用するには、過去のレースのデータを有効にしてください。");
            return;
        }

        if (window.WindowSize > pastRaceCount)
        {
            errors.Add($"窓幅({window.WindowSize})が設定されている過去のレース数({pastRaceCount})を超えています。");
        }

        // An imported source skips the column checks, but its depth has already been checked.
        if (!string.IsNullOrEmpty(window.SourceColumnKey) && importedIds.Contains(window.SourceColumnKey))
        {
            return;
        }

        var pastRaceColumnSupported = PastRaceColumnKeys.AllKeys.Contains(window.SourceColumnKey!);
        if (!string.IsNullOrEmpty(window.SourceColumnKey) && !pastRaceColumnSupported)
        {
            errors.Add($"集計対象の過去のレースの列 '{DerivedFeatureLabels.ToColumnDisplay(window.SourceColumnKey!)}' は認識できない列です。");
        }
        if (!string.IsNullOrEmpty(window.SourceColumnKey) && !selectedPastColumns.Contains(window.SourceColumnKey))
        {
            errors.Add($"集計対象の過去のレースの列 '{DerivedFeatureLabels.ToColumnDisplay(window.SourceColumnKey!)}' は過去のレースのデータの対象列として選択されていません。");
        }
    }

    /// <summary>
    /// 派生特徴量から参照できないレース後確定列かどうかを判定する。
    /// カタログ上 IsPostRace の列が対象で、オッズ列と人気(Ninki)は除く。
    /// </summary>
    public static bool IsPostRaceLeakColumn(string? columnKey)
    {
        // Keys missing from FeatureCatalog count as no leak; ValidateGenerationSource reports them
        // separately.
        if (string.IsNullOrEmpty(columnKey))
            return false;
        // True only for a catalog entry marked post-race that is not an odds column and whose key
        // is not Ninki.
        return FeatureCatalog.Definitions.TryGetValue(columnKey, out var spec) && spec.IsPostRace && !spec.IsOdds && columnKey != "Ninki";
    }

    /// <summary>
    /// 派生特徴量から参照する列(生成時)を検証する。検証するもの:
    /// - レース後確定列の参照不許可
    /// - 特徴量セットで使う列(knownColumns)に含まれない列の参照不許可
    /// - インポート特徴量以外でカタログに定義のない列(推論時に値を取得できない列)の参照不許可
    /// </summary>
    private static void ValidateGenerationSource(string fieldLabel, string? columnKey, ISet<string> knownColumns, List<string> errors, ISet<string>? importedIds = null)
    {
        // The three checks below are independent, so one column can collect up to three messages.
        if (string.IsNullOrEmpty(columnKey))
            return;

        var isImported = importedIds != null && importedIds.Contains(columnKey);

        // 画面上の列表示名を引用してエラー文を構成する。
        var columnDisplay = DerivedFeatureLabels.ToColumnDisplay(columnKey);

        if (IsPostRaceLeakColumn(columnKey))
        {
            errors.Add($"{fieldLabel}に指定されている列 '{columnDisplay}' はレース後確定列(未来情報)のため使用できません。");
        }

        // ValidateForGeneration adds imported ids to knownColumns, so imported keys pass this
        // check there.
        if (!knownColumns.Contains(columnKey))
        {
            errors.Add($"{fieldLabel}に指定されている列 '{columnDisplay}' はこの特徴量セットで使う列として選択されていません。");
        }

        // Imported features are exempt only from the catalog lookup.
        if (!isImported && !FeatureCatalog.Definitions.ContainsKey(columnKey))
        {
            errors.Add($"{fieldLabel}に指定されている列 '{columnDisplay}' は推論時に値を取得できない列です。");
        }
    }

    #region レーン検査

    /// <summary>非nullのブロックの数</summary>
    private static int CountNonNullBlocks(DerivedFeatureSpec spec)
    {
        // Counts every block regardless of Operator; Validate requires the result to be exactly 1.
        var count = 0;
        if (spec.Window != null) count++;
        if (spec.Ratio != null) count++;
        if (spec.Rank != null) count++;
        if (spec.Aggregate != null) count++;
        if (spec.Change != null) count++;
        if (spec.Arithmetic != null) count++;
        return count;
    }

    /// <summary>Operator に対応するブロックが非null か</summary>
    private static bool IsBlockMatchingOperator(DerivedFeatureSpec spec)
    {
        // An Operator value outside these six cases returns false.
        return spec.Operator switch
        {
            DerivedFeatureOperator.Window => spec.Window != null,
            DerivedFeatureOperator.Ratio => spec.Ratio != null,
            DerivedFeatureOperator.Rank => spec.Rank != null,
            DerivedFeatureOperator.Aggregate => spec.Aggregate != null,
            DerivedFeatureOperator.Change => spec.Change != null,
            DerivedFeatureOperator.Arithmetic => spec.Arithmetic != null,
            _ => false,
        };
    }

    #endregion

    #region 入力値検査

    private static void ValidateWindow(
        WindowBlockConfig window,
        ISet<string> allDerivedIds,
        IReadOnlySet<string> knownSourceKeys,
        List<string> errors)
    {
        // Inclusive range 1 to 5, so 0 and 6 are both rejected.
        if (window.WindowSize < 1 || window.WindowSize > 5)
        {
            errors.Add($"窓幅は1〜5の範囲で指定してください(現在値: {window.WindowSize})。");
        }

        ValidateSingleColumnBlock(FieldWindowSource, window.SourceColumnKey, allDerivedIds, knownSourceKeys, errors);
    }

    private static void ValidateRatio(
        RatioBlockConfig ratio,
        ISet<string> allDerivedIds,
        IReadOnlySet<string> knownSourceKeys,
        List<string> errors)
    {
        ValidateSingleColumnBlock(FieldRatioNumerator, ratio.NumeratorColumnKey, allDerivedIds, knownSourceKeys, errors);

        // The denominator needs exactly one of a column or a race aggregate; testing the two flags
        // for equality catches both neither and both.
        var hasColumn = !string.IsNullOrEmpty(ratio.DenominatorColumnKey);
        var hasAggregate = ratio.DenominatorRaceAggregate != null;
        if (hasColumn == hasAggregate)
        {
            errors.Add("比率の分母は「別の列」または「レース内の集計」のどちらか一方を指定してください。");
            // Returning here leaves the denominator column and its reducer unchecked.
            return;
        }

        if (hasColumn)
        {
            ValidateSingleColumnBlock(FieldRatioDenominatorColumn, ratio.DenominatorColumnKey, allDerivedIds, knownSourceKeys, errors);

            // Compared only when the numerator is set, so an empty numerator already reported
            // above doesn't also trigger this message.
            if (!string.IsNullOrEmpty(ratio.NumeratorColumnKey) &&
                ratio.NumeratorColumnKey == ratio.DenominatorColumnKey)
            {
                errors.Add("分子と分母に同じ列は指定できません。");
            }
        }
        else
        {
            // hasAggregate is true on this branch, so Value is present.
            ValidateRaceAggregateReducer(ratio.DenominatorRaceAggregate!.Value, errors);
        }
    }

    private static void ValidateChange(
        ChangeBlockConfig change,
        ISet<string> allDerivedIds,
        IReadOnlySet<string> knownSourceKeys,
        List<string> errors)
    {
        var windowSize = change.GetEffectiveWindowSize();
        // The range applies to the effective size from GetEffectiveWindowSize.
        if (windowSize < 1 || windowSize > 5)
        {
            errors.Add($"遡り範囲は1〜5の範囲で指定してください(現在値: {change.WindowSize})。");
        }

        ValidateSingleColumnBlock(FieldChangeCurrent, change.CurrentColumnKey, allDerivedIds, knownSourceKeys, errors);
        // The past base key goes through the same known-key check as the current column.
        ValidateSingleColumnBlock(FieldChangePastBase, change.PastBaseKey, allDerivedIds, knownSourceKeys, errors);
    }

    private static void ValidateArithmetic(
        ArithmeticBlockConfig arithmetic,
        ISet<string> allDerivedIds,
        IReadOnlySet<string> knownSourceKeys,
        List<string> errors)
    {
        ValidateSingleColumnBlock(FieldArithmeticLeft, arithmetic.LeftColumnKey, allDerivedIds, knownSourceKeys, errors);
        ValidateSingleColumnBlock(FieldArithmeticRight, arithmetic.RightColumnKey, allDerivedIds, knownSourceKeys, errors);

        // Skipped when the left side is empty, which is reported above already.
        if (!string.IsNullOrEmpty(arithmetic.LeftColumnKey) &&
            arithmetic.LeftColumnKey == arithmetic.RightColumnKey)
        {
            errors.Add("左辺と右辺に同じ列は指定できません。");
        }
    }

    /// <summary>
    /// 単独の列スロットの検査: 未選択、他の派生特徴量の参照、既知の列に存在しない列を拒否する。
    /// </summary>
    private static void ValidateSingleColumnBlock(
        string fieldLabel,
        string? columnKey,
        ISet<string> allDerivedIds,
        IReadOnlySet<string> knownSourceKeys,
        List<string> errors)
    {
        // An empty key gives one message and stops. Otherwise a derived Id is reported as a
        // cross-reference ahead of the unknown-key message, so at most one message is added.
        if (string.IsNullOrEmpty(columnKey))
        {
            errors.Add($"{fieldLabel}を選択してください。");
            return;
        }

        if (allDerivedIds.Contains(columnKey))
        {
            errors.Add($"{fieldLabel}に指定されている列 '{DerivedFeatureLabels.ToColumnDisplay(columnKey)}' は他の派生特徴量です(派生特徴量の相互参照はサポートされていません)。");
        }
        else if (!knownSourceKeys.Contains(columnKey))
        {
            errors.Add($"{fieldLabel}に指定されている列 '{DerivedFeatureLabels.ToColumnDisplay(columnKey)}' は既知の列に存在しません。");
        }
    }

    #endregion
}
