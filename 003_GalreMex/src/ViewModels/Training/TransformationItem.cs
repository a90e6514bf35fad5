/*
 * Holds the editable preprocessing settings for one feature in a training screen. These are the
 * transformation type, how missing values are handled, and an aggregation option. That option
 * pairs a dropdown choice with a free-text value and three nullable internal values (minimum
 * frequency, maximum categories, coverage ratio). The generated change hooks keep the text, the
 * dropdown and the internal values in step and report edits to the parent through the constructor
 * callbacks. The _suppressAggregationSync flag lets InitializeFromConfig and the hooks write these
 * properties without triggering the default-resetting and re-parsing logic. InitializeFromConfig
 * loads saved values and then raises notifications for the computed properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Nordatra.WpfFoundation.Controls;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Training;

public partial class TransformationItem : ObservableObject
{
    /// <summary>
    /// One-Hot Encoding でカバレッジ比率を自動的に適用する特徴量の種類数のしきい値
    /// </summary>
    public const int CoverageAutoApplyThreshold = 20;

    /// <summary>
    /// Invoked after nearly every edit, including each internal-value change, so one user action
    /// can call it several times.
    /// </summary>
    private readonly Action? _onChanged;
    /// <summary>
    /// Receives the message returned by ValidateAggregationValue when typed text is rejected.
    /// </summary>
    private readonly Action<string>? _onValidationError;
    /// <summary>
    /// While true, the type, dropdown and text hooks skip their syncing. Each writer sets it in a
    /// try block and clears it in finally so an exception cannot leave syncing disabled.
    /// </summary>
    private bool _suppressAggregationSync;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property whose setter runs the matching
    /// On…Changed hook only when the value actually changes.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _dataType = string.Empty;
    [ObservableProperty] private TransformationType _transformationType;
    [ObservableProperty] private int? _minCategoryFrequency;
    [ObservableProperty] private int? _maxCategories;
    [ObservableProperty] private double? _coverageRatio;
    [ObservableProperty] private int? _uniqueValueCount;
    [ObservableProperty] private AggregationMethodItem? _selectedAggregationMethod;

    /// <summary>この特徴量の数値を2値データに変換するときのビット数</summary>
    public int? NumberOfBits { get; set; }

    /// <summary>この特徴量の数値を加工した後の最大値</summary>
    public int? BinCount { get; set; }

    /// <summary>
    /// アドバンスオプションで指定される「集約値」(最小出現回数 / 最大カテゴリ数 / カバレッジ比率) の入力値
    /// </summary>
    [ObservableProperty] private string? _aggregationValueText;

    /// <summary>
    /// この特徴量のデータに値が存在しないときの処理の種類
    /// </summary>
    [ObservableProperty] private MissingValueStrategyItem _selectedMissingValueStrategy = MissingValueStrategyItem.Auto;

    /// <summary>
    /// <see cref="TransformationItem"/> を初期化する
    /// </summary>
    /// <param name="onChanged">
    /// この特徴量の内容に変更があったことを親の ViewModel に通知するコールバック
    /// </param>
    /// <param name="onValidationError">
    /// 「集約値」の値が正しくないときに通知するコールバック
    /// </param>
    public TransformationItem(Action? onChanged = null, Action<string>? onValidationError = null)
    {
        _onChanged = onChanged;
        _onValidationError = onValidationError;
    }

    /// <summary>
    /// 「アドバンスオプション」のドロップダウンを操作できるかどうか
    /// (One-Hot Encoding / Label Encoding で操作できる)
    /// </summary>
    public bool IsAggregationEnabled =>
        TransformationType == TransformationType.OneHot ||
        TransformationType == TransformationType.Label;

    /// <summary>
    /// 「集約値」の入力ボックスを操作できるかどうか
    /// (アドバンスオプションが「なし」でないとき操作できる)
    /// </summary>
    public bool IsAggregationValueEnabled =>
        IsAggregationEnabled &&
        SelectedAggregationMethod is not null &&
        SelectedAggregationMethod.Method != AggregationMethod.None;

    /// <summary>
    /// 選択されている特徴量の変換方法がカテゴリ変数を扱うものかどうか
    /// </summary>
    private bool IsCategoricalTransformation =>
        TransformationType is TransformationType.Label or
        TransformationType.OneHot or
        TransformationType.Target or
        TransformationType.OneHotHash;

    /// <summary>
    /// 選択されている特徴量の変換方法に合わせた「この特徴量のデータに値が存在しないときの処理の種類」のリスト
    /// </summary>
    public List<MissingValueStrategyItem> AvailableMissingValueStrategies =>
        IsCategoricalTransformation
            ? MissingValueStrategyItem.CategoricalMethods
            : MissingValueStrategyItem.NumericMethods;

    /// <summary>
    /// 指定された特徴量の情報を <see cref="TransformationItem"/> に反映する
    /// </summary>
    /// <param name="type">特徴量の変換方法</param>
    /// <param name="minFreq">頻度フィルタ(最小出現回数)</param>
    /// <param name="maxCat">カルディマリティ削減(最大カテゴリ数)</param>
    /// <param name="coverage">カバレッジ比率</param>
    /// <param name="uniqueValueCount">特徴量の種類数</param>
    /// <param name="numberOfBits">何ビットかかけて加工するか</param>
    /// <param name="binCount">値の種類数を何種類まで減らすか</param>
    /// <param name="missingValueStrategy">
    /// この特徴量のデータに値が存在しないときの処理の種類<br/>
    /// nullの場合自動判断する
    /// </param>
    /// <param name="applyAggregationDefaults">
    /// アドバンスオプションの初期値を自動的に反映するかどうか
    /// </param>
    public void InitializeFromConfig(
        TransformationType type,
        int? minFreq,
        int? maxCat,
        double? coverage,
        int? uniqueValueCount = null,
        int? numberOfBits = null,
        int? binCount = null,
        string? missingValueStrategy = null,
        bool applyAggregationDefaults = true)
    {
        UniqueValueCount = uniqueValueCount;

        // These two have no change notification and do not call _onChanged, so the UI is not told
        // when they change.
        NumberOfBits = numberOfBits;
        BinCount = binCount;

        // Without suppression, assigning the type and dropdown below would replace the loaded
        // values with defaults and re-parse the text, clearing the internal values.
        _suppressAggregationSync = true;
        try
        {
            // Assigned first because AvailableMissingValueStrategies, read just below, depends on
            // it. OnTransformationTypeChanged still runs its strategy check and _onChanged here,
            // since only its aggregation reset is suppressed.
            TransformationType = type;
            MinCategoryFrequency = minFreq;
            MaxCategories = maxCat;
            CoverageRatio = coverage;

            // Falls back to Auto when the parsed strategy is not in the list for the current type.
            var parsedStrategy = missingValueStrategy.ParseMissingValueStrategy();
            SelectedMissingValueStrategy =
                AvailableMissingValueStrategies.FirstOrDefault(m => m.Strategy == parsedStrategy) ??
                MissingValueStrategyItem.Auto;

            // Priority is coverage, then max categories, then min frequency. Only the first
            // non-null value drives the dropdown and text, but every value passed in stays
            // assigned. For example, coverage 0.9 with maxCat 50 selects coverage with text "0.9"
            // while MaxCategories stays 50.
            if (coverage is not null)
            {
                SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                    .First(m => m.Method == AggregationMethod.CoverageRatio);
                // "0.##" keeps at most two decimals, so 0.123 is shown as "0.12".
                AggregationValueText = coverage.Value
                    .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (maxCat is not null)
            {
                SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                    .First(m => m.Method == AggregationMethod.MaxCategories);
                AggregationValueText = maxCat.Value
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (minFreq is not null)
            {
                SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                    .First(m => m.Method == AggregationMethod.MinFrequency);
                AggregationValueText = minFreq.Value
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == TransformationType.OneHot && applyAggregationDefaults)
            {
                // A small vocabulary gets no aggregation: 12 unique values selects None, while 20,
                // 35 or an unknown (null) count selects coverage with its default.
                if (uniqueValueCount != null && uniqueValueCount < CoverageAutoApplyThreshold)
                {
                    SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                        .First(m => m.Method == AggregationMethod.None);
                    AggregationValueText = null;
                }
                else
                {
                    var defaultMethod = AggregationMethodItem.AvailableMethods
                        .First(m => m.Method == AggregationMethod.CoverageRatio);
                    SelectedAggregationMethod = defaultMethod;
                    AggregationValueText = defaultMethod.DefaultValue
                        ?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    // Set by hand because suppression stops the text from syncing into
                    // CoverageRatio. It is null if the method has no default.
                    CoverageRatio = defaultMethod.DefaultValue;
                }
            }
            else if (IsAggregationEnabled)
            {
                SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                    .First(m => m.Method == AggregationMethod.None);
                AggregationValueText = null;
            }
            else
            {
                // Types that cannot aggregate get no dropdown selection at all, not None.
                SelectedAggregationMethod = null;
                AggregationValueText = null;
            }
        }
        finally
        {
            _suppressAggregationSync = false;
        }

        // These computed properties have no setters, so bindings learn of their new values only
        // from these explicit notifications.
        OnPropertyChanged(nameof(IsAggregationEnabled));
        OnPropertyChanged(nameof(IsAggregationValueEnabled));
        OnPropertyChanged(nameof(AvailableMissingValueStrategies));
    }

    /// <summary>
    /// 集約値の入力が有効な値かどうかを検証するコールバック
    /// </summary>
    /// <param name="value">検証する集約値</param>
    /// <returns>
    /// 集約値が不正な場合はエラーメッセージ<br/>
    /// 集約値が正常な場合はnull
    /// </returns>
    internal string? ValidateAggregationValue(string? value)
    {
        // No method, None, or blank text all count as valid. Blank text means "no value", which
        // later leaves all internal values cleared.
        if (SelectedAggregationMethod is null ||
            SelectedAggregationMethod.Method == AggregationMethod.None ||
            string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        switch (SelectedAggregationMethod.Method)
        {
            case AggregationMethod.CoverageRatio:
                // Float style with the invariant culture accepts "0.5" or "5e-1" but rejects
                // "0,5", since thousands separators are not allowed.
                if (!double.TryParse(
                        value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var ratio))
                {
                    return "カバレッジ率は数値で入力してください。";
                }
                // TryParse can return NaN or infinity, so IsFinite rejects those first. The range
                // is (0, 1]: 1 passes and 0 fails.
                if (!double.IsFinite(ratio) || ratio <= 0.0 || ratio > 1.0)
                {
                    return "カバレッジ率は0より大きく1以下の値を入力してください。";
                }
                break;

            case AggregationMethod.MinFrequency:
                // Integer style rejects "2.5", and values outside the int range fail to parse.
                if (!int.TryParse(
                        value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var freq))
                {
                    return "最小出現回数は整数で入力してください。";
                }
                if (freq < 1)
                {
                    return "最小出現回数は1以上の値を入力してください。";
                }
                break;

            case AggregationMethod.MaxCategories:
                if (!int.TryParse(
                        value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var cats))
                {
                    return "最大カテゴリ数は整数で入力してください。";
                }
                if (cats < 1)
                {
                    return "最大カテゴリ数は1以上の値を入力してください。";
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// Runs only when the type really changes. Outside suppression, any previous aggregation choice
    /// and value are dropped for the new type's defaults.
    /// </summary>
    partial void OnTransformationTypeChanged(TransformationType value)
    {
        if (!_suppressAggregationSync)
        {
            if (value == TransformationType.OneHot)
            {
                // Uses the stored UniqueValueCount with the same threshold rule as
                // InitializeFromConfig.
                if (UniqueValueCount is not null && UniqueValueCount < CoverageAutoApplyThreshold)
                {
                    SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                        .First(m => m.Method == AggregationMethod.None);
                    AggregationValueText = null;
                    ClearInternalAggregationProperties();
                }
                else
                {
                    var defaultMethod = AggregationMethodItem.AvailableMethods
                        .First(m => m.Method == AggregationMethod.CoverageRatio);
                    // This assignment itself runs OnSelectedAggregationMethodChanged when the
                    // selection changes. If coverage was already selected, that hook does not
                    // fire, so the explicit text and sync below are what reset the value.
                    SelectedAggregationMethod = defaultMethod;
                    AggregationValueText = defaultMethod.DefaultValue
                        ?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    SyncInternalPropertiesFromAggregation();
                }
            }
            else if (value == TransformationType.Label)
            {
                SelectedAggregationMethod = AggregationMethodItem.AvailableMethods
                    .First(m => m.Method == AggregationMethod.None);
                AggregationValueText = null;
                ClearInternalAggregationProperties();
            }
            else
            {
                // Non-categorical types disable the dropdown, so the selection is cleared rather
                // than set to None.
                SelectedAggregationMethod = null;
                AggregationValueText = null;
                ClearInternalAggregationProperties();
            }
        }

        // For example, a strategy chosen while the type was numeric is replaced by Auto if the new
        // categorical list does not contain it.
        if (SelectedMissingValueStrategy is not null &&
            !AvailableMissingValueStrategies.Contains(SelectedMissingValueStrategy))
        {
            SelectedMissingValueStrategy = MissingValueStrategyItem.Auto;
        }

        _onChanged?.Invoke();
        OnPropertyChanged(nameof(IsAggregationEnabled));
        OnPropertyChanged(nameof(IsAggregationValueEnabled));
        OnPropertyChanged(nameof(AvailableMissingValueStrategies));
    }

    /// <summary>
    /// Each internal-value change notifies the parent, including the clears done by
    /// ClearInternalAggregationProperties.
    /// </summary>
    partial void OnMinCategoryFrequencyChanged(int? value) => _onChanged?.Invoke();
    partial void OnMaxCategoriesChanged(int? value) => _onChanged?.Invoke();
    partial void OnCoverageRatioChanged(double? value) => _onChanged?.Invoke();

    partial void OnSelectedAggregationMethodChanged(AggregationMethodItem? value)
    {
        // Skipped while InitializeFromConfig or a revert is writing, so a loaded value is not
        // overwritten by the method's default.
        if (_suppressAggregationSync)
        {
            return;
        }

        if (value is null || value.Method == AggregationMethod.None)
        {
            AggregationValueText = null;
            ClearInternalAggregationProperties();
        }
        else
        {
            // Choosing a method replaces the typed text with that method's default. With no
            // default the text is null, and the sync leaves all internal values cleared.
            AggregationValueText = value.DefaultValue
                ?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            SyncInternalPropertiesFromAggregation();
        }

        OnPropertyChanged(nameof(IsAggregationValueEnabled));
        _onChanged?.Invoke();
    }

    /// <summary>
    /// 集約値の入力値が変更されたときに呼び出される
    /// </summary>
    /// <param name="value">集約値の入力値</param>
    partial void OnAggregationValueTextChanged(string? value)
    {
        if (_suppressAggregationSync)
        {
            return;
        }

        // The normalized text is written to the backing field so the setter, and therefore this
        // hook, is not re-entered.
        if (value is not null)
        {
            // [数値以外の入力防止]
            value = NumericText.Normalize(value);
            _aggregationValueText = value;
        }

        // Validates the normalized text, not the raw input.
        var validationError = ValidateAggregationValue(value);
        if (validationError is not null)
        {
            // [検証失敗時]
            _onValidationError?.Invoke(validationError);
            // The revert is suppressed so it is not validated or synced again, and the internal
            // values keep their last valid value. For example, CoverageRatio 0.8 with "1.5" typed
            // reports the error and restores "0.8".
            _suppressAggregationSync = true;
            try
            {
                AggregationValueText = GetCurrentInternalValueText();
            }
            finally
            {
                _suppressAggregationSync = false;
            }
        }
        else
        {
            // [数値のみの入力]
            SyncInternalPropertiesFromAggregation();
            // Blank text passes validation and reaches here, so the sync clears all internal
            // values.
            _onChanged?.Invoke();
        }
    }

    partial void OnSelectedMissingValueStrategyChanged(MissingValueStrategyItem value) =>
        _onChanged?.Invoke();

    /// <summary>
    /// Rebuilds display text from the internal values, checked in the same priority order
    /// InitializeFromConfig uses.
    /// </summary>
    private string? GetCurrentInternalValueText()
    {
        if (CoverageRatio.HasValue)
        {
            return CoverageRatio.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (MaxCategories.HasValue)
        {
            return MaxCategories.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (MinCategoryFrequency.HasValue)
        {
            return MinCategoryFrequency.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Used when every internal value is null, for example after the field was blanked. The
        // text then falls back to the method's default, not to empty.
        if (SelectedAggregationMethod?.DefaultValue != null)
        {
            return SelectedAggregationMethod.DefaultValue.Value
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Applies the same parse and range rules as ValidateAggregationValue, so text that fails them
    /// leaves all three internal values null.
    /// </summary>
    private void SyncInternalPropertiesFromAggregation()
    {
        _suppressAggregationSync = true;
        try
        {
            // Clearing first keeps at most one internal value set. Switching from max categories
            // 50 to coverage 0.9 leaves MaxCategories null.
            ClearInternalAggregationProperties();

            if (SelectedAggregationMethod is null ||
                SelectedAggregationMethod.Method == AggregationMethod.None ||
                string.IsNullOrWhiteSpace(AggregationValueText))
            {
                return;
            }

            switch (SelectedAggregationMethod.Method)
            {
                case AggregationMethod.MinFrequency:
                    if (int.TryParse(
                            AggregationValueText,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var freq) && freq >= 1)
                    {
                        MinCategoryFrequency = freq;
                    }
                    break;

                case AggregationMethod.MaxCategories:
                    if (int.TryParse(
                            AggregationValueText,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var cats) && cats >= 1)
                    {
                        MaxCategories = cats;
                    }
                    break;

                case AggregationMethod.CoverageRatio:
                    if (double.TryParse(
                            AggregationValueText,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var ratio) && ratio > 0.0 && ratio <= 1.0)
                    {
                        CoverageRatio = ratio;
                    }
                    break;
            }
        }
        finally
        {
            _suppressAggregationSync = false;
        }
    }

    /// <summary>
    /// 集約を行うための内部プロパティをすべてクリアする
    /// </summary>
    private void ClearInternalAggregationProperties()
    {
        // Each assignment that changes a value runs its hook, so this can call _onChanged up to
        // three times.
        MinCategoryFrequency = null;
        MaxCategories = null;
        CoverageRatio = null;
    }
}
