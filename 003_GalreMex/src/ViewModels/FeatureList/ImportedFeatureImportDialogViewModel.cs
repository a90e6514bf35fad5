/*
 * Runs a dialog that loads imported feature values from a CSV into an existing definition. It can
 * first write a template CSV for a date range; after that it previews the chosen file, checks that
 * the key and value columns exist, validates every row in the background and hands the validated
 * rows to the store. Each step triggers the next one. A new Preview runs column detection, and
 * column detection or a new value column restarts validation. A generation counter lets only the
 * newest validation publish its result. The outcome reaches the caller through the Completed or
 * Cancelled events.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Core.Utils;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using Serilog;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>持込特徴量の投入ダイアログ（テンプレート出力 → CSV読込 → プレビュー → 列と内容の検証 → 取込）。</summary>
public partial class ImportedFeatureImportDialogViewModel : ObservableObject
{
    /// <summary>分類の参考列の名前に付く目印（既定の取込ではこの列を値として扱わない）。</summary>
    private const string ReferenceColumnSuffix = "(参考)";

    private readonly IDialogCoordinator _dialogCoordinator;
    private readonly ImportedFeatureCsvReader _csvReader;
    private readonly IImportedFeatureTemplateExporter _templateExporter;
    private readonly IImportedFeatureStore _store;
    /// <summary>
    /// Shared by TriggerValidation and RunValidationAsync. Each validation run takes the next value
    /// and drops its result if the value is no longer current. Bumping the counter without starting
    /// a run therefore voids any run still in flight.
    /// </summary>
    private int _validationGeneration;

    /// <summary>
    /// ユーザーが直近で指定したテンプレート出力の期間の開始日（既定は直近1年）。
    /// </summary>
    [ObservableProperty]
    private DateTime? _templateFromDate = DateTime.Today.AddYears(-1);

    /// <summary>テンプレート出力の期間の終了日。</summary>
    [ObservableProperty]
    private DateTime? _templateToDate = DateTime.Today;

    /// <summary>「テンプレート作成」処理の実行中か（多重実行防止と完了通知用）。</summary>
    [ObservableProperty]
    private bool _isSavingTemplate;

    /// <summary>
    /// The command is disabled while IsSavingTemplate is true, because OnIsSavingTemplateChanged
    /// makes it re-query CanSaveTemplate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveTemplate))]
    private async Task SaveTemplateAsync()
    {
        // Both dates are required. An empty date picker stops here with a message, before any file
        // dialog opens.
        if (TemplateFromDate is null || TemplateToDate is null)
        {
            _dialogCoordinator.ShowMessage("期間の開始日と終了日を入力してください。", "テンプレート作成");
            return;
        }

        // Only the date parts are compared, so a start one day after the end is rejected, while
        // the same day at different times passes.
        if (TemplateFromDate.Value.Date > TemplateToDate.Value.Date)
        {
            _dialogCoordinator.ShowMessage("開始日が終了日より後になっています。期間を確認してください。", "テンプレート作成");
            return;
        }

        // The suggested name carries the lower-cased join kind; for example, RaceHorse gives
        // imported_feature_template_racehorse.csv.
        var fileName = $"imported_feature_template_{Definition.JoinKind.ToString().ToLowerInvariant()}.csv";
        var path = _dialogCoordinator.ShowSaveCsvFileDialog(fileName);
        // A null or empty path means the save dialog was dismissed, so nothing is exported and no
        // message is shown.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The flag is set before the try so that the finally block clears it on both success and
        // failure.
        IsSavingTemplate = true;
        try
        {
            // The dates are converted to the integer form the exporter takes. The exporter returns
            // a row count, and a count of zero is reported as an empty range rather than as a
            // failure.
            var fromInt = RaceIdHelper.ToDateInt(TemplateFromDate.Value);
            var toInt = RaceIdHelper.ToDateInt(TemplateToDate.Value);
            var count = await _templateExporter.ExportAsync(Definition.JoinKind, fromInt, toInt, path);
            _dialogCoordinator.ShowMessage(
                count == 0
                    ? "指定期間にデータがありません。同期状況・期間を確認してください。"
                    : $"テンプレートを保存しました ({count}行)。値列を入力して取り込んでください。",
                "テンプレート作成");
        }
        catch (Exception ex)
        {
            // The exception is logged and replaced by a generic message without being rethrown, so
            // the command always completes normally.
            Log.Warning(ex, "[ImportedFeatureImportDialogViewModel] テンプレートCSVの保存に失敗しました");
            _dialogCoordinator.ShowMessage("テンプレートの保存に失敗しました。", "テンプレート作成");
        }
        finally
        {
            IsSavingTemplate = false;
        }
    }

    private bool CanSaveTemplate() => !IsSavingTemplate;

    /// <summary>
    /// Re-queries CanSaveTemplate whenever the flag flips, which greys out the button during the
    /// export.
    /// </summary>
    partial void OnIsSavingTemplateChanged(bool value) => SaveTemplateCommand.NotifyCanExecuteChanged();

    /// <summary>投入先の持込特徴量の定義。</summary>
    public ImportedFeatureDefinition Definition { get; }

    /// <summary>取込モード（テンプレート列の出し分け）。</summary>
    public ImportedFeatureImportMode Mode { get; }

    /// <summary>元の項目へ追記か（<see cref="ImportedFeatureImportMode.Merge"/>）。</summary>
    public bool IsAppend => Mode == ImportedFeatureImportMode.Merge;

    public string JoinKindDisplay => ToJoinKindDisplay(Definition.JoinKind);

    public string ScaleDisplay => ToScaleDisplay(Definition.Scale);

    public string SummaryText =>
        $"『{Definition.Name}』({JoinKindDisplay}・{ScaleDisplay}、現在{Definition.RowCount}件) に投入します";

    /// <summary>取込方法の説明（画面下部の一文）。</summary>
    public string ModeDescription =>
        Mode == ImportedFeatureImportMode.Merge
            ? "このCSVにあるキーの値だけ上書きし、無いキーの値はそのまま残します"
            : "これまでの値をすべて捨てて、このCSVの内容にします";

    /// <summary>実行ボタンの文言。</summary>
    public string ActionButtonLabel =>
        Mode == ImportedFeatureImportMode.Merge ? "追記する" : "置換して取り込む";

    /// <summary>候補から値の列を手動で選ばせるか（候補が2件以上なら選ばせる）。</summary>
    public bool NeedsValueColumnSelection => ValueColumnCandidates.Count > 1;

    /// <summary>結合キーにレース単位RaceIdが要るか（<see cref="ImportedFeatureJoinKind.Race"/>/<see cref="ImportedFeatureJoinKind.RaceHorse"/>）。</summary>
    private bool NeedsRaceIdColumn => Definition.JoinKind is ImportedFeatureJoinKind.Race or ImportedFeatureJoinKind.RaceHorse;

    /// <summary>結合キーに血統登録番号KettoNumが要るか（<see cref="ImportedFeatureJoinKind.Horse"/>/<see cref="ImportedFeatureJoinKind.RaceHorse"/>）。</summary>
    private bool NeedsKettoNumColumn => Definition.JoinKind is ImportedFeatureJoinKind.Horse or ImportedFeatureJoinKind.RaceHorse;

    /// <summary>
    /// Maps each join kind to a label that names its key columns; an unlisted value falls back to
    /// the enum name.
    /// </summary>
    internal static string ToJoinKindDisplay(ImportedFeatureJoinKind joinKind) => joinKind switch
    {
        ImportedFeatureJoinKind.Horse => "馬(KettoNum)",
        ImportedFeatureJoinKind.Race => "レース(RaceId)",
        ImportedFeatureJoinKind.RaceHorse => "出走単位(RaceId+KettoNum)",
        _ => joinKind.ToString(),
    };

    /// <summary>
    /// Maps each scale to a short Japanese label; an unlisted value falls back to the enum name.
    /// </summary>
    internal static string ToScaleDisplay(ScaleType scale) => scale switch
    {
        ScaleType.Nominal => "名義",
        ScaleType.Ordinal => "順序",
        ScaleType.Interval => "間隔",
        ScaleType.Ratio => "比率",
        _ => scale.ToString(),
    };

    /// <summary>
    /// DetectColumns clears and refills this collection whenever the preview changes, so bindings
    /// keep the same instance.
    /// </summary>
    private readonly ObservableCollection<string> _valueColumnCandidates = [];

    public ObservableCollection<string> ValueColumnCandidates => _valueColumnCandidates;

    /// <summary>
    /// Holds the rows from the last successful validation, and these are the only rows ImportAsync
    /// sends to the store. TriggerValidation empties it before every run, so rows from an earlier
    /// file or column can never be imported.
    /// </summary>
    private IReadOnlyList<ImportedFeatureRow> _validatedRows = Array.Empty<ImportedFeatureRow>();

    [ObservableProperty]
    private string? _selectedFilePath;

    /// <summary>選択中CSVファイルの名前（パス表示を避ける）。</summary>
    public string SelectedFileName => string.IsNullOrEmpty(SelectedFilePath)
        ? string.Empty
        : Path.GetFileName(SelectedFilePath);

    /// <summary>
    /// SelectedFileName is computed from the path, so its change notice is raised here by hand.
    /// </summary>
    partial void OnSelectedFilePathChanged(string? value) => OnPropertyChanged(nameof(SelectedFileName));

    [ObservableProperty]
    private CsvPreviewResult? _preview;

    /// <summary>プレビューの表示用テーブル（ヘッダー＝列名、行＝データ）。読込エラー時はnull。</summary>
    public DataView? PreviewTable => _previewTable;

    /// <summary>
    /// PreviewTable has no setter, so OnPreviewChanged rebuilds this field and raises the change
    /// notice itself.
    /// </summary>
    private DataView? _previewTable;

    /// <summary>プレビューに読込エラーがあるか。</summary>
    public bool HasPreviewErrors => Preview is not null && Preview.Errors.Count > 0;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private string? _keyColumnError;

    [ObservableProperty]
    private string? _valueColumnError;

    [ObservableProperty]
    private string? _valueColumn;

    [ObservableProperty]
    private bool _isValidating;

    /// <summary>
    /// Null means no successful validation has happened yet, which keeps CanImport false.
    /// </summary>
    [ObservableProperty]
    private int? _rowCount;

    [ObservableProperty]
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();

    public bool HasValidationErrors => ValidationErrors.Count > 0;

    /// <summary>
    /// Reset for each newly selected file and required by CanImport.
    /// </summary>
    [ObservableProperty]
    private bool _isAcknowledged;

    [ObservableProperty]
    private bool _isImporting;

    [ObservableProperty]
    private string? _importError;

    /// <summary>
    /// All dependencies and the request are required. Definition and Mode are taken from the
    /// request once and are read-only afterwards.
    /// </summary>
    public ImportedFeatureImportDialogViewModel(
        IDialogCoordinator dialogCoordinator,
        ImportedFeatureCsvReader csvReader,
        IImportedFeatureTemplateExporter templateExporter,
        IImportedFeatureStore store,
        ImportedFeatureImportDialogLaunchRequest request)
    {
        _dialogCoordinator = dialogCoordinator ?? throw new ArgumentNullException(nameof(dialogCoordinator));
        _csvReader = csvReader ?? throw new ArgumentNullException(nameof(csvReader));
        _templateExporter = templateExporter ?? throw new ArgumentNullException(nameof(templateExporter));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        Definition = request.Definition;
        Mode = request.Mode;
    }

    /// <summary>投入完了（<see cref="ImportedFeatureImportResult.Imported"/>が成否）。</summary>
    public event EventHandler<ImportedFeatureImportResult>? Completed;

    public event EventHandler? Cancelled;

    /// <summary>
    /// Runs on every change of Preview, including the reset to null when a new file is chosen. The
    /// error flag, the table and the column detection are recomputed in that order, and
    /// DetectColumns ends by starting or clearing validation.
    /// </summary>
    partial void OnPreviewChanged(CsvPreviewResult? value)
    {
        OnPropertyChanged(nameof(HasPreviewErrors));
        _previewTable = BuildPreviewTable(value);
        OnPropertyChanged(nameof(PreviewTable));
        DetectColumns();
    }

    /// <summary>
    /// Returns null for no preview or for any read error, so the grid shows nothing instead of
    /// partial data. A header that is missing from a row becomes an empty cell; for example,
    /// headers KettoNum and 値 with a row holding only KettoNum give that value and an empty string.
    /// </summary>
    private static DataView? BuildPreviewTable(CsvPreviewResult? preview)
    {
        if (preview is null || preview.Errors.Count > 0)
            return null;
        var table = new DataTable();
        foreach (var header in preview.Headers)
            table.Columns.Add(header, typeof(string));
        foreach (var row in preview.Rows)
        {
            var values = new string[preview.Headers.Count];
            for (var i = 0; i < preview.Headers.Count; i++)
                values[i] = row.TryGetValue(preview.Headers[i], out var value) ? value : string.Empty;
            table.Rows.Add(values);
        }
        return table.DefaultView;
    }

    /// <summary>
    /// 結合キー列（<see cref="ImportedFeatureJoinKind"/>に応じて必須）と値の列の候補を判定する。
    /// 列名は固定（結合キー: KettoNum、RaceId）。値の候補は結合キー列と分類の参考列
    /// （末尾「(参考)」）を除く列。候補が1件なら自動選択、2件以上なら手動選択、0件はエラー。
    /// </summary>
    private void DetectColumns()
    {
        // Every earlier column result is cleared first, so errors from a previous file never carry
        // over.
        KeyColumnError = null;
        ValueColumnError = null;
        ValueColumnCandidates.Clear();
        // Resetting to null means that assigning the same column name again later still counts as
        // a change and revalidates the new file.
        ValueColumn = null;
        OnPropertyChanged(nameof(NeedsValueColumnSelection));
        // Without a usable preview, validation is still triggered so that it clears the old
        // results and voids any run in flight.
        if (Preview is null || Preview.Errors.Count > 0)
        {
            TriggerValidation();
            return;
        }

        var headers = Preview.Headers;

        var missingKeys = new List<string>();
        // Key headers must match exactly, including case. For RaceHorse, when both are absent, the
        // message lists KettoNum、RaceId.
        if (NeedsKettoNumColumn && !headers.Any(h => string.Equals(h, "KettoNum", StringComparison.Ordinal)))
            missingKeys.Add("KettoNum");
        if (NeedsRaceIdColumn && !headers.Any(h => string.Equals(h, "RaceId", StringComparison.Ordinal)))
            missingKeys.Add("RaceId");
        if (missingKeys.Count > 0)
        {
            KeyColumnError = string.Join("、", missingKeys) + " 列が見つかりません。テンプレートから作成してください。";
            TriggerValidation();
            return;
        }

        // Only the keys this join kind uses are excluded. For Horse, a RaceId header stays a value
        // candidate unless it ends with the reference suffix.
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        if (NeedsKettoNumColumn)
            excluded.Add("KettoNum");
        if (NeedsRaceIdColumn)
            excluded.Add("RaceId");
        // Candidates keep header order. A RaceHorse file with headers RaceId, KettoNum, 馬名(参考) and
        // 値 yields the single candidate 値.
        var candidates = headers
            .Where(h => !excluded.Contains(h) && !h.EndsWith(ReferenceColumnSuffix, StringComparison.Ordinal))
            .ToList();
        foreach (var candidate in candidates)
            ValueColumnCandidates.Add(candidate);
        OnPropertyChanged(nameof(NeedsValueColumnSelection));

        if (candidates.Count == 0)
        {
            ValueColumnError = "値の列が見つかりません。テンプレートの「値」列に数値を入力して取り込んでください。";
            TriggerValidation();
            return;
        }

        if (candidates.Count == 1)
        {
            ValueColumn = candidates[0];
            // ValueColumnは変更通知により検証を起動する。
        }
        else
        {
            // With two or more candidates, ValueColumn stays null, so this call only clears the
            // results until the user picks a column.
            TriggerValidation();
        }
    }

    /// <summary>
    /// Any change of the value column, including the reset to null, restarts validation.
    /// </summary>
    partial void OnValueColumnChanged(string? value) => TriggerValidation();

    /// <summary>全行の検証を起動し直す。検証できない状態なら世代を進めて進行中の検証の結果を捨てる。</summary>
    private void TriggerValidation()
    {
        // Results are cleared before the checks, so CanImport turns false at once whenever the
        // inputs change.
        RowCount = null;
        ValidationErrors = Array.Empty<string>();
        _validatedRows = Array.Empty<ImportedFeatureRow>();

        // Validation needs a file, no key or value column error, and a chosen value column.
        // Otherwise the generation is bumped, so a run already in flight finds itself stale.
        if (string.IsNullOrEmpty(SelectedFilePath) || KeyColumnError is not null || ValueColumnError is not null || string.IsNullOrEmpty(ValueColumn))
        {
            _validationGeneration++;
            IsValidating = false;
            return;
        }

        // The key column names are fixed, and a key the join kind does not use is passed as null.
        var mapping = new CsvImportMapping
        {
            JoinKind = Definition.JoinKind,
            RaceIdColumn = NeedsRaceIdColumn ? "RaceId" : null,
            KettoNumColumn = NeedsKettoNumColumn ? "KettoNum" : null,
            ValueColumn = ValueColumn,
            Scale = Definition.Scale,
        };
        // Started without awaiting. RunValidationAsync claims its own generation number.
        RunValidationAsync(SelectedFilePath, mapping).SafeFireAndForget(nameof(ImportedFeatureImportDialogViewModel));
    }

    /// <summary>検証の本体。世代IDと最新世代を照合し、後から始まった検証が先に始まった古い検証を上書きしないようにする。</summary>
    public async Task RunValidationAsync(string filePath, CsvImportMapping mapping)
    {
        // The generation is claimed before the first await. Any later TriggerValidation either
        // starts a newer run or bumps the counter. If runs 5 and 6 overlap, the counter is 6 when
        // run 5 finishes, so run 5 returns without touching state.
        var generation = ++_validationGeneration;
        IsValidating = true;
        CsvReadResult? result = null;
        Exception? failure = null;
        // The exception is stored rather than handled here, so the staleness check below also
        // covers failures.
        try
        {
            result = await _csvReader.ReadRowsAsync(filePath, mapping);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // A stale run also leaves IsValidating alone, because the newer run or TriggerValidation
        // now owns it.
        if (generation != _validationGeneration)
            return;

        if (failure is not null)
        {
            Log.Warning(failure, "[ImportedFeatureImportDialogViewModel] CSV全行検証に失敗しました");
            ValidationErrors = [UserErrorGuidance.File(failure, "CSVを検証できませんでした。ファイルと取込設定を確認して、再度お試しください。")];
        }
        else if (result!.Success)
        {
            // Only a successful read sets _validatedRows and RowCount, and that is what can enable
            // Import. A successful read with zero rows gives RowCount 0, which is not null.
            _validatedRows = result.Rows;
            RowCount = result.Rows.Count;
        }
        else
        {
            // The reader's errors are shown, and RowCount stays null, so Import stays disabled.
            ValidationErrors = result.Errors;
        }

        IsValidating = false;
    }

    /// <summary>
    /// All five conditions must hold together: no validation or import running, a validated row
    /// count, no errors, and the user's acknowledgment.
    /// </summary>
    public bool CanImport => !IsValidating && !IsImporting && RowCount is not null && !HasValidationErrors && IsAcknowledged;

    /// <summary>
    /// Each input of CanImport raises both the property change and the command re-query, since
    /// neither updates on its own.
    /// </summary>
    partial void OnIsValidatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnRowCountChanged(int? value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnValidationErrorsChanged(IReadOnlyList<string> value)
    {
        OnPropertyChanged(nameof(HasValidationErrors));
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsAcknowledgedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsImportingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task SelectFileAsync()
    {
        var path = _dialogCoordinator.ShowOpenCsvFileDialog();
        // A dismissed dialog leaves the current file, preview and validation untouched.
        if (string.IsNullOrEmpty(path))
            return;

        // Clearing Preview reruns column detection for the empty state, and the user must
        // acknowledge again for the new file.
        SelectedFilePath = path;
        LoadError = null;
        Preview = null;
        IsAcknowledged = false;
        ImportError = null;

        IsLoading = true;
        try
        {
            // Reads a 20-row preview. Assigning it fires OnPreviewChanged, which leads to column
            // detection and full validation.
            Preview = await _csvReader.ReadPreviewAsync(path, 20);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImportedFeatureImportDialogViewModel] CSVプレビューの読み込みに失敗しました: {Path}", path);
            LoadError = UserErrorGuidance.File(ex, "ファイルを読み込めませんでした。ファイルと設定を確認してください。");
            // Preview may already have been null, and then the assignment above raised nothing.
            // This call resets the validation state for the new path.
            TriggerValidation();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        // CanImport is checked again so that running the command directly cannot bypass its
        // conditions.
        if (!CanImport)
            return;

        IsImporting = true;
        ImportError = null;
        // Tells a store failure apart from a failure while reloading the definition, because the
        // two get different messages.
        bool importCompleted = false;
        try
        {
            // 投入は検証済みの行だけで行う。取り込み成功と画面更新は分けて扱う。
            await _store.ImportAsync(Definition, _validatedRows, Mode);
            importCompleted = true;
            // If the store returns no definition, the old one is reported instead.
            var updated = await _store.GetDefinitionAsync(Definition.Id) ?? Definition;
            // Completed is raised only after a successful import. Failures stay inside the dialog
            // through ImportError.
            Completed?.Invoke(this, new ImportedFeatureImportResult { Definition = updated, Imported = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImportedFeatureImportDialogViewModel] 持込特徴量の投入に失敗しました (Id={Id})", Definition.Id);
            ImportError = importCompleted
                ? "取り込みは完了しましたが、画面の更新に失敗しました。画面を開き直して取り込んだ内容を確認してください。"
                : UserErrorGuidance.File(ex, "取込に失敗しました。CSVの内容と取込設定を確認してください。");
        }
        finally
        {
            IsImporting = false;
        }
    }

    [RelayCommand]
    private void Cancel()
        => Cancelled?.Invoke(this, EventArgs.Empty);
}
