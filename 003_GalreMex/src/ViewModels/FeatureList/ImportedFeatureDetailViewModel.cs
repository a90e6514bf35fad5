/*
 * Shows the stored values of one imported feature in a dialog and offers search, CSV export,
 * re-import (replace or append) and deletion. LoadAsync drives the screen: it refetches the
 * definition, the value statistics and one page of values from the store, adds reference columns
 * (race date, race name, horse name) through the resolver, and publishes everything as change
 * notifications. Every command shares the busy flags IsLoading, IsExporting and IsDeleting, so
 * none of them can start while another is running. Imports and searches end by calling LoadAsync
 * again, and a successful delete raises CloseRequested so the view can close itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 持込特徴量の詳細画面（取込一覧から開く独立ダイアログ）のViewModel。
/// 取込済み値の一覧表示・CSV書き出し・再取込・削除の入口。
/// 行の削除・自由入力はしない。
/// </summary>
public partial class ImportedFeatureDetailViewModel : ObservableObject
{
    /// <summary>
    /// Page size passed to GetValuesPageAsync; the table and DisplayedCount reflect at most the
    /// rows the store returns for this limit.
    /// </summary>
    public const int DefaultLimit = 200;

    private readonly IImportedFeatureStore _store;
    private readonly IImportedFeatureReferenceResolver _referenceResolver;
    private readonly IImportedFeatureTemplateExporter _templateExporter;
    private readonly IDialogCoordinator _dialogCoordinator;
    private readonly IDialogService _dialogService;
    private readonly IModelCatalog _modelCatalog;

    /// <summary>
    /// Incremented at the start of each LoadAsync so that a load whose awaits finish after a newer
    /// load has started can tell that it is stale and drop its results.
    /// </summary>
    private int _loadGeneration;

    /// <summary>
    /// Raised only after DeleteAsync confirms a deletion; the view listens to it to close the
    /// dialog.
    /// </summary>
    public event EventHandler? CloseRequested;

    public ImportedFeatureDetailViewModel(
        IImportedFeatureStore store,
        IImportedFeatureReferenceResolver referenceResolver,
        IImportedFeatureTemplateExporter templateExporter,
        IDialogCoordinator dialogCoordinator,
        IDialogService dialogService,
        IModelCatalog modelCatalog,
        ImportedFeatureDefinition definition)
    {
        // Every dependency and the definition are required; a null argument fails at construction
        // instead of at the first command.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _referenceResolver = referenceResolver ?? throw new ArgumentNullException(nameof(referenceResolver));
        _templateExporter = templateExporter ?? throw new ArgumentNullException(nameof(templateExporter));
        _dialogCoordinator = dialogCoordinator ?? throw new ArgumentNullException(nameof(dialogCoordinator));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _modelCatalog = modelCatalog ?? throw new ArgumentNullException(nameof(modelCatalog));
        // Assigning through the generated property keeps Definition and its change notification in
        // one path; the field initializer only satisfies nullability until this line runs.
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    [ObservableProperty]
    private ImportedFeatureDefinition _definition = null!;

    [ObservableProperty]
    private ImportedFeatureValueStats? _stats;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>検索条件に一致する件数（全体件数ではない）。</summary>
    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _displayedCount;

    /// <summary>
    /// A plain field rather than an observable property because a new DataView is built on each
    /// load; LoadAsync raises the ValuesTable notification by hand after replacing it.
    /// </summary>
    private DataView? _valuesTable;

    /// <summary>取込済み値の先頭200件。紐づくレース日・レース名・馬名を参考列として結合済み。</summary>
    public DataView? ValuesTable => _valuesTable;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private bool _isDeleting;

    public string Name => Definition.Name;

    public string Description => Definition.Description ?? string.Empty;

    public bool HasDescription => !string.IsNullOrEmpty(Description);

    public string JoinKindDisplay => FeatureListTabViewModel.ToJoinKindDisplay(Definition.JoinKind);

    public string ScaleDisplay => FeatureListTabViewModel.ToScaleDisplay(Definition.Scale);

    public int RowCount => Definition.RowCount;

    public string ImportedAtDisplay
    {
        get
        {
            if (!Definition.ImportedAt.HasValue)
            {
                return "未取込";
            }
            // Uses the invariant culture so the date text does not change with the machine's
            // regional settings.
            return Definition.ImportedAt.Value.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A dash stands in when there is no source file name, so the cell is never blank.
    /// </summary>
    public string SourceFileDisplay => string.IsNullOrEmpty(Definition.SourceFileName) ? "—" : Definition.SourceFileName!;

    /// <summary>取込済み0件の間はtrue。</summary>
    public bool IsUnimported => RowCount == 0;

    /// <summary>
    /// Ratio and Ordinal scales show min, max and average; every other scale shows the text
    /// count and distinct count.
    /// </summary>
    private bool IsNumericScale => Definition.Scale is ScaleType.Ratio or ScaleType.Ordinal;

    /// <summary>
    /// The numeric and text flags are never true together, and both are false until Stats has been
    /// loaded.
    /// </summary>
    public bool HasNumericStats => Stats is not null && IsNumericScale;

    public bool HasTextStats => Stats is not null && !IsNumericScale;

    public string NumericStatsDisplay
    {
        get
        {
            if (Stats is null)
            {
                return string.Empty;
            }
            // Each figure is shown with two decimals, so for example a min of 3 appears as 3.00.
            return $"件数: {Stats.NumericCount} / 最小: {Stats.Min:F2} / 最大: {Stats.Max:F2} / 平均: {Stats.Average:F2}";
        }
    }

    public string TextStatsDisplay
    {
        get
        {
            if (Stats is null)
            {
                return string.Empty;
            }
            return $"件数: {Stats.TextCount} / 種類数: {Stats.DistinctTextCount}";
        }
    }

    /// <summary>
    /// Shared guard for the commands: any running load, export or delete disables them all.
    /// </summary>
    private bool CanOperate => !IsLoading && !IsDeleting && !IsExporting;

    /// <summary>
    /// Called from each busy-flag change handler so the buttons re-query CanOperate and
    /// CanExportCsv; a command added later must be listed here too or it will not refresh.
    /// </summary>
    private void NotifyOperationCommandsCanExecuteChanged()
    {
        SearchCommand.NotifyCanExecuteChanged();
        ImportReplaceCommand.NotifyCanExecuteChanged();
        ImportAppendCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With TotalCount 350 and a page of 200 rows, this reads as 350 matches with 200 shown.
    /// </summary>
    public string PagingDisplay => $"{TotalCount}件中 {DisplayedCount}件を表示";

    /// <summary>
    /// Loads in three steps (definition, statistics, values page) and applies the results only if
    /// the load succeeded and no newer load has started.
    /// </summary>
    public async Task LoadAsync()
    {
        var generation = ++_loadGeneration;
        IsLoading = true;
        LoadError = null;

        ImportedFeatureDefinition? refreshed = null;
        ImportedFeatureValueStats? stats = null;
        ImportedFeatureValuesPage? page = null;
        var referenceLookup = ImportedFeatureReferenceLookup.Empty;
        bool failed = false;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // run where the bindings expect them.
            refreshed = await _store.GetDefinitionAsync(Definition.Id).ConfigureAwait(true);
            stats = await _store.GetValueStatsAsync(Definition.Id).ConfigureAwait(true);
            // A blank or whitespace-only search is passed as null, and any other search is
            // trimmed, so " abc " searches for "abc".
            var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
            page = await _store.GetValuesPageAsync(Definition.Id, DefaultLimit, search).ConfigureAwait(true);
            // Reference lookup is optional: if it fails, the values are still shown, only with
            // empty reference columns.
            try
            {
                referenceLookup = await ResolveReferencesAsync(page.Items).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ImportedFeatureDetailViewModel] 参考列の逆引きに失敗しました (Id={Id})", Definition.Id);
                referenceLookup = ImportedFeatureReferenceLookup.Empty;
            }
        }
        catch (Exception ex)
        {
            failed = true;
            Log.Warning(ex, "[ImportedFeatureDetailViewModel] 持込特徴量の詳細読み込みに失敗しました (Id={Id})", Definition.Id);
        }

        // A stale load returns here without touching any state; the newer load that changed the
        // counter is the one that clears IsLoading.
        if (generation != _loadGeneration)
        {
            return;
        }

        try
        {
            // On failure the previous definition, stats and table stay in place and only the error
            // text is set; the finally block still clears IsLoading.
            if (failed)
            {
                LoadError = "データの読み込みに失敗しました。画面を開き直すか、検索し直してください。";
                return;
            }

            // A null definition from the store leaves the current one in place instead of clearing
            // the screen.
            if (refreshed is not null)
            {
                Definition = refreshed;
                NotifyDefinitionDisplaysChanged();
            }
            Stats = stats;
            NotifyStatsDisplaysChanged();
            // page is non-null here because failed stays false only when all three store calls
            // returned.
            TotalCount = page!.TotalCount;
            DisplayedCount = page.Items.Count;
            OnPropertyChanged(nameof(PagingDisplay));
            // The table is built with the possibly refreshed JoinKind, so its columns match the
            // current definition.
            _valuesTable = BuildValuesTable(page.Items, referenceLookup, Definition.JoinKind);
            OnPropertyChanged(nameof(ValuesTable));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Collects the keys to look up, deduplicated and with empty values skipped; for example race
    /// ids A, A, "", B become [A, B]. An empty page returns the empty lookup without calling the
    /// resolver.
    /// </summary>
    private Task<ImportedFeatureReferenceLookup> ResolveReferencesAsync(IReadOnlyList<ImportedFeatureValueRow> items)
    {
        if (items.Count == 0)
        {
            return Task.FromResult(ImportedFeatureReferenceLookup.Empty);
        }

        // Race ids are looked up only for Race and RaceHorse joins, and horse ids only for Horse
        // and RaceHorse joins; the other list stays empty.
        var raceIds = Definition.JoinKind is ImportedFeatureJoinKind.Race or ImportedFeatureJoinKind.RaceHorse
            ? items.Select(i => i.RaceId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList()
            : new List<string>();
        var horseIds = Definition.JoinKind is ImportedFeatureJoinKind.Horse or ImportedFeatureJoinKind.RaceHorse
            ? items.Select(i => i.KettoNum).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList()
            : new List<string>();

        return _referenceResolver.ResolveAsync(raceIds, horseIds);
    }

    /// <summary>
    /// Builds an untyped table whose column set depends on the join kind; each Rows.Add call below
    /// must list its values in the same order as the columns added here.
    /// </summary>
    private static DataView BuildValuesTable(
        IReadOnlyList<ImportedFeatureValueRow> items,
        ImportedFeatureReferenceLookup referenceLookup,
        ImportedFeatureJoinKind joinKind)
    {
        var table = new DataTable();
        switch (joinKind)
        {
            case ImportedFeatureJoinKind.Horse:
                table.Columns.Add("KettoNum", typeof(string));
                table.Columns.Add("馬名(参考)", typeof(string));
                table.Columns.Add("値", typeof(string));
                break;
            case ImportedFeatureJoinKind.Race:
                table.Columns.Add("RaceId", typeof(string));
                table.Columns.Add("レース日(参考)", typeof(string));
                table.Columns.Add("レース名(参考)", typeof(string));
                table.Columns.Add("値", typeof(string));
                break;
            // Covers RaceHorse and any other join kind, and shows both keys plus all three
            // reference columns.
            default:
                table.Columns.Add("RaceId", typeof(string));
                table.Columns.Add("KettoNum", typeof(string));
                table.Columns.Add("レース日(参考)", typeof(string));
                table.Columns.Add("レース名(参考)", typeof(string));
                table.Columns.Add("馬名(参考)", typeof(string));
                table.Columns.Add("値", typeof(string));
                break;
        }

        foreach (var item in items)
        {
            // A numeric value wins over text and is written in the invariant culture, so 1.5 shows
            // as "1.5" on any locale; a row with neither shows an empty string.
            var value = item.ValueNum.HasValue
                ? item.ValueNum.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : item.ValueText ?? string.Empty;

            switch (joinKind)
            {
                case ImportedFeatureJoinKind.Horse:
                    table.Rows.Add(item.KettoNum, referenceLookup.GetHorseName(item.KettoNum), value);
                    break;
                case ImportedFeatureJoinKind.Race:
                    table.Rows.Add(item.RaceId, referenceLookup.GetRaceDateDisplay(item.RaceId), referenceLookup.GetRaceName(item.RaceId), value);
                    break;
                default:
                    table.Rows.Add(item.RaceId, item.KettoNum, referenceLookup.GetRaceDateDisplay(item.RaceId), referenceLookup.GetRaceName(item.RaceId), referenceLookup.GetHorseName(item.KettoNum), value);
                    break;
            }
        }

        // The view of the new table is what ValuesTable exposes; it is replaced as a whole on the
        // next load.
        return table.DefaultView;
    }

    /// <summary>
    /// Searching is a full reload with the current SearchText, so the statistics and definition are
    /// refreshed too.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task SearchAsync() => await LoadAsync();

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ImportReplaceAsync() => await ShowImportDialogAsync(ImportedFeatureImportMode.Replace);

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ImportAppendAsync() => await ShowImportDialogAsync(ImportedFeatureImportMode.Merge);

    /// <summary>
    /// Replace and append use the same dialog and differ only in the mode passed in the request.
    /// </summary>
    private async Task ShowImportDialogAsync(ImportedFeatureImportMode mode)
    {
        var request = new ImportedFeatureImportDialogLaunchRequest(Definition, mode);
        var result = await _dialogCoordinator.ShowImportedFeatureImportDialogAsync(request);
        // A null result means the dialog was closed without importing, so no reload is needed.
        if (result is null)
        {
            return;
        }

        await LoadAsync();
    }

    // 取込済み0件の間はCSV書き出しを押せなくする。
    private bool CanExportCsv => CanOperate && !IsUnimported;

    [RelayCommand(CanExecute = nameof(CanExportCsv))]
    private async Task ExportCsvAsync()
    {
        // The suggested file name contains the definition id, so exports of different features do
        // not share a default name.
        var fileName = $"imported_feature_{Definition.Id}_values.csv";
        var path = _dialogCoordinator.ShowSaveCsvFileDialog(fileName);
        // A null or empty path means the save dialog was cancelled, and nothing is written.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        IsExporting = true;
        try
        {
            var count = await _templateExporter.ExportValuesAsync(Definition, path).ConfigureAwait(true);
            // The exporter's row count chooses the message: 0 gives the "no values yet" text, and
            // otherwise the count is shown.
            _dialogCoordinator.ShowMessage(count == 0 ? "まだ値が投入されていません。" : $"{count}件を書き出しました。", "CSVへ書き出し");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImportedFeatureDetailViewModel] CSVの書き出しに失敗しました (Id={Id})", Definition.Id);
            _dialogCoordinator.ShowMessage("書き出しに失敗しました。", "CSVへ書き出し");
        }
        finally
        {
            IsExporting = false;
        }
    }

    /// <summary>
    /// Confirmation and deletion are handled inside ImportedFeatureDeleteFlow; this method only
    /// keeps the busy flag set and closes the dialog afterwards.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task DeleteAsync()
    {
        IsDeleting = true;
        bool deleted;
        try
        {
            deleted = await ImportedFeatureDeleteFlow.ConfirmAndDeleteAsync(
                _store,
                _modelCatalog,
                _dialogService,
                Definition,
                nameof(ImportedFeatureDetailViewModel)).ConfigureAwait(true);
        }
        finally
        {
            // The finally block clears IsDeleting even when the flow throws; the exception itself
            // is not caught here.
            IsDeleting = false;
        }

        if (!deleted)
        {
            return;
        }

        // The dialog closes only after a confirmed deletion; a cancel leaves it open.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The properties listed here are computed from Definition, so they need an explicit
    /// notification when Definition is replaced.
    /// </summary>
    private void NotifyDefinitionDisplaysChanged()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(HasDescription));
        OnPropertyChanged(nameof(JoinKindDisplay));
        OnPropertyChanged(nameof(ScaleDisplay));
        OnPropertyChanged(nameof(RowCount));
        OnPropertyChanged(nameof(ImportedAtDisplay));
        OnPropertyChanged(nameof(SourceFileDisplay));
        OnPropertyChanged(nameof(IsUnimported));
        // RowCount can move to or from zero after a reload, which changes CanExportCsv, so the
        // export button has to re-query it.
        ExportCsvCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// These computed properties depend on both Stats and the scale, and are raised after every
    /// successful load.
    /// </summary>
    private void NotifyStatsDisplaysChanged()
    {
        OnPropertyChanged(nameof(HasNumericStats));
        OnPropertyChanged(nameof(HasTextStats));
        OnPropertyChanged(nameof(NumericStatsDisplay));
        OnPropertyChanged(nameof(TextStatsDisplay));
    }

    /// <summary>
    /// The three busy-flag handlers all refresh the command states, because CanOperate reads every
    /// one of these flags.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        NotifyOperationCommandsCanExecuteChanged();
    }

    partial void OnIsExportingChanged(bool value)
    {
        NotifyOperationCommandsCanExecuteChanged();
    }

    partial void OnIsDeletingChanged(bool value)
    {
        NotifyOperationCommandsCanExecuteChanged();
    }
}
