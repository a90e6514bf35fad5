// 責務: 持込特徴量定義 (ImportedFeatureDefinition) の新規作成ダイアログの ViewModel。
//   - Name / Id / JoinKind / Scale / Description の五つを保持し、ImportedFeatureDefinitionValidator で
//     検証する
//   - Name を入力すると FeatureWizardStep3ViewModel.SuggestId 由来の ID が自動入力される (ユーザー
//     が Id を手動編集したら上書きを止める)
//   - 作成ボタンで空の定義を IImportedFeatureStore.ImportAsync(_, 空, Replace) で永続化する
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using Nordatra.WpfFoundation.Services;
using GalreMex.ViewModels.FeatureList.Wizard;
using Serilog;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>持込特徴量定義 新規作成ダイアログの ViewModel。</summary>
public partial class ImportedFeatureDefinitionDialogViewModel : ObservableObject
{
    private readonly ImportedFeatureDefinitionValidator _validator;
    private readonly IImportedFeatureStore _store;
    private readonly IReadOnlySet<string> _knownIds;

    /// <summary>ユーザーが Id を手で編集したら、Name 入力による Id 自動入力を止める。</summary>
    private bool _idManuallyOverridden;

    /// <summary>Name 入力で Id を自動入力するための programmatic 変更フラグ (Id 手動編集扱いを避ける)。</summary>
    private bool _settingProgrammatically;

    /// <summary>
    /// programmatic な設定で発火する Id 変更通知が、ユーザーの手動編集とみなされないよう
    /// _settingProgrammatically を立てて抑止する。
    /// </summary>
    private void SetProgrammatically(Action set)
    {
        // The previous value is restored rather than cleared, so a nested call cannot switch the
        // flag off while an outer call still needs it.
        bool previous = _settingProgrammatically;
        _settingProgrammatically = true;
        try { set(); }
        finally { _settingProgrammatically = previous; }
    }

