/*
 * Holds step three of the derived-feature wizard: the name, ID, description and output scale
 * attached to the block built in step two, plus validation. Name and scale are suggested from the
 * block, and the ID is derived from the name as a unique value. Three flags stop each suggestion
 * once the user edits that field, and SetProgrammatically marks the code's own assignments so they
 * do not set those flags. Every change ends in Revalidate, which merges the spec being built with
 * the other specs and updates ValidationErrors and IsValid.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// ウィザード ステップ3(名前・ID・尺度の確定+プレビュー)の ViewModel。
/// 名前はステップ2のブロック内容から提案し、ID は名前から導出する(利用者が手で編集したら以後は上書きしない)。
/// </summary>
public partial class FeatureWizardStep3ViewModel : ObservableObject
{
    private readonly FeatureSpecValidator _validator;
    private readonly IReadOnlyList<DerivedFeatureSpec> _otherSpecs;
    private readonly IReadOnlySet<string> _knownSourceKeys;
    private readonly IReadOnlyDictionary<string, string> _importedColumnNames;

    /// <summary>直近に組み込んだブロック(名前・ID・尺度を除く演算定義)。</summary>
    private DerivedFeatureSpec _blockSpec = new();

    /// <summary>利用者が名前を手で編集したら、ブロックからの名前提案を止める。</summary>
    private bool _nameManuallyEdited;

    /// <summary>利用者が ID を手で編集したら、名前からの ID 自動入力を止める。</summary>
    private bool _idManuallyEdited;

    /// <summary>利用者が尺度を選んだら、ブロックからの尺度提案を止める。</summary>
    private bool _scaleManuallyEdited;

    /// <summary>コードからの代入中は手動編集として扱わない。</summary>
    private bool _settingProgrammatically;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private ScaleType _outputScale = ScaleType.Ratio;

    [ObservableProperty]
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();

    public FeatureWizardStep3ViewModel(
        FeatureSpecValidator validator,
        FeaturePreviewViewModel preview,
        IReadOnlyList<DerivedFeatureSpec> otherSpecs,
        IReadOnlySet<string> knownSourceKeys,
        IReadOnlyDictionary<string, string>? importedColumnNames = null)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        Preview = preview ?? throw new ArgumentNullException(nameof(preview));
        _otherSpecs = otherSpecs ?? throw new ArgumentNullException(nameof(otherSpecs));
        _knownSourceKeys = knownSourceKeys ?? throw new ArgumentNullException(nameof(knownSourceKeys));
        _importedColumnNames = importedColumnNames ?? new Dictionary<string, string>();

        // Validation runs once at construction against the empty block, so ValidationErrors is
        // filled before the first edit.
        Revalidate();
    }

    /// <summary>ステップ2と共有するプレビュー。</summary>
    public FeaturePreviewViewModel Preview { get; }

    /// <summary>出力列の尺度の選択肢。</summary>
    public IReadOnlyList<LabeledValue<ScaleType>> OutputScaleChoices { get; } =
        DerivedFeatureLabels.GetOptions<ScaleType>(DerivedFeatureLabels.GetLabel);

    /// <summary>ブロック内容の要約(提案名と同じ組み立て)。</summary>
    public string BlockSummary => DerivedFeatureLabels.SuggestName(_blockSpec, _importedColumnNames);

    /// <summary>
    /// This is computed on read. OnValidationErrorsChanged raises its notification.
    /// </summary>
    public bool IsValid => ValidationErrors.Count == 0;

    /// <summary>
    /// 名前から ID を決定的に導出する。半角英数字以外は '_' にまとめ、小文字にする。
    /// 英数字が残らない名前(空・日本語のみなど)は空文字を返す。数字で始まる場合は "f_" を前置する。
    /// </summary>
    public static string SuggestId(string? name)
    {
        // Null, empty or whitespace-only names give an empty ID.
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(name.Length);
        var pendingSeparator = false;
        // For example, " Odds Ratio (3R)" becomes "odds_ratio_3r". The spaces and parentheses are
        // collapsed, the trailing ")" adds nothing, and the letters are lower-cased.
        foreach (var c in name.Trim())
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                // Runs of other characters become one underscore, and only between two kept
                // characters, so the result never starts or ends with '_'.
                if (pendingSeparator && sb.Length > 0)
                {
                    sb.Append('_');
                }
                pendingSeparator = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                pendingSeparator = true;
            }
        }

        // A name with no ASCII letters or digits, such as one written only in Japanese, ends here
        // as empty.
        if (sb.Length == 0)
        {
            return string.Empty;
        }

        // The Id pattern requires a letter or underscore first.
        if (char.IsAsciiDigit(sb[0]))
        {
            // For example, "3着率" keeps only "3" and becomes "f_3".
            sb.Insert(0, "f_");
        }
        return sb.ToString();
    }

    /// <summary>
    /// 編集対象の定義から名前・ID・説明・尺度を復元する。復元した値は手動編集済みとして扱い、以後は提案で上書きしない。
    /// </summary>
    public void LoadFromSpec(DerivedFeatureSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Name is assigned before Id. Name's change hook first writes a suggested ID, and the
        // spec's own Id then replaces it.
        SetProgrammatically(() =>
        {
            Name = spec.Name ?? string.Empty;
            Id = spec.Id ?? string.Empty;
            Description = spec.Description;
            OutputScale = spec.OutputScale;
        });
        // The flags are set after the assignments and stay set, so a later ApplyBlockSpec does not
        // overwrite the loaded values.
        _nameManuallyEdited = true;
        _idManuallyEdited = true;
        _scaleManuallyEdited = true;
        _blockSpec = spec;
        OnPropertyChanged(nameof(BlockSummary));
        Revalidate();
    }

    /// <summary>
    /// ステップ2のブロックを取り込む。名前・尺度は手で編集されていなければブロックから提案し直す。
    /// </summary>
    public void ApplyBlockSpec(DerivedFeatureSpec blockSpec)
    {
        ArgumentNullException.ThrowIfNull(blockSpec);
        // The block is stored first, so BlockSummary and the Revalidate call below both use the
        // new block.
        _blockSpec = blockSpec;
        OnPropertyChanged(nameof(BlockSummary));

        SetProgrammatically(() =>
        {
            if (!_nameManuallyEdited)
            {
                // Assigning Name here runs OnNameChanged, which may also suggest a new ID unless
                // the ID was edited by hand.
                Name = DerivedFeatureLabels.SuggestName(blockSpec, _importedColumnNames);
            }
            if (!_scaleManuallyEdited)
            {
                OutputScale = SuggestScale(blockSpec);
            }
        });
        Revalidate();
    }

    /// <summary>
    /// ブロックに名前・ID・説明・尺度を付けた保存用の定義を作る。
    /// </summary>
    public DerivedFeatureSpec BuildSpec(DerivedFeatureSpec blockSpec)
    {
        ArgumentNullException.ThrowIfNull(blockSpec);
        // Operator and parameters come from the block, and naming fields come from this view
        // model, trimmed. A whitespace-only description is stored as null.
        return new DerivedFeatureSpec
        {
            Id = (Id ?? string.Empty).Trim(),
            Name = (Name ?? string.Empty).Trim(),
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Operator = blockSpec.Operator,
            OutputScale = OutputScale,
            Window = blockSpec.Window,
            Ratio = blockSpec.Ratio,
            Rank = blockSpec.Rank,
            Aggregate = blockSpec.Aggregate,
            Change = blockSpec.Change,
            Arithmetic = blockSpec.Arithmetic,
        };
    }

    /// <summary>
    /// 順位そのもの(同値平均順位)は順序尺度、それ以外は比率尺度を提案する。
    /// </summary>
    private static ScaleType SuggestScale(DerivedFeatureSpec blockSpec)
        => blockSpec.Operator == DerivedFeatureOperator.Rank && blockSpec.Rank?.OutputKind == RankOutputKind.RawRank
            ? ScaleType.Ordinal
            : ScaleType.Ratio;

    partial void OnNameChanged(string value)
    {
        // Only assignments made outside SetProgrammatically count as manual edits.
        if (!_settingProgrammatically)
        {
            _nameManuallyEdited = true;
        }
        if (!_idManuallyEdited)
        {
            // The suggested ID is written through SetProgrammatically so that OnIdChanged does not
            // mark the ID as hand-edited.
            SetProgrammatically(() => Id = SuggestUniqueId(value));
        }
        Revalidate();
    }

    partial void OnIdChanged(string value)
    {
        if (!_settingProgrammatically)
        {
            // After a manual ID edit, later name changes no longer replace the ID.
            _idManuallyEdited = true;
        }
        Revalidate();
    }

    partial void OnDescriptionChanged(string? value) => Revalidate();

    partial void OnOutputScaleChanged(ScaleType value)
    {
        // Only a user-chosen scale stops later suggestions from ApplyBlockSpec.
        if (!_settingProgrammatically)
        {
            _scaleManuallyEdited = true;
        }
        Revalidate();
    }

    partial void OnValidationErrorsChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(IsValid));

    /// <summary>
    /// 名前から導出した ID が他の定義・持込特徴量と衝突すれば末尾に "_2", "_3", ... を付ける。
    /// 導出できなければ "derived_feature_N" の空きを使う。
    /// </summary>
    private string SuggestUniqueId(string? name)
    {
        // IDs of the other specs and of imported columns are treated alike, compared ordinally.
        // The set is rebuilt on every call.
        var taken = new HashSet<string>(_otherSpecs.Select(s => s.Id), StringComparer.Ordinal);
        taken.UnionWith(_importedColumnNames.Keys);

        var baseId = SuggestId(name);
        if (string.IsNullOrEmpty(baseId))
        {
            // The loop takes the first free number. For example, if derived_feature_1 is taken,
            // the result is derived_feature_2.
            for (var n = 1; ; n++)
            {
                var candidate = $"derived_feature_{n}";
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }

        if (!taken.Contains(baseId))
        {
            return baseId;
        }

        // For example, if "odds_ratio" and "odds_ratio_2" are both taken, the result is
        // "odds_ratio_3".
        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{baseId}_{suffix}";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    private void SetProgrammatically(Action set)
    {
        // The previous value is restored rather than false, because OnNameChanged nests a second
        // SetProgrammatically inside ApplyBlockSpec's. Resetting to false would end the outer
        // call's protection early.
        var previous = _settingProgrammatically;
        _settingProgrammatically = true;
        try { set(); }
        finally { _settingProgrammatically = previous; }
    }

    /// <summary>
    /// 保存する定義を他の定義と合わせて検証する。持込特徴量の ID との重複もエラーにする。
    /// </summary>
    private void Revalidate()
    {
        // The spec is built from the latest block with the current naming fields, then appended to
        // the other specs and checked as one set.
        var spec = BuildSpec(_blockSpec);
        var merged = _otherSpecs.ToList();
        merged.Add(spec);
        var errors = _validator.Validate(new FeatureSpecSet { Specs = merged }, _knownSourceKeys).ToList();

        // The clash with an imported column ID is checked separately from the validator and added
        // as an extra error.
        if (!string.IsNullOrEmpty(spec.Id) && _importedColumnNames.ContainsKey(spec.Id))
        {
            errors.Add($"Id '{spec.Id}' は持込特徴量の ID と重複しています。別のIdを指定してください。");
        }

        ValidationErrors = errors;
    }
}
