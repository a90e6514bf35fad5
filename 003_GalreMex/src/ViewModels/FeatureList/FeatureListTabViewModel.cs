/*
 * Builds the rows of a three-section feature list and annotates each row with values for the
 * selected trained model. Basic columns come from the model configuration service, derived specs
 * from the feature builder, and imported definitions from the imported-feature store. Each row
 * gets the model's effectiveness, harmful flag and return contribution. Model choices come from a
 * model catalog, whose Changed event repopulates them and restores the previous selection by name.
 * Selecting a model rebuilds the per-key lookup tables first and then calls Load, because each row
 * copies its lookup values when it is created.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.ViewModels;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Effectiveness;
using GalreMex.Services.Training.Models;
using GalreMex.Services.TrackRecord;
using Serilog;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 特徴量一覧タブの ViewModel（基本特徴量 / 派生特徴量 / 持込特徴量の 3 セクション構成）。
/// </summary>
public partial class FeatureListTabViewModel : ObservableObject, System.IDisposable
{
    private readonly IModelConfigService _modelConfigService;
    private readonly IFeatureSpecConfigService _featureSpecConfigService;
    private readonly IModelStorageService _modelStorageService;
    private readonly IModelCatalog _modelCatalog;
    /// <summary>
    /// True only when the constructor created the catalog itself; Dispose uses it so that an
    /// injected catalog is left for its owner to dispose.
    /// </summary>
    private readonly bool _ownsModelCatalog;
    private readonly ITrackRecordStore _trackRecordStore;
    private readonly IFeatureEffectivenessService _effectivenessService;
    // モデルカタログを自前で生成する場合に渡す。
    private readonly Nordatra.WpfFoundation.Threading.IDispatcher _dispatcher;
    private readonly IImportedFeatureStore _importedFeatureStore;
    private readonly IDialogCoordinator _dialogCoordinator;
    private readonly IDialogService _dialogService;
    private bool _disposed;

    /// <summary>派生特徴量ビルダーの ViewModel（プレビュー・追加・一括保存を担当）。</summary>
    public FeatureBuilderViewModel FeatureBuilder { get; }

    /// <summary>使用する学習済みモデルの選択肢（画面表示時に再読込する）。</summary>
    public ObservableCollection<SavedModelInfo> AvailableModels { get; } = [];

    /// <summary>選択中の学習済みモデル（有効度列を付けるモデル）。</summary>
    [ObservableProperty] private SavedModelInfo? _selectedModel;

    /// <summary>学習済みモデルが 1 件以上あるか。</summary>
    [ObservableProperty] private bool _hasAnyModel;

    /// <summary>学習済みモデルがまだ無いか。</summary>
    [ObservableProperty] private bool _noModels = true;

    /// <summary>選択中モデルがあるか（有効度列の表示判定に使う）。</summary>
    [ObservableProperty] private bool _hasSelectedModel;

    /// <summary>選択中モデルの実測有効度が未計算か（未計算案内の表示に使う）。</summary>
    [ObservableProperty] private bool _noEffectivenessData;

    /// <summary>重要度が負で悪影響の可能性がある特徴量があるか（注意バナーの表示判定）。</summary>
    [ObservableProperty] private bool _hasHarmfulFeatures;

    /// <summary>選択中の学習済みモデルの学習期間外実績の表示文字列。</summary>
    [ObservableProperty] private string _modelReturnRateDisplay = string.Empty;

    /// <summary>重要度負の特徴量の案内文（件数・代表キー列挙）。</summary>
    [ObservableProperty] private string _harmfulFeaturesMessage = string.Empty;

    /// <summary>
    /// Key to importance percent for the selected model; it is empty when no model is selected.
    /// OnSelectedModelChanged replaces it as a whole, and every row builder reads it through
    /// LookupEffectiveness.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, double> _effectivenessByKey = new();
    /// <summary>
    /// Keys whose effectiveness entry is flagged harmful; each row builder tests membership here to
    /// set IsHarmful.
    /// </summary>
    private System.Collections.Generic.HashSet<string> _harmfulKeys = new();

    // ----- 回収率寄与列 -----

    /// <summary>選択中モデルの回収率寄与が測定済みか（列と前提文脈の表示判定）。</summary>
    [ObservableProperty] private bool _hasReturnContributionData;

    /// <summary>回収率寄与前提文脈の表示文字列（戦略名・期間・対象レース数・基準回収率・測定日時）。</summary>
    [ObservableProperty] private string _returnContributionContext = string.Empty;

    /// <summary>
    /// Key to raw return contribution as a double, filled only from entries that report one; rows
    /// read it through LookupReturnContribution.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, double> _returnContributionByKey = new();

    /// <summary>基本特徴量（共通カタログ。読み取り専用）。</summary>
    public ObservableCollection<FeatureListItem> BasicFeatures { get; } = [];

    /// <summary>派生特徴量（派生特徴量ビルダーで定義された行。削除可能）。</summary>
    public ObservableCollection<FeatureListItem> DerivedFeatures { get; } = [];

    /// <summary>持込特徴量（ユーザーがインポートした特徴マスタ。削除・列定義編集可能）。</summary>
    public ObservableCollection<FeatureListItem> BringYourOwnFeatures { get; } = [];

    /// <summary>基本特徴量の件数（セクションヘッダー用）。</summary>
    [ObservableProperty] private int _basicCount;

    /// <summary>派生特徴量の件数（セクションヘッダー用）。</summary>
    [ObservableProperty] private int _derivedCount;

    /// <summary>持込特徴量の件数（セクションヘッダー用）。</summary>
    [ObservableProperty] private int _bringYourOwnCount;

    /// <summary>派生特徴量が 0 件かどうか（空状態案内の切替用）。</summary>
    [ObservableProperty] private bool _noDerivedFeatures = true;

    /// <summary>派生特徴量が 1 件以上あるか。</summary>
    [ObservableProperty] private bool _hasDerivedFeatures;

    /// <summary>持込特徴量が 0 件かどうか（空状態案内の切替用）。</summary>
    [ObservableProperty] private bool _noBringYourOwn = true;

    /// <summary>持込特徴量が 1 件以上あるか。</summary>
    [ObservableProperty] private bool _hasBringYourOwn;

    // 最後に反映したモデル一覧。同じ一覧での Changed 通知では再構築しない。
    private IReadOnlyList<SavedModelInfo>? _lastAppliedModels;

    /// <summary>
    /// Every dependency except the catalog is required and throws ArgumentNullException when null.
    /// When no catalog is passed, one is built from the storage service and dispatcher and is owned
    /// by this instance.
    /// </summary>
    public FeatureListTabViewModel(
        IModelConfigService modelConfigService,
        IFeatureSpecConfigService featureSpecConfigService,
        FeatureBuilderViewModel featureBuilder,
        IModelStorageService modelStorageService,
        ITrackRecordStore trackRecordStore,
        IFeatureEffectivenessService effectivenessService,
        Nordatra.WpfFoundation.Threading.IDispatcher dispatcher,
        IImportedFeatureStore importedFeatureStore,
        IDialogCoordinator dialogCoordinator,
        IDialogService dialogService,
        IModelCatalog? modelCatalog = null)
    {
        _modelConfigService = modelConfigService ?? throw new System.ArgumentNullException(nameof(modelConfigService));
        _featureSpecConfigService = featureSpecConfigService ?? throw new System.ArgumentNullException(nameof(featureSpecConfigService));
        FeatureBuilder = featureBuilder ?? throw new System.ArgumentNullException(nameof(featureBuilder));
        _modelStorageService = modelStorageService ?? throw new System.ArgumentNullException(nameof(modelStorageService));
        _trackRecordStore = trackRecordStore ?? throw new System.ArgumentNullException(nameof(trackRecordStore));
        _effectivenessService = effectivenessService ?? throw new System.ArgumentNullException(nameof(effectivenessService));
        _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
        _importedFeatureStore = importedFeatureStore ?? throw new System.ArgumentNullException(nameof(importedFeatureStore));
        _dialogCoordinator = dialogCoordinator ?? throw new System.ArgumentNullException(nameof(dialogCoordinator));
        _dialogService = dialogService ?? throw new System.ArgumentNullException(nameof(dialogService));
        _ownsModelCatalog = modelCatalog is null;
        _modelCatalog = modelCatalog ?? new ModelCatalog(_modelStorageService, _dispatcher);

        // 派生特徴量ビルダーで保存したら一覧へ反映する（派生セクションを再読込）。
        FeatureBuilder.SavedChanged += (_, _) => Load();

        // Subscribed before the initial LoadModels so that later catalog changes repopulate the
        // model choices.
        _modelCatalog.Changed += OnModelCatalogChanged;
        // モデル一覧と各特徴量一覧は画面表示前に同期で読み込む。
        LoadModels();
        // At construction SelectedModel is still null, so LoadModels leaves it null without
        // raising OnSelectedModelChanged. This Load therefore builds every row with empty lookups,
        // which means no effectiveness or contribution values.
        Load();
    }

    private void OnModelCatalogChanged(object? sender, System.EventArgs e)
    {
        // Compares by reference, so Changed with the same list instance already applied is
        // ignored. Rebuilding would otherwise clear AvailableModels, re-assign the selection and
        // possibly reload every section for nothing.
        if (ReferenceEquals(_modelCatalog.Models, _lastAppliedModels))
        {
            return;
        }

        LoadModels();
    }

    /// <summary>
    /// 基本・派生・持込の各特徴量一覧を再読込する
    /// （選択変更時は <see cref="OnSelectedModelChanged"/> からも呼ぶ）。
    /// </summary>
    public void Load()
    {
        // LoadSpecs has to run before LoadDerivedFeatures, which reads FeatureBuilder.Specs to
        // build the derived rows.
        LoadBasicFeatures();
        FeatureBuilder.LoadSpecs();
        LoadDerivedFeatures();
        LoadBringYourOwnFeatures();
    }

    private void LoadModels()
    {
        // The selection is remembered by name, so it survives when the catalog supplies different
        // SavedModelInfo objects for the same model.
        var previouslySelected = SelectedModel?.Name;
        var models = _modelCatalog.Models;
        // Recorded before repopulating so that OnModelCatalogChanged can recognise this same list
        // later.
        _lastAppliedModels = models;

        AvailableModels.Clear();
        foreach (var model in models)
        {
            AvailableModels.Add(model);
        }

        // HasAnyModel and NoModels are kept as exact opposites for the view. If the previously
        // selected name is no longer listed, SelectedModel becomes null. The generated setter
        // calls OnSelectedModelChanged only when the value differs, so rows are rebuilt there only
        // on an actual change.
        HasAnyModel = AvailableModels.Count > 0;
        NoModels = !HasAnyModel;

        // 選択状態は「復元・初期化のみ」。表示の再構築は OnSelectedModelChanged に一本化する。
        SelectedModel = previouslySelected is null
            ? null
            : AvailableModels.FirstOrDefault(m => m.Name == previouslySelected);
    }

    /// <summary>
    /// Lists at most five display names in the order given, joined with the Japanese enumeration
    /// comma, and appends a count of the rest. For seven harmful entries it shows the first five
    /// and " 他2件". An empty list yields an empty string, so the banner text clears.
    /// </summary>
    private static string BuildHarmfulMessage(System.Collections.Generic.IReadOnlyList<FeatureEffectiveness> harmful)
    {
        if (harmful.Count == 0) return string.Empty;
        var names = string.Join("、", harmful.Take(5).Select(e => e.DisplayName));
        var more = harmful.Count > 5 ? $" 他{harmful.Count - 5}件" : string.Empty;
        return
            "⚠\uFE0F 次の特徴量は重要度が負です（モデルに悪影響・ノイズの可能性）: " + names + more +
            "。\n学習データからの除外を検討してください（ノイズの場合もあります）。";
    }

    [RelayCommand]
    private void Refresh()
    {
        // Asks the catalog to re-read its models, then repopulates the choices and reloads all
        // sections. If the selection changes along the way, OnSelectedModelChanged also runs Load,
        // so the sections can be loaded twice.
        _modelCatalog.Refresh();
        LoadModels();
        Load();
    }

    // ----- Load / 派生特徴量 -----

    private void LoadBasicFeatures()
    {
        // Cleared before the fetch so that a failed read leaves the section empty rather than
        // showing stale rows.
        BasicFeatures.Clear();
        IReadOnlyList<ColumnInfo> columns;
        try
        {
            // A null result from the service is treated as no columns.
            columns = _modelConfigService.GetAvailableColumns(DataGranularity.Horse) ?? System.Array.Empty<ColumnInfo>();
        }
        catch (System.Exception ex)
        {
            // The failure is logged and the basic section is shown empty; the derived and imported
            // sections still load afterwards.
            Log.Warning(ex, "[FeatureListTabViewModel] 基本特徴量カタログの読み込みに失敗しました");
            BasicCount = 0;
            return;
        }
        foreach (var col in columns)
        {
            BasicFeatures.Add(new FeatureListItem
            {
                CategoryKind = FeatureCategoryKind.Basic,
                CategoryBadge = "基本",
                Name = col.Name,
                FeatureKey = col.Key,
                ScaleDisplay = ToScaleDisplay(col.Scale),
                TypeDescription = col.SourceTable + " / " + ToCategoryDisplay(col.Category),
                Description = col.Description,
                IsReadOnly = true,
                IsPostRace = col.IsPostRace,
                // 馬体重を使う特徴量か（FeatureCatalog が列単位で判定）。
                UsesHorseWeight = FeatureCatalog.UsesHorseWeight(col.Key),
                EffectivenessPercent = LookupEffectiveness(col.Key),
                IsHarmful = _harmfulKeys.Contains(col.Key),
                ReturnContribution = LookupReturnContribution(col.Key)
            });
        }
        BasicCount = BasicFeatures.Count;
    }

    private void LoadDerivedFeatures()
    {
        // Built from FeatureBuilder.Specs as they are at this moment, so callers refresh the specs
        // first, as Load does. The spec Id serves as the lookup key for effectiveness and
        // contribution.
        DerivedFeatures.Clear();
        foreach (var spec in FeatureBuilder.Specs)
        {
            DerivedFeatures.Add(new FeatureListItem
            {
                CategoryKind = FeatureCategoryKind.Derived,
                CategoryBadge = "派生",
                Name = spec.Name,
                FeatureKey = spec.Id,
                Spec = spec,
                ScaleDisplay = ToScaleDisplay(spec.OutputScale),
                TypeDescription = ToOperatorDisplay(spec.Operator),
                Description = spec.Description ?? string.Empty,
                IsReadOnly = false,
                EffectivenessPercent = LookupEffectiveness(spec.Id),
                IsHarmful = _harmfulKeys.Contains(spec.Id),
                ReturnContribution = LookupReturnContribution(spec.Id)
            });
        }
        // The three derived-section values are always set together, so HasDerivedFeatures and
        // NoDerivedFeatures never disagree.
        DerivedCount = DerivedFeatures.Count;
        HasDerivedFeatures = DerivedCount > 0;
        NoDerivedFeatures = !HasDerivedFeatures;
    }

    private void LoadBringYourOwnFeatures()
    {
        BringYourOwnFeatures.Clear();
        IReadOnlyList<ImportedFeatureDefinition> definitions;
        try
        {
            // Blocks on the asynchronous store call until it finishes. GetAwaiter().GetResult()
            // rethrows the original exception rather than an AggregateException, so it lands in
            // the catch below. A null result counts as no definitions.
            definitions = _importedFeatureStore.GetAllDefinitionsAsync().GetAwaiter().GetResult()
                          ?? System.Array.Empty<ImportedFeatureDefinition>();
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[FeatureListTabViewModel] 持込特徴量一覧の読み込みに失敗しました");
            // On failure the count and both empty-state flags are reset explicitly, because the
            // early return skips the assignments at the end.
            BringYourOwnCount = 0;
            HasBringYourOwn = false;
            NoBringYourOwn = true;
            return;
        }

        foreach (var definition in definitions)
        {
            // Each row keeps its Definition object, which BuildKnownIds reads back to collect the
            // IDs already in use.
            BringYourOwnFeatures.Add(new FeatureListItem
            {
                CategoryKind = FeatureCategoryKind.BringYourOwn,
                CategoryBadge = "持込",
                Name = definition.Name,
                FeatureKey = definition.Id,
                Definition = definition,
                ScaleDisplay = ToScaleDisplay(definition.Scale),
                TypeDescription = ToJoinKindDisplay(definition.JoinKind),
                Description = definition.Description ?? string.Empty,
                IsReadOnly = false,
                RowCount = definition.RowCount,
                EffectivenessPercent = LookupEffectiveness(definition.Id),
                IsHarmful = _harmfulKeys.Contains(definition.Id),
                ReturnContribution = LookupReturnContribution(definition.Id)
            });
        }
        BringYourOwnCount = BringYourOwnFeatures.Count;
        HasBringYourOwn = BringYourOwnCount > 0;
        NoBringYourOwn = !HasBringYourOwn;
    }

    // ----- 持込特徴量 -----

    [RelayCommand]
    private async System.Threading.Tasks.Task CreateImportedFeatureDefinitionAsync()
    {
        // 重複禁止集合は呼び出し側（派生ビルダー + 全持込特徴量）で組み立ててダイアログへ渡す。
        var knownIds = BuildKnownIds(excludeId: null);
        // A null result means no definition was created, so the imported section is reloaded only
        // after a successful creation.
        var created = await _dialogCoordinator.ShowImportedFeatureDefinitionDialogAsync(knownIds);
        if (created is null)
        {
            return;
        }

        LoadBringYourOwnFeatures();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task OpenImportedFeatureDetailAsync(ImportedFeatureDefinition? definition)
    {
        // A null definition does nothing, the same as in DeleteImportedAsync.
        if (definition is null)
        {
            return;
        }

        // 詳細ダイアログ内の保存で列定義が変わりうるため、閉じた後は必ず再読込する（保存したか否かに依存しない）。
        await _dialogCoordinator.ShowImportedFeatureDetailDialogAsync(definition);
        LoadBringYourOwnFeatures();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task DeleteImportedAsync(ImportedFeatureDefinition? definition)
    {
        if (definition is null)
        {
            return;
        }

        // The shared delete flow receives the catalog and dialog service along with the store. A
        // false result ends here without reloading; only a true result refreshes the imported
        // section.
        if (!await ImportedFeatureDeleteFlow.ConfirmAndDeleteAsync(
                _importedFeatureStore, _modelCatalog, _dialogService, definition, nameof(FeatureListTabViewModel)))
        {
            return;
        }

        LoadBringYourOwnFeatures();
    }

    /// <summary>
    /// Collects every ID that a new imported definition must not reuse: the IDs of the imported
    /// rows currently listed, minus excludeId when given, plus every derived spec Id. The set drops
    /// duplicates. Because it reads the displayed rows, it reflects the last
    /// LoadBringYourOwnFeatures rather than the store.
    /// </summary>
    private System.Collections.Generic.HashSet<string> BuildKnownIds(string? excludeId)
    {
        var set = new System.Collections.Generic.HashSet<string>(
            BringYourOwnFeatures
                .Where(f => f.Definition is not null && f.Definition.Id != excludeId)
                .Select(f => f.Definition!.Id));
        foreach (var spec in FeatureBuilder.Specs)
        {
            set.Add(spec.Id);
        }

        return set;
    }

    // ----- 表示変換 -----

    /// <summary>選択中モデルの実測有効度。未計算なら null。</summary>
    private double? LookupEffectiveness(string key) =>
        _effectivenessByKey.TryGetValue(key, out var value) ? value : null;

    /// <summary>選択中モデルの回収率寄与。未測定なら null。</summary>
    private double? LookupReturnContribution(string key) =>
        _returnContributionByKey.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Each of these converters maps known enum values to Japanese labels and falls back to the
    /// member name for any other value, so an unlisted member shows its raw name instead of
    /// failing.
    /// </summary>
    internal static string ToScaleDisplay(ScaleType scale) => scale switch
    {
        ScaleType.Nominal => "名義",
        ScaleType.Ordinal => "順序",
        ScaleType.Interval => "間隔",
        ScaleType.Ratio => "比率",
        _ => scale.ToString()
    };

    /// <summary>
    /// The labels also name the join key columns; for example, RaceHorse shows RaceId plus
    /// KettoNum.
    /// </summary>
    internal static string ToJoinKindDisplay(ImportedFeatureJoinKind joinKind) => joinKind switch
    {
        ImportedFeatureJoinKind.Horse => "馬(KettoNum)",
        ImportedFeatureJoinKind.Race => "レース(RaceId)",
        ImportedFeatureJoinKind.RaceHorse => "出走単位(RaceId+KettoNum)",
        _ => joinKind.ToString()
    };

    internal static string ToCategoryDisplay(ColumnCategory category) => category switch
    {
        ColumnCategory.BasicInfo => "基本情報",
        ColumnCategory.RaceCondition => "レース条件",
        ColumnCategory.PastPerformance => "過去成績",
        ColumnCategory.TimeSeriesOdds => "時系列オッズ",
        _ => category.ToString()
    };

    internal static string ToOperatorDisplay(DerivedFeatureOperator op) => op switch
    {
        DerivedFeatureOperator.Window => "窓(前N走)集約",
        DerivedFeatureOperator.Ratio => "比率",
        DerivedFeatureOperator.Rank => "レース内順位",
        DerivedFeatureOperator.Aggregate => "レース内集計",
        DerivedFeatureOperator.Change => "変化検出",
        DerivedFeatureOperator.Arithmetic => "四則演算",
        _ => op.ToString()
    };

    /// <summary>
    /// 選択中モデルの学習期間外実績の表示文字列を組み立てる。
    /// </summary>
    private string BuildReturnRateDisplay(SavedModelInfo model)
    {
        IReadOnlyList<TrackRecordEntry> entries;
        try
        {
            // Store read failures are logged and give an empty string, so the return-rate line
            // simply disappears for that model.
            entries = _trackRecordStore.GetEntries(model.Name);
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[FeatureListTabViewModel] トラックレコードの読み込みに失敗しました (モデル: {Model})", model.Name);
            return string.Empty;
        }

        // When the selector finds no entry to display, a fixed "no backtest results yet" message
        // is shown instead of an empty string.
        var display = TrackRecordSelector.SelectDisplayEntry(entries);
        return display is { }
            ? "このモデルの学習期間外実績: " + TrackRecordFormatter.FormatSummary(display)
            : "このモデルのバックテスト実績はまだありません。";
    }

    /// <summary>
    /// 回収率寄与（<see cref="ReturnContributionInfo"/>）を前提文脈の表示文字列へ。
    /// 列の数値だけを見せず、戦略・期間・基準回収率・対象レース数・測定日を併せて表示する。
    /// </summary>
    private static string BuildReturnContributionContext(ReturnContributionInfo measurement)
    {
        // The period is shown only when both dates are set; if either one is missing, the text
        // reads "全期間".
        var period = measurement.StartDate is not null && measurement.EndDate is not null
            ? $"{measurement.StartDate.Value:yyyy/MM/dd}〜{measurement.EndDate.Value:yyyy/MM/dd}"
            : "全期間";
        // BaselineReturnRate is formatted with P1, so 0.853 is shown as a percentage with one
        // decimal, 85.3; MeasuredAt shows only the date.
        return
            $"回収率寄与の測定条件: 戦略={measurement.StrategyDisplayName}, " +
            $"期間={period}, " +
            $"基準回収率={measurement.BaselineReturnRate:P1}" +
            $" (対象{measurement.RaceCount}" +
            $"レース, {measurement.MeasuredAt:yyyy/MM/dd}" +
            " 測定)。\n" +
            "各値はその特徴量を無効化（値をシャッフル）したときの回収率の低下幅 (正=貢献 / 負=悪影響)。";
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_disposed) return;
        _modelCatalog.Changed -= OnModelCatalogChanged;
        // The catalog is disposed only when this instance created it and it implements
        // IDisposable.
        if (_ownsModelCatalog) (_modelCatalog as System.IDisposable)?.Dispose();
        _disposed = true;
    }

    partial void OnSelectedModelChanged(SavedModelInfo? value)
    {
        HasSelectedModel = value is not null;
        // With no selection the effectiveness list is empty, which empties all three lookup tables
        // below.
        var effectivenessList = value is null
            ? System.Array.Empty<FeatureEffectiveness>()
            : _effectivenessService.Compute(value);

        // Only entries with an importance value are kept. ToDictionary throws if Compute returns
        // two entries with the same Key.
        _effectivenessByKey = effectivenessList.Where(e => e.HasImportance)
            .ToDictionary(e => e.Key, e => e.ImportancePercent);

        _harmfulKeys = effectivenessList.Where(e => e.IsHarmful).Select(e => e.Key).ToHashSet();

        // Filtering on HasReturnContribution relies on those entries carrying
        // ReturnContributionRaw; the value is converted to double for the rows.
        _returnContributionByKey = effectivenessList.Where(e => e.HasReturnContribution)
            .ToDictionary(e => e.Key, e => (double)e.ReturnContributionRaw!.Value);

        // The "not yet computed" notice shows only when a model is selected and it has neither
        // importance nor contribution values. With no selection the notice stays off.
        NoEffectivenessData = value is not null
                              && _effectivenessByKey.Count == 0
                              && _returnContributionByKey.Count == 0;

        // Harmful entries are sorted by ascending ImportanceRaw, so the message names the five
        // lowest-importance entries first.
        var harmfulItems = effectivenessList
            .Where(e => e.IsHarmful)
            .OrderBy(e => e.ImportanceRaw)
            .ToList();
        HasHarmfulFeatures = harmfulItems.Count > 0;
        HarmfulFeaturesMessage = BuildHarmfulMessage(harmfulItems);

        // The contribution column and its context need both measurement metadata on the model and
        // at least one contribution value; either one alone keeps them hidden.
        HasReturnContributionData = value?.ReturnContributionMeasurement is not null
                                    && _returnContributionByKey.Count > 0;
        ReturnContributionContext = HasReturnContributionData
            ? BuildReturnContributionContext(value!.ReturnContributionMeasurement!)
            : string.Empty;

        // A null selection clears this line without touching the track record store.
        ModelReturnRateDisplay = value is null ? string.Empty : BuildReturnRateDisplay(value);

        // 選択モデルが変わると有効度列・重要度判定セットが変わるため、表示を必ず再構築する。
        Load();
    }
}
