/*
 * Keeps the input fields for all six kinds of derived-feature blocks at once, and Operator chooses
 * which one BuildBlockSpec turns into a spec. Each generated property-change hook calls
 * Revalidate. Revalidate builds the draft block, tags it with the placeholder ID and name, and
 * validates it together with the other specs. It then refreshes the post-race warning and, when
 * the result is valid and no load is running, asks the preview for an automatic refresh.
 * LoadFromSpec fills every block while preview is held back, then revalidates once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// ウィザード ステップ2(演算ブロック+ライブプレビュー)の ViewModel。
/// ListView/ListBox の ItemsSource には ObservableCollection を直接バインドします。
/// </summary>
public partial class FeatureWizardStep2ViewModel : ObservableObject
{
    /// <summary>
    /// The draft block gets this fixed ID so the validator sees a complete spec; Revalidate drops
    /// any spec in _otherSpecs with the same ID, so the draft is never counted twice.
    /// </summary>
    private const string PlaceholderId = "__wizard_step2_draft__";
    private const string PlaceholderName = "wizard_step2_draft";

    /// <summary>
    /// Used only by Revalidate, which passes it the merged spec set and _knownSourceKeys unchanged.
    /// </summary>
    private readonly FeatureSpecValidator _validator;
    /// <summary>
    /// Every spec here except one with the placeholder ID is validated next to the draft on each
    /// change.
    /// </summary>
    private readonly IReadOnlyList<DerivedFeatureSpec> _otherSpecs;
    private readonly IReadOnlySet<string> _knownSourceKeys;

    /// <summary>
    /// Starts at the enum's default value; changing it re-raises the six Is...Block flags and
    /// revalidates.
    /// </summary>
    [ObservableProperty]
    private DerivedFeatureOperator _operator;

    // 窓の参照系
    [ObservableProperty]
    private string _windowSourceColumnKey = string.Empty;
    /// <summary>
    /// No range is enforced here; whatever the view writes is copied into the spec and judged only
    /// by the validator.
    /// </summary>
    [ObservableProperty]
    private int _windowSize = 3;
    [ObservableProperty]
    private ReducerKind _windowReducer;
    [ObservableProperty]
    private WindowMissingPolicy _windowMissingPolicy;

    // 比率
    [ObservableProperty]
    private string _ratioNumeratorColumnKey = string.Empty;
    /// <summary>true=出走その場の集計値(列キー空)、false=過去走の列。</summary>
    [ObservableProperty]
    private bool _isRatioDenominatorRaceAggregateMode;
    /// <summary>
    /// Set around writes that one denominator handler makes to the other denominator property, so
    /// the second handler does not clear fields in return.
    /// </summary>
    private bool _suppressRatioDenominatorSync;
    [ObservableProperty]
    private string? _ratioDenominatorColumnKey;
    [ObservableProperty]
    private ReducerKind? _ratioDenominatorRaceAggregate;
    [ObservableProperty]
    private ZeroDenominatorPolicy _ratioZeroDenominatorPolicy;

    // 順位
    [ObservableProperty]
    private string _rankSourceColumnKey = string.Empty;
    [ObservableProperty]
    private bool _rankAscending = true;
    [ObservableProperty]
    private RankOutputKind _selectedRankOutputKind;

    // その場の集計
    [ObservableProperty]
    private string _aggregateSourceColumnKey = string.Empty;
    [ObservableProperty]
    private ReducerKind _aggregateReducer;

    // 過去走からの変化
    [ObservableProperty]
    private string _changeCurrentColumnKey = string.Empty;
    [ObservableProperty]
    private string _changePastBaseKey = string.Empty;
    [ObservableProperty]
    private ChangeComparisonKind _changeComparison;
    /// <summary>
    /// Copied into the spec for every comparison kind, even though the view only lets it be edited
    /// for FirstValue.
    /// </summary>
    [ObservableProperty]
    private int _changeWindowSize = 3;

    // 割り算・引き算
    [ObservableProperty]
    private string _arithmeticLeftColumnKey = string.Empty;
    [ObservableProperty]
    private string _arithmeticRightColumnKey = string.Empty;
    [ObservableProperty]
    private ArithmeticKind _arithmeticOperation;

    /// <summary>
    /// Replaced as a whole by each Revalidate; IsValid is derived from its count.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();

    // レース後に確定する列を入力に使っている場合の警告。学習データ生成時に初めてエラーに
    // なるため、入力の時点で早めに知らせる。保存はブロックしない。
    [ObservableProperty]
    private string? _postRaceWarning;

    /// <summary>
    /// True only inside LoadFromSpec; Revalidate checks it so that the many property writes there
    /// do not each trigger a preview.
    /// </summary>
    private bool _isLoadingFromSpec;

    /// <summary>
    /// Null validator, preview, other specs or source keys throw; null column lists are accepted
    /// and become empty collections.
    /// </summary>
    public FeatureWizardStep2ViewModel(
        FeatureSpecValidator validator,
        FeaturePreviewViewModel preview,
        IReadOnlyList<ColumnInfo> currentRaceColumns,
        IReadOnlyList<PastRaceColumnDefinition> pastRaceColumns,
        IReadOnlyList<DerivedFeatureSpec> otherSpecs,
        IReadOnlySet<string> knownSourceKeys)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        Preview = preview ?? throw new ArgumentNullException(nameof(preview));
        _otherSpecs = otherSpecs ?? throw new ArgumentNullException(nameof(otherSpecs));
        _knownSourceKeys = knownSourceKeys ?? throw new ArgumentNullException(nameof(knownSourceKeys));

        CurrentRaceColumns =
            new ObservableCollection<ColumnInfo>(currentRaceColumns ?? Array.Empty<ColumnInfo>());
        PastRaceColumns =
            new ObservableCollection<PastRaceColumnDefinition>(
                pastRaceColumns ?? Array.Empty<PastRaceColumnDefinition>());

        // Validates the default inputs right away, so ValidationErrors is filled before the first
        // edit; if the defaults pass, this already requests a preview.
        Revalidate();
    }

    public FeaturePreviewViewModel Preview { get; }

    public ObservableCollection<ColumnInfo> CurrentRaceColumns { get; }

    public ObservableCollection<PastRaceColumnDefinition> PastRaceColumns { get; }

    public IReadOnlyList<LabeledValue<ReducerKind>> WindowReducerChoices { get; } =
        DerivedFeatureLabels.GetOptions<ReducerKind>(DerivedFeatureLabels.GetLabel);

    /// <summary>出走その場の集計で使える集計方法(Last と Slope を除く)。</summary>
    public IReadOnlyList<LabeledValue<ReducerKind>> RaceAggregateReducerChoices { get; } =
        DerivedFeatureLabels.GetOptions<ReducerKind>(DerivedFeatureLabels.GetLabel)
            .Where(o => o.Value != ReducerKind.Last && o.Value != ReducerKind.Slope)
            .ToList();

    public IReadOnlyList<LabeledValue<WindowMissingPolicy>> WindowMissingPolicyChoices { get; } =
        DerivedFeatureLabels.GetOptions<WindowMissingPolicy>(DerivedFeatureLabels.GetLabel);

    public IReadOnlyList<LabeledValue<ZeroDenominatorPolicy>> ZeroDenominatorPolicyChoices { get; } =
        DerivedFeatureLabels.GetOptions<ZeroDenominatorPolicy>(DerivedFeatureLabels.GetLabel);

    public IReadOnlyList<LabeledValue<RankOutputKind>> RankOutputKindChoices { get; } =
        DerivedFeatureLabels.GetOptions<RankOutputKind>(DerivedFeatureLabels.GetLabel);

    public IReadOnlyList<LabeledValue<ChangeComparisonKind>> ChangeComparisonChoices { get; } =
        DerivedFeatureLabels.GetOptions<ChangeComparisonKind>(DerivedFeatureLabels.GetLabel);

    public IReadOnlyList<LabeledValue<ArithmeticKind>> ArithmeticOperationChoices { get; } =
        DerivedFeatureLabels.GetOptions<ArithmeticKind>(DerivedFeatureLabels.GetLabel);

    public bool IsWindowBlock => Operator == DerivedFeatureOperator.Window;

    public bool IsRatioBlock => Operator == DerivedFeatureOperator.Ratio;

    public bool IsRankBlock => Operator == DerivedFeatureOperator.Rank;

    public bool IsAggregateBlock => Operator == DerivedFeatureOperator.Aggregate;

    public bool IsChangeBlock => Operator == DerivedFeatureOperator.Change;

    public bool IsArithmeticBlock => Operator == DerivedFeatureOperator.Arithmetic;

    /// <summary>分母モードの RadioButton 用(IsRatioDenominatorRaceAggregateMode の反転)。</summary>
    public bool IsRatioDenominatorColumnMode
    {
        // The setter stores the inverse; this property's change notification is raised in
        // OnIsRatioDenominatorRaceAggregateModeChanged, not here.
        get => !IsRatioDenominatorRaceAggregateMode;
        set => IsRatioDenominatorRaceAggregateMode = !value;
    }

    /// <summary>比較方法が FirstValue のときだけ幅欄を編集可能にする。</summary>
    public bool IsChangeWindowSizeEditable => ChangeComparison == ChangeComparisonKind.FirstValue;

    public bool IsValid => ValidationErrors.Count == 0;

    /// <summary>今の入力から組んだ演算ブロックの定義。名前・ID は設定しない。</summary>
    public DerivedFeatureSpec BuildBlockSpec()
    {
        // Only the config for the current Operator is filled in; the other block properties stay
        // at the new spec's defaults, and Id and Name are left for the caller.
        var spec = new DerivedFeatureSpec { Operator = Operator };
        switch (Operator)
        {
            case DerivedFeatureOperator.Window:
                spec.Window = new WindowBlockConfig
                {
                    SourceColumnKey = WindowSourceColumnKey ?? string.Empty,
                    WindowSize = WindowSize,
                    Reducer = WindowReducer,
                    MissingPolicy = WindowMissingPolicy,
                };
                break;
            case DerivedFeatureOperator.Ratio:
                spec.Ratio = new RatioBlockConfig
                {
                    NumeratorColumnKey = RatioNumeratorColumnKey ?? string.Empty,
                    DenominatorColumnKey = string.IsNullOrEmpty(RatioDenominatorColumnKey) ? null : RatioDenominatorColumnKey,
                    DenominatorRaceAggregate = RatioDenominatorRaceAggregate,
                    ZeroDenominatorPolicy = RatioZeroDenominatorPolicy,
                };
                break;
            case DerivedFeatureOperator.Rank:
                spec.Rank = new RankBlockConfig
                {
                    SourceColumnKey = RankSourceColumnKey ?? string.Empty,
                    Ascending = RankAscending,
                    OutputKind = SelectedRankOutputKind,
                };
                break;
            case DerivedFeatureOperator.Aggregate:
                spec.Aggregate = new AggregateBlockConfig
                {
                    SourceColumnKey = AggregateSourceColumnKey ?? string.Empty,
                    Reducer = AggregateReducer,
                };
                break;
            case DerivedFeatureOperator.Change:
                spec.Change = new ChangeBlockConfig
                {
                    CurrentColumnKey = ChangeCurrentColumnKey ?? string.Empty,
                    PastBaseKey = ChangePastBaseKey ?? string.Empty,
                    Comparison = ChangeComparison,
                    WindowSize = ChangeWindowSize,
                };
                break;
            case DerivedFeatureOperator.Arithmetic:
                spec.Arithmetic = new ArithmeticBlockConfig
                {
                    LeftColumnKey = ArithmeticLeftColumnKey ?? string.Empty,
                    RightColumnKey = ArithmeticRightColumnKey ?? string.Empty,
                    Operation = ArithmeticOperation,
                };
                break;
        }
        return spec;
    }

    /// <summary>定義から各演算ブロックの入力欄を復元する。演算種類は変更しない。
    /// 読み込み中は自動プレビューを行わず、最後にまとめて再判定する。</summary>
    public void LoadFromSpec(DerivedFeatureSpec spec)
    {
        _isLoadingFromSpec = true;
        try
        {
            // A missing block config is replaced by a fresh default, so fields of blocks absent
            // from the spec are reset instead of keeping earlier input.
            var window = spec.Window ?? new WindowBlockConfig();
            WindowSourceColumnKey = window.SourceColumnKey;
            WindowSize = window.WindowSize;
            WindowReducer = window.Reducer;
            WindowMissingPolicy = window.MissingPolicy;

            var ratio = spec.Ratio ?? new RatioBlockConfig();
            RatioNumeratorColumnKey = ratio.NumeratorColumnKey;
            // Suppression lets both denominator fields be restored without either handler clearing
            // the other while they are written.
            _suppressRatioDenominatorSync = true;
            RatioDenominatorColumnKey = ratio.DenominatorColumnKey;
            RatioDenominatorRaceAggregate = ratio.DenominatorRaceAggregate;
            _suppressRatioDenominatorSync = false;
            // The mode follows whether an aggregate is present; its handler runs only if the mode
            // actually changes, and then it clears the opposite denominator field.
            IsRatioDenominatorRaceAggregateMode = ratio.DenominatorRaceAggregate is not null;
            RatioZeroDenominatorPolicy = ratio.ZeroDenominatorPolicy;

            var rank = spec.Rank ?? new RankBlockConfig();
            RankSourceColumnKey = rank.SourceColumnKey;
            RankAscending = rank.Ascending;
            SelectedRankOutputKind = rank.OutputKind;

            var aggregate = spec.Aggregate ?? new AggregateBlockConfig();
            AggregateSourceColumnKey = aggregate.SourceColumnKey;
            AggregateReducer = aggregate.Reducer;

            var change = spec.Change ?? new ChangeBlockConfig();
            ChangeCurrentColumnKey = change.CurrentColumnKey;
            ChangePastBaseKey = change.PastBaseKey;
            ChangeComparison = change.Comparison;
            ChangeWindowSize = change.WindowSize;

            var arithmetic = spec.Arithmetic ?? new ArithmeticBlockConfig();
            ArithmeticLeftColumnKey = arithmetic.LeftColumnKey;
            ArithmeticRightColumnKey = arithmetic.RightColumnKey;
            ArithmeticOperation = arithmetic.Operation;
        }
        finally
        {
            // Cleared in finally so that a failed load does not leave automatic preview switched
            // off.
            _isLoadingFromSpec = false;
        }
        // One validation for the whole load; since the flag is already clear, a valid loaded spec
        // also requests a preview here.
        Revalidate();
    }

    /// <summary>
    /// The view shows the block whose Is...Block flag is true, so all six are re-raised on each
    /// switch.
    /// </summary>
    partial void OnOperatorChanged(DerivedFeatureOperator value)
    {
        OnPropertyChanged(nameof(IsWindowBlock));
        OnPropertyChanged(nameof(IsRatioBlock));
        OnPropertyChanged(nameof(IsRankBlock));
        OnPropertyChanged(nameof(IsAggregateBlock));
        OnPropertyChanged(nameof(IsChangeBlock));
        OnPropertyChanged(nameof(IsArithmeticBlock));
        Revalidate();
    }

    partial void OnWindowSourceColumnKeyChanged(string value) => Revalidate();

    partial void OnWindowSizeChanged(int value) => Revalidate();

    partial void OnWindowReducerChanged(ReducerKind value) => Revalidate();

    partial void OnWindowMissingPolicyChanged(WindowMissingPolicy value) => Revalidate();

    partial void OnRatioNumeratorColumnKeyChanged(string value) => Revalidate();

    /// <summary>
    /// Switching to aggregate mode clears the column key, and switching back clears the aggregate;
    /// the nested handler sees the suppression flag, only revalidates, and then this method
    /// revalidates again.
    /// </summary>
    partial void OnIsRatioDenominatorRaceAggregateModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRatioDenominatorColumnMode));
        _suppressRatioDenominatorSync = true;
        if (value)
        {
            RatioDenominatorColumnKey = null;
        }
        else
        {
            RatioDenominatorRaceAggregate = null;
        }
        _suppressRatioDenominatorSync = false;
        Revalidate();
    }

    /// <summary>
    /// Picking a non-empty column while an aggregate is set clears the aggregate; the mode flag is
    /// not changed here.
    /// </summary>
    partial void OnRatioDenominatorColumnKeyChanged(string? value)
    {
        if (!_suppressRatioDenominatorSync && !string.IsNullOrEmpty(value) && RatioDenominatorRaceAggregate is not null)
        {
            _suppressRatioDenominatorSync = true;
            RatioDenominatorRaceAggregate = null;
            _suppressRatioDenominatorSync = false;
        }
        Revalidate();
    }

    /// <summary>
    /// Mirror of the column handler: choosing an aggregate while a column key is present clears the
    /// key, so at most one denominator stays set.
    /// </summary>
    partial void OnRatioDenominatorRaceAggregateChanged(ReducerKind? value)
    {
        if (!_suppressRatioDenominatorSync && value is not null && !string.IsNullOrEmpty(RatioDenominatorColumnKey))
        {
            _suppressRatioDenominatorSync = true;
            RatioDenominatorColumnKey = null;
            _suppressRatioDenominatorSync = false;
        }
        Revalidate();
    }

    partial void OnRatioZeroDenominatorPolicyChanged(ZeroDenominatorPolicy value) => Revalidate();

    partial void OnRankSourceColumnKeyChanged(string value) => Revalidate();

    partial void OnRankAscendingChanged(bool value) => Revalidate();

    partial void OnSelectedRankOutputKindChanged(RankOutputKind value) => Revalidate();

    partial void OnAggregateSourceColumnKeyChanged(string value) => Revalidate();

    partial void OnAggregateReducerChanged(ReducerKind value) => Revalidate();

    partial void OnChangeCurrentColumnKeyChanged(string value) => Revalidate();

    partial void OnChangePastBaseKeyChanged(string value) => Revalidate();

    /// <summary>
    /// Re-raised because the editability of the window-size field depends on the comparison kind.
    /// </summary>
    partial void OnChangeComparisonChanged(ChangeComparisonKind value)
    {
        OnPropertyChanged(nameof(IsChangeWindowSizeEditable));
        Revalidate();
    }

    partial void OnChangeWindowSizeChanged(int value) => Revalidate();

    partial void OnArithmeticLeftColumnKeyChanged(string value) => Revalidate();

    partial void OnArithmeticRightColumnKeyChanged(string value) => Revalidate();

    partial void OnArithmeticOperationChanged(ArithmeticKind value) => Revalidate();

    /// <summary>
    /// Every input change ends here, so validation, the post-race warning and the preview always
    /// reflect the latest field values.
    /// </summary>
    private void Revalidate()
    {
        var block = BuildBlockSpec();
        block.Id = PlaceholderId;
        block.Name = PlaceholderName;

        // A fresh list each time, so _otherSpecs itself is never changed.
        var merged = _otherSpecs.Where(s => s.Id != PlaceholderId).ToList();
        merged.Add(block);
        var set = new FeatureSpecSet { Specs = merged };
        ValidationErrors = _validator.Validate(set, _knownSourceKeys);
        // Worked out from the raw fields, independent of whether validation passed.
        UpdatePostRaceWarning();

        // 読み込み中の変更ではプレビューを自動更新しない。
        if (!_isLoadingFromSpec && IsValid)
        {
            Preview.RequestAutoPreview();
        }
    }

    private void UpdatePostRaceWarning()
    {
        // Window gives no keys, and Change gives only its current-race column and not the past
        // base key, so those inputs never produce this warning.
        IEnumerable<string> referenced = Operator switch
        {
            DerivedFeatureOperator.Ratio => IsRatioDenominatorColumnMode
                ? new[] { RatioNumeratorColumnKey, RatioDenominatorColumnKey! }
                : new[] { RatioNumeratorColumnKey },
            DerivedFeatureOperator.Rank => new[] { RankSourceColumnKey },
            DerivedFeatureOperator.Aggregate => new[] { AggregateSourceColumnKey },
            DerivedFeatureOperator.Change => new[] { ChangeCurrentColumnKey },
            DerivedFeatureOperator.Arithmetic => new[] { ArithmeticLeftColumnKey, ArithmeticRightColumnKey },
            _ => Array.Empty<string>(),
        };
        // Distinct folds repeats, so Arithmetic with the same column on both sides names it only
        // once; names are joined with "、".
        var postRace = referenced
            .Where(FeatureSpecValidator.IsPostRaceLeakColumn)
            .Distinct()
            .Select(key => DerivedFeatureLabels.ToColumnDisplay(key))
            .ToList();
        // Null removes the warning entirely; the view model does not block saving on this message.
        PostRaceWarning = postRace.Count == 0
            ? null
            : $"『{string.Join("、", postRace)}』はレース後に確定する情報です。この派生特徴量もレース後確定となり、予測モデルの入力には使えません(学習データ生成時にエラーになります)。";
    }
}
