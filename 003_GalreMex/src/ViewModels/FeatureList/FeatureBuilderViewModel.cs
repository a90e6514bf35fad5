/*
 * Lists the derived-feature specs and opens the feature wizard to add or edit one, or asks for
 * confirmation and deletes one. The constructor fills the current-race column, past-race column
 * and spec collections synchronously, and the commands later read them. Add and edit first combine
 * those collections with the imported feature definitions into a launch request. They pass it to
 * the dialog coordinator and save whatever spec the wizard returns. Each successful save or delete
 * reloads Specs from the config service and raises SavedChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.FeatureList.Wizard;
using Serilog;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 特徴量エディタ画面 (FeatureBuilderView) の ViewModel。
/// 派生特徴量ライブラリの追加 / 編集 / 削除を行う。
///
/// XAML の Button は Command バインドで呼ぶ（追加 / 編集 / 削除）。
/// </summary>
public partial class FeatureBuilderViewModel : ObservableObject
{
    private readonly IFeatureSpecConfigService _featureSpecConfigService;
    private readonly IModelConfigService _modelConfigService;
    private readonly FeatureSpecValidator _validator;
    private readonly IDialogService _dialogService;
    private readonly IDialogCoordinator _dialogCoordinator;
    private readonly IImportedFeatureStore _importedFeatureStore;

    /// <summary>派生特徴量ライブラリが保存・削除されたときに発生する。</summary>
    public event EventHandler? SavedChanged;

    /// <summary>現走カラム一覧 (IModelConfigService.GetAvailableColumns(Horse) から取得)。</summary>
    public ObservableCollection<ColumnInfo> CurrentRaceColumns { get; } = new();

    /// <summary>過去走カラム一覧 (PastRaceColumnKeys.Definitions から構築)。</summary>
    public ObservableCollection<PastRaceColumnDefinition> PastRaceColumns { get; } = new();

    /// <summary>派生特徴量一覧 (ライブラリのすべて)。</summary>
    public ObservableCollection<DerivedFeatureSpec> Specs { get; } = new();

    /// <summary>依存性注入のコンストラクタ。</summary>
    public FeatureBuilderViewModel(
        IFeatureSpecConfigService featureSpecConfigService,
        IModelConfigService modelConfigService,
        FeatureSpecValidator validator,
        IDialogService dialogService,
        IDialogCoordinator dialogCoordinator,
        IImportedFeatureStore importedFeatureStore)
    {
        // Each dependency is checked here, so a missing service fails at construction instead of
        // inside a later command.
        _featureSpecConfigService = featureSpecConfigService ?? throw new ArgumentNullException(nameof(featureSpecConfigService));
        _modelConfigService = modelConfigService ?? throw new ArgumentNullException(nameof(modelConfigService));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _dialogCoordinator = dialogCoordinator ?? throw new ArgumentNullException(nameof(dialogCoordinator));
        _importedFeatureStore = importedFeatureStore ?? throw new ArgumentNullException(nameof(importedFeatureStore));

        // This order matters only in that all three collections must be filled before any command
        // runs, because BuildLaunchRequestAsync copies CurrentRaceColumns, PastRaceColumns and
        // Specs.
        LoadCurrentRaceColumns();
        LoadPastRaceColumns();
        LoadSpecs();
    }

    /// <summary>現走カラム一覧を IModelConfigService から取得して表示用に積む。</summary>
    private void LoadCurrentRaceColumns()
    {
        // The list is cleared before the try. A failed catalog read then leaves it empty, and any
        // key it would have supplied is also missing from knownSourceKeys in the wizard request.
        CurrentRaceColumns.Clear();
        IReadOnlyList<ColumnInfo> columns;
        try
        {
            // A null catalog is treated as an empty one.
            columns = _modelConfigService.GetAvailableColumns(DataGranularity.Horse)
                      ?? Array.Empty<ColumnInfo>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FeatureBuilderViewModel] 現走カラムカタログの読み込みに失敗しました");
            return;
        }

        foreach (var c in columns)
        {
            CurrentRaceColumns.Add(c);
        }
    }

    /// <summary>過去走カラムカタログ (PastRaceColumnKeys.Definitions) を積む。</summary>
    private void LoadPastRaceColumns()
    {
        PastRaceColumns.Clear();
        // Only the values of the Definitions map are shown. BuildLaunchRequestAsync takes its
        // source keys from PastRaceColumnKeys.AllKeys instead.
        foreach (var entry in PastRaceColumnKeys.Definitions.Values)
        {
            PastRaceColumns.Add(entry);
        }
    }

    /// <summary>
    /// 持込特徴量（特徴量ライブラリ）の定義一覧を読み込む。失敗した場合は空配列を返す。
    /// </summary>
    private async Task<IReadOnlyList<ImportedFeatureDefinition>> GetImportedDefinitionsAsync()
    {
        // Both a thrown exception and a null result give an empty list, so the wizard still opens
        // with only the built-in columns.
        try
        {
            var all = await _importedFeatureStore.GetAllDefinitionsAsync();
            return all ?? Array.Empty<ImportedFeatureDefinition>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FeatureBuilderViewModel] 持込特徴量ライブラリの読み込みに失敗しました");
            // 取得失敗時は持込由来のカラム/ソースを一切積まない。
            return Array.Empty<ImportedFeatureDefinition>();
        }
    }

    /// <summary>
    /// 持込定義の表示名を組み立てる。生データが 0 件の定義には「(未投入)」を付ける。
    /// </summary>
    private static string BuildImportedColumnDisplayName(ImportedFeatureDefinition definition)
    {
        // For example, a definition named X gives "[持込] X (未投入)" when RowCount is 0 and "[持込] X"
        // otherwise.
        var suffix = definition.RowCount == 0 ? " (未投入)" : string.Empty;
        return $"[持込] {definition.Name}{suffix}";
    }

    /// <summary>派生特徴量一覧を IFeatureSpecConfigService から取得して表示用に積む。読み込み不能でも一覧は空のまま表示する。</summary>
    public void LoadSpecs()
    {
        // Called from the constructor and after every successful save or delete. Clearing first
        // means a failed read shows an empty list, not stale specs.
        Specs.Clear();
        IReadOnlyList<DerivedFeatureSpec> specs;
        try
        {
            specs = _featureSpecConfigService.GetAllSpecs() ?? Array.Empty<DerivedFeatureSpec>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FeatureBuilderViewModel] 派生特徴量ライブラリの読み込みに失敗しました");
            return;
        }

        foreach (var spec in specs)
        {
            Specs.Add(spec);
        }
    }

    /// <summary>派生特徴量追加コマンド（Command バインド）。特徴量追加ウィザードを開いて保存した派生特徴量を再読み込みする。</summary>
    [RelayCommand]
    private async Task AddSpecAsync()
    {
        // A null existingSpec makes every current spec part of OtherSpecs.
        var request = await BuildLaunchRequestAsync(existingSpec: null);

        var result = await _dialogCoordinator.ShowFeatureWizardDialogAsync(request);
        // A null wizard result ends the command without saving, reloading or raising SavedChanged.
        if (result == null) return;

        // Exceptions from SaveSpecAsync are not caught here, so they leave the list and event
        // untouched.
        await _featureSpecConfigService.SaveSpecAsync(result);

        // The list is reloaded from the service rather than having the result appended, so it
        // shows what was actually stored.
        LoadSpecs();
        SavedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>派生特徴量編集コマンド（Command バインド）。編集ウィザードを既存スペック情報で初期化して開く。</summary>
    [RelayCommand]
    private async Task EditSpecAsync(DerivedFeatureSpec? spec)
    {
        if (spec == null) return;

        var request = await BuildLaunchRequestAsync(spec);

        var result = await _dialogCoordinator.ShowFeatureWizardDialogAsync(request);
        if (result == null) return;

        // Rename 対応: result.Id が旧 Id と異なる場合は、新エントリを保存した後に旧エントリを削除する。
        //
        // 先に保存することで、削除と保存の間にデータが失われる時間をなくす。
        // 旧エントリの削除に失敗した場合は重複が残るため、ログに詳細を残す。
        await _featureSpecConfigService.SaveSpecAsync(result);
        // The comparison is ordinal, so a change that only differs in case, such as "abc" to
        // "ABC", also counts as a rename and deletes "abc".
        if (!string.Equals(result.Id, spec.Id, StringComparison.Ordinal))
        {
            var deleteSucceeded = await _featureSpecConfigService.DeleteSpecAsync(spec.Id);
            if (!deleteSucceeded)
            {
                Log.Warning("[FeatureBuilder] 旧 Id '{OldId}' のエントリ削除に失敗しました (新 Id={NewId})。孤児化して重複が残る可能性があります。",
                    spec.Id, result.Id);
            }
        }

        LoadSpecs();
        SavedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 特徴量追加／編集ウィザードを開くための起動入力を組み立てる。<br/>
    /// 現走カラム・過去走カラムに持込特徴量を加え、既知ソースキーと持込カラム名の対応表を添える。
    /// </summary>
    private async Task<FeatureWizardLaunchRequest> BuildLaunchRequestAsync(DerivedFeatureSpec? existingSpec)
    {
        // 編集時は編集対象自身を Id ベースで除外する。
        var otherSpecs = existingSpec == null
            ? Specs.ToList()
            : Specs.Where(s => s.Id != existingSpec.Id).ToList();

        // 持込特徴量（特徴量ライブラリ）をソースキーとして参照可能にする。
        var librarySpecs = await GetImportedDefinitionsAsync();

        // The HashSet uses the default case-sensitive string comparer, and a repeated key is
        // stored once.
        var knownSourceKeys = new HashSet<string>(CurrentRaceColumns.Select(c => c.Key));
        foreach (var key in PastRaceColumnKeys.AllKeys)
        {
            knownSourceKeys.Add(key);
        }

        // 表示中の一覧を複製し、持込系のカラムを追加したリストをウィザードへ渡す。
        var currentRaceColumns = CurrentRaceColumns.ToList();
        var pastRaceColumns = PastRaceColumns.ToList();
        var importedColumnNames = new Dictionary<string, string>();
        // A repeated definition Id overwrites its entry in importedColumnNames, so the last one
        // wins. It still adds one column per definition to both lists.
        foreach (var definition in librarySpecs)
        {
            knownSourceKeys.Add(definition.Id);
            importedColumnNames[definition.Id] = definition.Name;

            var displayName = BuildImportedColumnDisplayName(definition);
            // Each imported definition appears in both the current-race and past-race lists under
            // the same display name, with a null Description replaced by an empty string.
            currentRaceColumns.Add(new ColumnInfo
            {
                Key = definition.Id,
                Name = displayName,
                Description = definition.Description ?? string.Empty,
                Scale = definition.Scale,
            });
            pastRaceColumns.Add(new PastRaceColumnDefinition(
                definition.Id, displayName, definition.Scale, "持込", definition.Description ?? string.Empty));
        }

        return new FeatureWizardLaunchRequest
        {
            ExistingSpec = existingSpec,
            CurrentRaceColumns = currentRaceColumns,
            PastRaceColumns = pastRaceColumns,
            OtherSpecs = otherSpecs,
            KnownSourceKeys = knownSourceKeys,
            ImportedColumnNames = importedColumnNames,
        };
    }

    /// <summary>派生特徴量削除コマンド（Command バインド）。確認後に削除する。</summary>
    [RelayCommand]
    private async Task DeleteSpecAsync(DerivedFeatureSpec? spec)
    {
        if (spec == null) return;

        // Confirm returns synchronously; declining leaves everything unchanged.
        var confirmed = _dialogService.Confirm(
            $"特徴量 '{spec.Name}' を削除しますか？",
            "派生特徴量の削除");
        if (!confirmed) return;

        var deleteSucceeded = await _featureSpecConfigService.DeleteSpecAsync(spec.Id);
        // On failure the command shows an error and returns without reloading or raising
        // SavedChanged.
        if (!deleteSucceeded)
        {
            // Id が見つからなかった等。ライブラリが変わっていないので再読込せず終了する。
            Log.Warning("[FeatureBuilder] 特徴量 '{Name}' (Id={Id}) の削除に失敗しました。", spec.Name, spec.Id);
            _dialogService.ShowError("特徴量の削除に失敗しました。", "派生特徴量の削除");
            return;
        }

        // Reloading only after a confirmed delete keeps Specs in step with the stored library.
        LoadSpecs();
        SavedChanged?.Invoke(this, EventArgs.Empty);
    }
}
