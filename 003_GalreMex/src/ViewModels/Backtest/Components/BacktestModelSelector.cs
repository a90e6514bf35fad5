/*
 * Keeps the backtest screen's choice of one saved model plus any number of baseline predictors,
 * and exposes derived flags, a filter summary and catalog and runtime messages for binding. Model
 * lists enter through LoadModels for a first build or RefreshModels for a reload. Both replace
 * SavedModels and then set SelectedModel with help from a ModelSelectionMemory, and each change of
 * SelectedModel is passed back to that memory. Two models count as the same when Name and
 * CreatedAt match, so a reload that yields new instances can keep the selection. Baselines carry
 * their own IsSelected flag and a chart color fixed by their load order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Backtest;
using GalreMex.Services.Inference;
using GalreMex.Services.Settings;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Shared;
using OxyPlot;
using Nordatra.WpfFoundation.Charts;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// モデル選択コンポーネント
/// 保存済みモデルとベースラインの選択を管理
/// </summary>
public partial class BacktestModelSelector : ObservableObject
{
    #region バインディングプロパティ

    /// <summary>
    /// モデル選択メモリ（画面を離れて戻っても選択維持）
    /// </summary>
    private readonly ModelSelectionMemory _memory = new();

    /// <summary>
    /// 最後に反映したモデル一覧
    /// </summary>
    private IReadOnlyList<SavedModelInfo>? _lastAppliedModels;

    /// <summary>
    /// 利用可能な保存済みモデル一覧
    /// </summary>
    public ObservableCollection<SavedModelInfo> SavedModels { get; } = [];

    /// <summary>
    /// 選択可能なベースライン一覧
    /// </summary>
    public ObservableCollection<SelectableBaselineInfo> SelectableBaselines { get; } = [];

    /// <summary>
    /// 選択されたモデル
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedModel))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(SelectedModelFilterSummary))]
    [NotifyPropertyChangedFor(nameof(IsSelectedModelCatalogCompatible))]
    [NotifyPropertyChangedFor(nameof(CatalogWarningMessage))]
    [NotifyPropertyChangedFor(nameof(RuntimeBlockReason))]
    private SavedModelInfo? _selectedModel;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so each new selection
    /// is handed to the memory, including null and the values set while loading.
    /// </summary>
    partial void OnSelectedModelChanged(SavedModelInfo? value) => _memory.Remember(value);

    /// <summary>
    /// モデル選択メモリを設定画面と共有する（読み込み前に配線する）
    /// </summary>
    public void UseSelectionMemory(IModelSelectionStore store, ModelSelectionSlot slot)
        => _memory.Attach(store, slot);

    /// <summary>
    /// モデルが選択されているかどうか
    /// </summary>
    public bool HasSelectedModel => SelectedModel != null;

    /// <summary>
    /// 選択されたモデルが現在のカタログと互換性があるかどうか
    /// </summary>
    public bool IsSelectedModelCatalogCompatible => SelectedModel?.IsCatalogCompatible == true;

    /// <summary>
    /// カタログ互換性の警告メッセージ
    /// </summary>
    public string CatalogWarningMessage
    {
        get
        {
            // Only a model whose IsCatalogCompatible is false yields the warning; having no
            // selection gives the empty string, the same as a compatible model.
            if (SelectedModel is { IsCatalogCompatible: false })
            {
                return "このモデルは現在の特徴量カタログと互換性がないため使用できません。モデルを再学習してください。";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// 実行時ゲートを通っていない理由（通れていれば空文字）。
    /// 状態と原因の表示。
    /// </summary>
    public string RuntimeBlockReason
        => TorchSharpModelRuntimeGate.GetBlockReason(SelectedModel, GetLibtorchRuntimeAvailability);

    /// <summary>
    /// 実行時検出の差し替え口（テストでは注入して環境非依存にする）
    /// </summary>
    public Func<LibtorchRuntimeAvailability> GetLibtorchRuntimeAvailability { get; set; } = LibtorchRuntimeInventory.Evaluate;

    /// <summary>
    /// 選択されたベースラインがあるかどうか
    /// </summary>
    public bool HasSelectedBaselines => SelectableBaselines.Any(b => b.IsSelected);

    /// <summary>
    /// 何か選択されているかどうか（モデルまたはベースライン）
    /// </summary>
    public bool HasSelection => HasSelectedModel || HasSelectedBaselines;

    /// <summary>
    /// 選択されたベースライン一覧
    /// </summary>
    public IReadOnlyList<SelectableBaselineInfo> SelectedBaselines
        => SelectableBaselines.Where(b => b.IsSelected).ToList();

    /// <summary>
    /// 選択されたモデルのフィルタ条件サマリ
    /// </summary>
    public string SelectedModelFilterSummary => FormatFilterSummary(SelectedModel?.TrainingFilter);

    /// <summary>
    /// Builds the text from exclusions only: each flag that is off adds one part. A filter that
    /// includes everything gives "フィルタ: 全レース対象", which differs from the null case. Example: dirt
    /// off, a custom distance of 1200 to 1600, and two courses give "フィルタ: ダート除外, 距離: 1200-1600m,
    /// 2場指定".
    /// </summary>
    private static string FormatFilterSummary(GalreMex.Services.ModelConfig.Models.FilterConfig? filter)
    {
        if (filter == null)
        {
            return "フィルタ条件: なし（全レース対象）";
        }

        var parts = new List<string>();

        // 馬場種別
        if (!filter.IncludeTurf) parts.Add("芝除外");
        if (!filter.IncludeDirt) parts.Add("ダート除外");
        if (!filter.IncludeSteeplechase) parts.Add("障害除外");

        // 距離カテゴリ
        if (filter.UseCustomDistance)
        {
            // A custom range replaces the five distance categories, and their flags are then not
            // shown at all.
            parts.Add($"距離: {filter.CustomMinDistance}-{filter.CustomMaxDistance}m");
        }
        else
        {
            if (!filter.IncludeSprint) parts.Add("短距離除外");
            if (!filter.IncludeMile) parts.Add("マイル除外");
            if (!filter.IncludeMiddle) parts.Add("中距離除外");
            if (!filter.IncludeClassic) parts.Add("クラシック除外");
            if (!filter.IncludeLong) parts.Add("長距離除外");
        }

        // 競馬場
        if (filter.IncludedCourses?.Count > 0)
        {
            // Only the number of courses is shown; a null or empty list adds nothing.
            parts.Add($"{filter.IncludedCourses.Count}場指定");
        }

        // レースグレード
        if (!filter.IncludeGraded) parts.Add("重賞除外");
        if (!filter.IncludeNewcomer) parts.Add("新馬除外");
        if (!filter.IncludeMaiden) parts.Add("未勝利除外");

        return parts.Count > 0 ? "フィルタ: " + string.Join(", ", parts) : "フィルタ: 全レース対象";
    }

    #endregion

    #region 公開メソッド

    /// <summary>
    /// 保存済みモデル一覧を読み込む（画面の初回表示時）。
    /// メモリがあればそのモデルを復元要求する。
    /// </summary>
    public void LoadModels(IModelStorageService modelStorageService)
    {
        LoadModels(modelStorageService.GetAllSavedModels());
    }

    /// <summary>
    /// 与えられた配列からモデル一覧を構築する（GetAllSavedModels を再呼出しすると
    /// 「経過の判定根拠」と「メモリ照合」でディスク読込が倍化するため分離）
    /// </summary>
    public void LoadModels(IReadOnlyList<SavedModelInfo> models)
    {
        // The scope stays open until the method returns, so the clear, the null assignment and the
        // final pick all happen inside it; when RefreshModelsCore calls this, the scope nests
        // inside the caller's.
        using var restore = _memory.BeginRestore();

        SavedModels.Clear();
        // Cleared before the list is refilled so SelectedModel never points at an entry of the
        // emptied list while new items are added.
        SelectedModel = null;
        foreach (var model in models)
        {
            SavedModels.Add(model);
        }

        // 初回表示はメモリから、取れなければ先頭（選択しないままは不安定なので必ず選ぶ）
        SelectedModel = _memory.PickInitial(SavedModels, true);
    }

    /// <summary>
    /// ベースライン一覧を読み込む
    /// </summary>
    public void LoadBaselines(IBaselinePredictionService baselinePredictionService)
    {
        // ベースライン用の色を割り当て（色が足りなければグレー）
        SelectableBaselines.Clear();
        // Each call builds new wrappers for every baseline, so earlier IsSelected states and
        // results are dropped.
        var baselines = baselinePredictionService.GetAvailableBaselines();
        var colorIndex = 0;

        foreach (var baseline in baselines)
        {
            // Colors follow load order. With five baselines, the first three get orange,
            // blue-violet and hot pink, and the fourth and fifth get neutral gray.
            var color = colorIndex < BaselineColors.Length ? BaselineColors[colorIndex] : OxyPlotSeriesPalette.NeutralGray;
            var selectableBaseline = new SelectableBaselineInfo(baseline, color);
            // 選択状態が変わったら、選択に依存するプロパティの変更を通知する
            selectableBaseline.PropertyChanged += (_, e) =>
            {
                // HasSelectedBaselines, HasSelection and SelectedBaselines are computed from the
                // wrappers. Without this forwarding, bound views would not refresh when a baseline
                // is ticked.
                if (e.PropertyName == nameof(SelectableBaselineInfo.IsSelected))
                {
                    OnPropertyChanged(nameof(HasSelectedBaselines));
                    OnPropertyChanged(nameof(HasSelection));
                    OnPropertyChanged(nameof(SelectedBaselines));
                }
            };
            SelectableBaselines.Add(selectableBaseline);
            colorIndex++;
        }
    }

    /// <summary>
    /// モデル一覧を再読み込み（可能なら選択を維持）
    /// </summary>
    public void RefreshModels(IModelStorageService modelStorageService)
    {
        RefreshModelsCore(modelStorageService.GetAllSavedModels());
    }

    /// <summary>
    /// 与えられた配列でモデル一覧を更新する。
    /// 同じ配列参照のままなら何もしない（毎描画の判定で GetAllSavedModels を
    /// 呼ぶとディスク読込が倍化する。生成直後など前回と同じ配列を渡す経路の入口）。
    /// </summary>
    public void RefreshModels(IReadOnlyList<SavedModelInfo> models)
    {
        // Only reference identity is compared, so a new list with identical contents still goes
        // through the full rebuild.
        if (ReferenceEquals(models, _lastAppliedModels)) return;
        RefreshModelsCore(models);
    }

    private void RefreshModelsCore(IReadOnlyList<SavedModelInfo> models)
    {
        // Recorded before any other work so a repeated call with this same list returns at once.
        _lastAppliedModels = models;
        var previousSelection = SelectedModel;
        var previousName = previousSelection?.Name;

        // When the current model is still present and the memory does not ask for a different one,
        // the list is replaced and SelectedModel is pointed at the matching new instance inside a
        // restore scope.
        if (previousSelection != null && CanPreserveSelection(models, previousSelection))
        {
            ReplaceSavedModelsPreservingSelection(models);
            using (_memory.BeginRestore())
            {
                // FindSameEntity cannot return null here, because CanPreserveSelection has just
                // found the match in this same list.
                SelectedModel = FindSameEntity(models, previousSelection);
            }
            return;
        }

        using var restore = _memory.BeginRestore();
        // Falls back to the full load, where the memory or else the first entry supplies the
        // selection.
        LoadModels(models);

        // メモリから選択を復元できた場合は何もしない
        if (_memory.LastPickRestoredFromMemory)
        {
            return;
        }

        // 直前の選択と同名のモデルがあれば、それを選択し直す
        if (!string.IsNullOrEmpty(previousName))
        {
            // Reached when LoadModels took the first entry. The name alone is matched, so a model
            // with a new CreatedAt still counts. Example: the previous selection is "A" and the
            // new list is [B, A with a new time]; LoadModels picks B, and this loop reassigns A.
            foreach (var model in SavedModels)
            {
                if (model.Name == previousName)
                {
                    SelectedModel = model;
                    break;
                }
            }
        }
    }

    private bool CanPreserveSelection(IReadOnlyList<SavedModelInfo> models, SavedModelInfo previousSelection)
    {
        // 同一性は名前と作成時刻で判定する。新しい一覧に同一モデルがなければ維持できない
        if (FindSameEntity(models, previousSelection) == null)
        {
            return false;
        }

        // PickInitial is run on the new list only to consult the memory; its result is compared,
        // not assigned. Example: A is selected and the memory restores B from the list, so this
        // returns false and the full load path ends up on B.
        var picked = _memory.PickInitial(models, true);
        if (_memory.LastPickRestoredFromMemory && picked != null && !IsSameEntity(picked, previousSelection))
        {
            return false;
        }

        return true;
    }

    private void ReplaceSavedModelsPreservingSelection(IReadOnlyList<SavedModelInfo> models)
    {
        // Clearing the list raises a collection reset while SelectedModel still refers to the old
        // instance; the caller then points SelectedModel at the matching new instance.
        SavedModels.Clear();
        foreach (var model in models)
        {
            SavedModels.Add(model);
        }
    }

    /// <summary>
    /// 同一モデルかどうか（名前と作成時刻で判定）
    /// </summary>
    private static bool IsSameEntity(SavedModelInfo a, SavedModelInfo b)
        => string.Equals(a.Name, b.Name, StringComparison.Ordinal) && a.CreatedAt == b.CreatedAt;

    /// <summary>
    /// target と同一モデルの候補を <paramref name="models"/> から取り出す（最初の一件。なければ null）
    /// </summary>
    private static SavedModelInfo? FindSameEntity(IReadOnlyList<SavedModelInfo> models, SavedModelInfo target)
    {
        foreach (var model in models)
        {
            // The first match wins, so entries that share Name and CreatedAt resolve to the
            // earliest.
            if (IsSameEntity(model, target)) return model;
        }
        return null;
    }

    /// <summary>
    /// 選択をクリアする
    /// </summary>
    public void ClearSelection()
    {
        // Each IsSelected = false goes through the wrapper's PropertyChanged handler, so the
        // selection-dependent properties are notified once per baseline.
        SelectedModel = null;
        foreach (var baseline in SelectableBaselines)
        {
            baseline.IsSelected = false;
        }
    }

    /// <summary>
    /// ベースライン結果をクリアする
    /// </summary>
    public void ClearBaselineResults()
    {
        foreach (var baseline in SelectableBaselines)
        {
            // Only the results are dropped; the selection and colors stay, so the same baselines
            // can be run again.
            baseline.Result = null;
        }
    }

    /// <summary>ベースラインシリーズの色。シリーズ・凡例・パネルのドットが同一ソースで色付けする</summary>
    private static readonly OxyColor[] BaselineColors =
    [
        OxyPlotSeriesPalette.Orange,
        OxyPlotSeriesPalette.BlueViolet,
        OxyPlotSeriesPalette.HotPink
    ];

    #endregion
}