    /// <summary>
    /// Name から決定的に導出した Id が既存と衝突する場合に末尾 "_N" を付加して返す
    /// （_N は 2, 3, ... を順に試す）。
    /// </summary>
    private string SuggestUniqueId(string? name)
    {
        // If the base id is "speed" and _knownIds holds "speed" and "speed_2", the loop below
        // returns "speed_3".
        string baseId = FeatureWizardStep3ViewModel.SuggestId(name);
        // A name from which no base id can be derived falls back to the "imported_feature_N"
        // pattern instead of leaving Id empty.
        if (string.IsNullOrEmpty(baseId))
            return GenerateFallbackId();
        if (!_knownIds.Contains(baseId))
            return baseId;

        // The loop has no upper bound and ends at the first suffix that is not in _knownIds.
        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{baseId}_{suffix}";
            if (!_knownIds.Contains(candidate))
                return candidate;
        }
    }

    private string GenerateFallbackId()
    {
        // "imported_feature_N" の N を 1, 2, ... と試して最初に空いていた候補を返す。
        int n = 1;
        while (true)
        {
            // With "imported_feature_1" already known, the first pass fails and the second returns
            // "imported_feature_2".
            string candidate = $"imported_feature_{n}";
            if (!_knownIds.Contains(candidate))
                return candidate;
            n++;
        }
    }

    public ImportedFeatureDefinitionDialogViewModel(
        ImportedFeatureDefinitionValidator validator,
        IImportedFeatureStore store,
        IReadOnlySet<string> knownIds)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _knownIds = knownIds ?? throw new ArgumentNullException(nameof(knownIds));

        // Validating once here fills ValidationErrors and IsValid for the initial empty fields, so
        // the create command's state is correct before the user types anything.
        Revalidate();
    }

    /// <summary>作成成功時に発火する。引数は Store から再読み込みした定義（取得できなければ下書き）。</summary>
    public event EventHandler<ImportedFeatureDefinition>? Completed;
    public event EventHandler? Cancelled;

    public IReadOnlyList<LabeledValue<ImportedFeatureJoinKind>> JoinKindChoices { get; } = new List<LabeledValue<ImportedFeatureJoinKind>>
    {
        new(ImportedFeatureJoinKind.Horse,      "馬(KettoNum) - 全レースで同値"),
        new(ImportedFeatureJoinKind.Race,       "レース(RaceId) - 同一レースの全馬が同値"),
        new(ImportedFeatureJoinKind.RaceHorse, "出走単位(RaceId+KettoNum)"),
    };

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string? _description;

    /// <summary>
    /// JoinKind is written by hand instead of using [ObservableProperty]; setting the same value is
    /// ignored, and any real change is followed by revalidation.
    /// </summary>
    public ImportedFeatureJoinKind JoinKind
    {
        get => _joinKind;
        set
        {
            if (_joinKind == value) return;
            _joinKind = value;
            OnPropertyChanged();
            Revalidate();
        }
    }
    /// <summary>
    /// No initializer, so the initial JoinKind is the enum's default value.
    /// </summary>
    private ImportedFeatureJoinKind _joinKind;

    /// <summary>尺度型 (ScaleType)。既定値は Ratio。</summary>
    public ScaleType Scale
    {
        get => _scale;
        set
        {
            if (_scale == value) return;
            _scale = value;
            OnPropertyChanged();
            Revalidate();
        }
    }
    private ScaleType _scale = ScaleType.Ratio;

    public IReadOnlyList<LabeledValue<ScaleType>> ScaleChoices { get; } = new List<LabeledValue<ScaleType>>
    {
        new(ScaleType.Nominal,  "名義"),
        new(ScaleType.Ordinal,  "順序"),
        new(ScaleType.Interval, "間隔"),
        new(ScaleType.Ratio,    "比率"),
    };

    /// <summary>
    /// Revalidate replaces this list as a whole, and IsValid is derived from its count.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _validationErrors = Array.Empty<string>();

    /// <summary>
    /// IsValid has no backing field, so Revalidate must raise its change notification explicitly.
    /// </summary>
    public bool IsValid => ValidationErrors.Count == 0;

    /// <summary>
    /// Runs after the generated Name setter has stored a changed value; the suggested Id is
    /// assigned inside SetProgrammatically so that OnIdChanged does not treat it as a manual edit.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        if (!_idManuallyOverridden)
        {
            // Assigning Id runs OnIdChanged and its own Revalidate, so a name change validates
            // twice.
            SetProgrammatically(() => Id = SuggestUniqueId(value));
        }
        Revalidate();
    }

    /// <summary>
    /// Any change made outside SetProgrammatically latches _idManuallyOverridden. Nothing in this
    /// class resets it, so clearing the Id box does not resume auto-fill.
    /// </summary>
    partial void OnIdChanged(string value)
    {
        if (!_settingProgrammatically)
        {
            _idManuallyOverridden = true;
        }
        Revalidate();
    }

    partial void OnDescriptionChanged(string? value) => Revalidate();

    private void Revalidate()
    {
        // The draft is rebuilt from the current property values each time, so validation always
        // sees every field together.
        var draft = BuildDraftDefinition();
        ValidationErrors = _validator.Validate(draft, _knownIds);
        OnPropertyChanged(nameof(IsValid));
        // CanCreate reads IsValid, so the command must re-query it after every validation.
        CreateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Public so callers can read the same draft that is validated and saved. A whitespace-only
    /// Description becomes null, and a null Id or Name becomes an empty string.
    /// </summary>
    public ImportedFeatureDefinition BuildDraftDefinition() => new()
    {
        Id = Id ?? string.Empty,
        Name = Name ?? string.Empty,
        Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
        JoinKind = JoinKind,
        Scale = Scale,
    };

    [ObservableProperty]
    private bool _isCreating;

    [ObservableProperty]
    private string? _createError;

    /// <summary>
    /// CanCreate also depends on IsCreating, so toggling it must refresh the command's enabled
    /// state.
    /// </summary>
    partial void OnIsCreatingChanged(bool value) => CreateCommand.NotifyCanExecuteChanged();

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // 作成中の多重起動を防ぐ。
        if (!CanCreate())
        {
            // The check is repeated inside the body because the method can run even when the
            // button's enabled state has not yet been refreshed.
            return;
        }

        // Setting this before the first await disables the command through OnIsCreatingChanged for
        // the whole operation.
        IsCreating = true;
        CreateError = null;

        var draft = BuildDraftDefinition();
        try
        {
            // Passing zero rows with Replace stores the definition itself with no data rows
            // attached.
            await _store.ImportAsync(draft, Array.Empty<ImportedFeatureRow>(), ImportedFeatureImportMode.Replace);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ImportedFeatureDefinitionDialogViewModel] 持込特徴量の定義作成に失敗しました");
            // On failure the message is shown through CreateError and IsCreating is reset so the
            // user can retry; Completed is not raised.
            CreateError = $"作成に失敗しました: {ex.Message}";
            IsCreating = false;
            return;
        }

        // Completed に渡す定義は、Store から取り直した最新値を使う。
        ImportedFeatureDefinition storedDefinition;
        try
        {
            // A null result from the store is treated like a failed reload and replaced by the
            // draft.
            storedDefinition = await _store.GetDefinitionAsync(draft.Id) ?? draft;
        }
        catch (Exception ex)
        {
            // 再読み込みに失敗しても定義自体は保存済みなので、下書きで代替して Completed を続ける。
            Log.Warning(ex, "[ImportedFeatureDefinitionDialogViewModel] 持込特徴量の定義作成後の再読込に失敗しました。下書き値で代替します");
            storedDefinition = draft;
        }

        try
        {
            // The finally block resets IsCreating even if a Completed handler throws, but that
            // exception still escapes the command.
            Completed?.Invoke(this, storedDefinition);
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>
    /// Creation requires a clean validation result and no create operation in progress.
    /// </summary>
    private bool CanCreate() => IsValid && !IsCreating;

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// 「持込特徴量定義 削除」の確認ダイアログ付きフロー。削除確認メッセージ・モデル利用状況警告確認・
/// SavedModelInfo.ImportedFeatures からの走査・IImportedFeatureStore.DeleteAsync・失敗時の Log/UI 通達を
/// 1 経路に集約する。
/// </summary>
internal static class ImportedFeatureDeleteFlow
{
    /// <summary>
    /// 持込特徴量定義 <paramref name="definition"/> の削除確認ダイアログ → 利用モデル警告確認 →
    /// <see cref="IImportedFeatureStore.DeleteAsync"/> を行い、削除に成功した場合のみ true を返す。
    /// </summary>
    public static async Task<bool> ConfirmAndDeleteAsync(
        IImportedFeatureStore store,
        IModelCatalog modelCatalog,
        IDialogService dialogService,
        ImportedFeatureDefinition definition,
        string logCategory)
    {
        // The models that use the definition before the dialog is shown are kept as the baseline
        // for the check after confirmation.
        IReadOnlyList<SavedModelInfo> usingModels;
        try
        {
            ModelCatalogSnapshot modelSnapshot = modelCatalog.Snapshot;
            if (modelSnapshot.HasLoadFailures)
            {
                // モデル一覧の読込に失敗している場合は利用状況が不明なため中止する。
                return AbortBecauseModelUsageIsUnknown(dialogService, logCategory);
            }
            usingModels = FindUsingModels(modelSnapshot.Models, definition.Id);
        }
        catch (Exception ex)
        {
            // Any exception while reading the snapshot ends the flow with false, before any
            // confirmation is shown.
            Log.Warning(ex, "[{Category}] 削除前のモデル利用状況確認に失敗しました", logCategory);
            dialogService.ShowError("モデルの利用状況を確認できないため、持込特徴量を削除できません。", "持込特徴量の削除");
            return false;
        }

        string message;
        // The warning text lists the using models' names so the user sees what will be affected
        // before confirming.
        if (usingModels.Count > 0)
        {
            string modelNames = string.Join("、", usingModels.Select(m => m.Name));
            message =
                $"次のモデルがこの持込特徴量 '{definition.Name}' を使用しています。" +
                $"削除すると、これらのモデルの予測結果が変わります: {modelNames}\n\n" +
                "削除しますか？";
        }
        else
        {
            message = $"持込特徴量 '{definition.Name}' を削除しますか？";
        }

        // If the user declines, the method returns false and nothing is deleted.
        if (!dialogService.Confirm(message, "持込特徴量の削除"))
            return false;

        try
        {
            // The bool returned by the callback becomes this method's result; deletion runs only
            // inside this callback.
            return await modelCatalog.ExecuteWithStableSnapshotAsync(async latestSnapshot =>
            {
                if (latestSnapshot.HasLoadFailures)
                {
                    // 最新スナップショット取得時点でも読込失敗を確認する。
                    return AbortBecauseModelUsageIsUnknown(dialogService, logCategory);
                }

                // Confirm ダイアログ表示中に利用モデル集合が変わっていないかを最新スナップショットで
                // 再確認し、変わっていたら削除を見送る。
                IReadOnlyList<SavedModelInfo> latestUsingModels = FindUsingModels(latestSnapshot.Models, definition.Id);
                // Names are sorted ordinally on both sides, so only the order can differ. For
                // example, [B, A] against a baseline of [A, B] passes, while [A, B] against [A]
                // aborts. Repeated names count as separate entries.
                if (!latestUsingModels.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(
                        usingModels.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    Log.Warning("[{Category}] 削除確認中に持込特徴量の利用モデル集合が変化したため削除を中止しました", logCategory);
                    dialogService.ShowWarning("モデルの利用状況が変更されたため、持込特徴量の削除を中止しました。もう一度お試しください。", "持込特徴量の削除");
                    return false;
                }

                try
                {
                    // The only path that returns true.
                    await store.DeleteAsync(definition.Id);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[{Category}] 持込特徴量 '{Name}' (Id={Id}) の削除に失敗しました。",
                        logCategory, definition.Name, definition.Id);
                    dialogService.ShowError("持込特徴量の削除に失敗しました。", "持込特徴量の削除");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            // Exceptions thrown by ExecuteWithStableSnapshotAsync or by the callback outside its
            // inner try are reported here and yield false.
            Log.Warning(ex, "[{Category}] 削除直前のモデル利用状況再確認に失敗しました", logCategory);
            dialogService.ShowError("モデルの利用状況を確認できないため、持込特徴量を削除できません。", "持込特徴量の削除");
            return false;
        }
    }

    /// <summary>モデル一覧の読込失敗を理由に削除前のモデル利用状況確認を打ち切る。</summary>
    private static bool AbortBecauseModelUsageIsUnknown(IDialogService dialogService, string logCategory)
    {
        // Shared by both checks, so an unknown usage state is logged and reported the same way
        // before and after confirmation.
        Log.Warning("[{Category}] 削除前のモデル利用状況確認でモデル一覧の読込失敗を検出しました", logCategory);
        dialogService.ShowError("モデルの利用状況を確認できないため、持込特徴量を削除できません。", "持込特徴量の削除");
        return false;
    }

    /// <summary>
    /// A model counts as using the definition when any of its imported definitions has an exactly
    /// equal Id. A null ImportedFeatures makes the comparison false, which excludes that model.
    /// ToList materializes the result so the later comparisons work on a fixed list.
    /// </summary>
    private static IReadOnlyList<SavedModelInfo> FindUsingModels(
        IReadOnlyList<SavedModelInfo> models,
        string definitionId)
        => models
            .Where(m => m.ImportedFeatures?.Definitions.Any(d => d.Id == definitionId) == true)
            .ToList();
}
