/*
 * Lets the user choose which columns are used, which past-race columns are included and how many
 * past races they cover, and keeps the model config and a sample preview in step with those
 * choices. The constructor builds three helper components that share this view model's live
 * collections and receive getters and setters as delegates. The catalog loader fills the lists,
 * the config writer copies the selections into the shared config, and the sample coordinator
 * recomputes the preview. Every change to the selection runs the same sequence: write the config,
 * refresh the sample, then raise the count notifications. Restoring past-race settings from the
 * config is guarded by a flag so that it does not trigger a sample recompute.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services;
using GalreMex.Services.Inference;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using Nordatra.WpfFoundation.Services;
using Serilog;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using GalreMex.ViewModels.Wizard.Components;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// Step3（カラム選択）のViewModel
/// </summary>
public partial class Step3ColumnSelectionViewModel : ObservableObject
{
    /// <summary>
    /// The same config instance is handed to all three components, so reads and writes by any of
    /// them act on one shared object.
    /// </summary>
    private readonly ModelConfig _config;
    /// <summary>
    /// Fixed at construction and passed to the components as a getter delegate, so they always see
    /// this one value.
    /// </summary>
    private readonly bool _canPastRaceData;
    /// <summary>
    /// True only while RefreshPastRaceColumns copies the saved settings back into the properties,
    /// so the change handlers update the config but skip the sample recompute.
    /// </summary>
    private bool _isRestoringPastRaceSettings;
    /// <summary>
    /// Owns filling the column lists and calls back into this view model through the delegates
    /// passed in the constructor.
    /// </summary>
    private readonly Step3ColumnCatalogLoader _catalogLoader;
    /// <summary>
    /// Reads UsedColumns, UnusedColumns and PastRaceColumns directly and the past-race flags
    /// through getters, so it always writes their state at call time.
    /// </summary>
    private readonly Step3ConfigWriter _configWriter;
    /// <summary>
    /// Reports its results only through the setter delegates for SampleData, IsSampleComputing and
    /// SampleComputeTask.
    /// </summary>
    private readonly Step3SampleDataCoordinator _sampleCoordinator;
    /// <summary>
    /// Written through the coordinator's setter delegate rather than by this class's own methods.
    /// </summary>
    private bool _isSampleComputing;

    /// <summary>
    /// サンプルデータ計算中フラグ
    /// </summary>
    public bool IsSampleComputing
    {
        get => _isSampleComputing;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        private set => SetProperty(ref _isSampleComputing, value);
    }

    /// <summary>
    /// サンプルデータ計算タスク（Step4でUIブロックなしに待機するため）
    /// </summary>
    public Task? SampleComputeTask { get; private set; }

    /// <summary>
    /// 過去走データ利用可能か（Proプラン限定）
    /// </summary>
    public bool CanPastRaceData => _canPastRaceData;

    /// <summary>
    /// 過去走データ非対応時のメッセージ
    /// </summary>
    public string PastRaceDisabledMessage
    {
        get
        {
            if (!_canPastRaceData)
                return "過去走データは Pro プランでご利用いただけます";
            // An empty string when past-race data is allowed, so a bound message has no visible
            // text.
            return string.Empty;
        }
    }

    /// <summary>
    /// 未使用カラムのリスト
    /// </summary>
    public ObservableCollection<ColumnRoleItem> UnusedColumns { get; } = [];

    /// <summary>
    /// 使用中カラムのリスト
    /// </summary>
    public ObservableCollection<ColumnRoleItem> UsedColumns { get; } = [];

    /// <summary>
    /// 馬ベースカラムのリスト（時系列18項目に展開される対象）
    /// </summary>
    public ObservableCollection<HorseBaseColumnItem> HorseBaseColumns { get; } = [];

    /// <summary>
    /// Set only by the catalog loader through its setter delegate.
    /// </summary>
    [ObservableProperty]
    private bool _showHorseColumns;

    /// <summary>
    /// Set by the catalog loader, and also read by the config writer through a getter.
    /// </summary>
    [ObservableProperty]
    private bool _showPastRaceSettings;

    /// <summary>
    /// Changing this runs OnPastRaceEnabledChanged and re-raises PastRaceColumnCount, which returns
    /// 0 while it is false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PastRaceColumnCount))]
    private bool _pastRaceEnabled;

    /// <summary>
    /// The default of 5 matches the fallback used when the saved config has no past-race count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PastRaceColumnCount))]
    private int _pastRaceCount = 5;

    /// <summary>
    /// 直近N走の選択肢
    /// </summary>
    public IReadOnlyList<int> PastRaceCountOptions { get; } = [1, 2, 3, 4, 5];

    /// <summary>
    /// サンプルデータ（プレビュー用）
    /// </summary>
    [ObservableProperty]
    private DataTable? _sampleData;

    /// <summary>
    /// 過去走カラムリスト
    /// </summary>
    public ObservableCollection<PastRaceColumnItem> PastRaceColumns { get; } = [];

    /// <summary>
    /// 未使用リストで選択されたアイテム
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveToUsedCommand))]
    private ColumnRoleItem? _selectedUnusedItem;

    /// <summary>
    /// 使用中リストで選択されたアイテム
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveToUnusedCommand))]
    private ColumnRoleItem? _selectedUsedItem;

    /// <summary>
    /// Used only by GetStyleInfo, which passes the role straight through.
    /// </summary>
    private readonly IColumnStyleService _columnStyleService;
    /// <summary>
    /// Shows the leak confirmations in the move commands and the imported-feature warnings raised
    /// by the catalog loader.
    /// </summary>
    private readonly IDialogService _dialogService;

    /// <summary>
    /// カラムロールに応じたスタイル情報を取得
    /// </summary>
    public ColumnStyleInfo GetStyleInfo(string role)
    {
        return _columnStyleService.GetStyleInfo(role);
    }

    /// <summary>
    /// 選択された過去走カラム数（行数は除外、掛け算しない）
    /// </summary>
    public int SelectedPastRaceColumnCount => PastRaceColumns.Count(c => c.IsSelected);

    /// <summary>
    /// 過去走カラム数（直近N走分）
    /// 例: 直近5走 × 選択カラム数6 + 行数1 = 31
    /// </summary>
    public int PastRaceColumnCount
    {
        get
        {
            // When past races are disabled the count is 0, whatever columns are selected.
            if (!PastRaceEnabled) return 0;

            var selectedCount = SelectedPastRaceColumnCount;
            var hasRowCount = PastRaceColumns.Any(c => c.Key == "TorokuRaceCount" && c.IsSelected);
            // TorokuRaceCount is counted once instead of once per race, so with 3 selected columns
            // including it and 2 races the result is (3-1)*2+1 = 5, while 3 columns without it
            // give 3*2 = 6.
            var rowCount = hasRowCount ? 1 : 0;

            // (選択カラム数 - 行数) × 直近N走 + 行数 = 総カラム数
            return (selectedCount - rowCount) * PastRaceCount + rowCount;
        }
    }

    /// <summary>
    /// 選択された馬ベースカラム数（時系列展開後は18倍になる）
    /// </summary>
    public int SelectedHorseBaseCount => UsedColumns.Count(c => c.IsHorseBaseColumn);

    /// <summary>
    /// 時系列展開後の特徴量カラム数の目安
    /// 使用中リスト：特徴量カラムそのまま + 馬ベースカラム×18
    /// </summary>
    public int ExpandedColumnCount
    {
        get
        {
            // 使用中リストのうち馬ベースカラムではないもの（特徴量カラムそのまま）
            var nonHorseBaseCount = UsedColumns.Count(c => !c.IsHorseBaseColumn);

            // 馬ベースカラムは×18
            var horseBaseExpandedCount = SelectedHorseBaseCount * 18;

            // For example, 4 used columns of which 1 is horse-base give 3 + 1*18 = 21.
            return nonHorseBaseCount + horseBaseExpandedCount;
        }
    }

    /// <summary>
    /// 使用中カラムのカウント
    /// </summary>
    public int UsedCount => UsedColumns.Count;

    /// <summary>
    /// 未使用カラムのカウント
    /// </summary>
    public int UnusedCount => UnusedColumns.Count;

    /// <summary>
    /// カラムのロールを取得
    /// </summary>
    public string GetColumnRole(string columnName)
    {
        // 基本的な判定
        if (columnName.StartsWith("ID_"))
        {
            // The prefix is checked first, so an ID_ column is an identifier even when it sits in
            // the used list.
            return "identifier";
        }

        // 使用リストにあるかチェック
        // UsedColumnsにあればfeatureとして判定する
        var column = UsedColumns.FirstOrDefault(c => c.Name == columnName);
        // The name must match exactly, so a horse-numbered name such as 馬3_X only reaches the
        // regex below.
        if (column != null)
        {
            return "feature";
        }

        // 馬番号プレフィックスを除去してベースカラム名を抽出
        // 例: 馬1_上り3F順 → 上り3F順
        // 馬ベースカラムのみ時系列展開対象
        var numberMatch = Regex.Match(columnName, @"^馬(\d+)_(.+)$");
        // The pattern needs 馬, one or more digits, an underscore and a non-empty remainder; group
        // 2 is the remainder, which must equal the name of a used horse-base column.
        if (numberMatch.Success)
        {
            var baseColumnName = numberMatch.Groups[2].Value;
            var isInHorseBaseList = UsedColumns.Any(c => c.IsHorseBaseColumn && c.Name == baseColumnName);
            if (isInHorseBaseList)
            {
                return "expanded_feature";
            }
        }

        // Any other name gets this role, including horse-numbered names whose base column is not
        // in use.
        return "excluded";
    }

    /// <summary>
    /// Only config, the style service and the dialog service are kept in fields; the other required
    /// services are null-checked and passed on, and the optional services are passed on as they
    /// are, null or not.
    /// </summary>
    public Step3ColumnSelectionViewModel(
        ModelConfig config,
        IModelConfigService configService,
        ISampleDataService sampleDataService,
        IColumnStyleService columnStyleService,
        IDialogService dialogService,
        IFeatureSpecConfigService featureSpecConfigService,
        bool canPastRaceData = true,
        IInferenceFeatureExtractor? featureExtractor = null,
        IRaceDataService? raceDataService = null,
        ISampleRaceSelector? sampleRaceSelector = null,
        IImportedFeatureStore? importedFeatureStore = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        ArgumentNullException.ThrowIfNull(configService);
        ArgumentNullException.ThrowIfNull(sampleDataService);
        _columnStyleService = columnStyleService ?? throw new ArgumentNullException(nameof(columnStyleService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        ArgumentNullException.ThrowIfNull(featureSpecConfigService);

        _canPastRaceData = canPastRaceData;

        // コンポーネント生成
        _configWriter = new Step3ConfigWriter(
            _config,
            UsedColumns,
            UnusedColumns,
            PastRaceColumns,
            () => ShowPastRaceSettings,
            () => _canPastRaceData,
            () => PastRaceEnabled,
            () => PastRaceCount);

        // SampleComputeTask is stored so that later code can await the computation without
        // blocking the UI.
        _sampleCoordinator = new Step3SampleDataCoordinator(
            _config,
            sampleDataService,
            featureExtractor,
            raceDataService,
            sampleRaceSelector,
            UsedColumns,
            () => _canPastRaceData,
            value => SampleData = value,
            value => IsSampleComputing = value,
            value => SampleComputeTask = value);

        // The loader's callbacks reach _configWriter and _sampleCoordinator through lambdas that
        // read the fields when invoked, and its warnings are shown with a fixed dialog title.
        _catalogLoader = new Step3ColumnCatalogLoader(
            _config,
            configService,
            featureSpecConfigService,
            UnusedColumns,
            UsedColumns,
            HorseBaseColumns,
            value => ShowHorseColumns = value,
            value => ShowPastRaceSettings = value,
            () => _canPastRaceData,
            RefreshPastRaceColumns,
            () => _configWriter.UpdateConfig(),
            () => _sampleCoordinator.UpdateSampleData(),
            NotifyColumnCountsChanged,
            importedFeatureStore,
            message => _dialogService.ShowWarning(message, "持込特徴量"));
    }

    /// <summary>
    /// カラム一覧を再取得して表示順を反映（タブ切替時や設定保存前に呼び出し可能）
    /// </summary>
    public void RefreshColumns()
    {
        // Everything is delegated to the loader, which in turn calls RefreshPastRaceColumns, the
        // config writer, the sample coordinator and the count notification.
        _catalogLoader.RefreshColumns();
    }

    /// <summary>
    /// 未使用から使用中に移動
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveToUsed))]
    private void MoveToUsed()
    {
        // The command's CanExecute blocks a null selection, but a direct call can still arrive
        // here, so the method checks again.
        if (SelectedUnusedItem is null) return;

        var item = SelectedUnusedItem;

        // レース後データを使用しようとした場合は警告を表示
        if (item.IsPostRace)
        {
            Log.Information("[Step3ColumnSelectionViewModel] レース後データ「{Name}」を使用しようとしています - 警告ダイアログを表示", item.Name);

            // Confirm returns false on cancel, and the method then returns before changing either
            // list.
            var result = _dialogService.Confirm(
                $"「{item.Name}」はレース後に確定するデータです。\n\n" +
                "予測モデルの特徴量として使用すると、未来情報リーク（Data Leakage）が発生し、" +
                "実運用時に予測ができなくなります。\n\n" +
                "本当に使用しますか？",
                "未来情報リーク警告");

            if (!result)
            {
                Log.Information("[Step3ColumnSelectionViewModel] ユーザーがキャンセルしました");
                return;
            }

            Log.Warning("[Step3ColumnSelectionViewModel] ユーザーがレース後データ「{Name}」の使用を承認しました", item.Name);
        }

        // Clearing the selection afterwards also re-evaluates CanExecute for MoveToUsed through
        // the generated notification.
        UnusedColumns.Remove(item);
        UsedColumns.Add(item);
        SelectedUnusedItem = null;

        // The same three steps follow every change to the lists in this class, so the config, the
        // preview and the counters do not drift apart.
        _configWriter.UpdateConfig();
        _sampleCoordinator.UpdateSampleData();
        NotifyColumnCountsChanged();
    }

    /// <summary>
    /// Backs the CanExecute of MoveToUsed; the attribute on the selected-item field re-evaluates it
    /// whenever the selection changes.
    /// </summary>
    private bool CanMoveToUsed() => SelectedUnusedItem is not null;

    /// <summary>
    /// 使用中から未使用に移動
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveToUnused))]
    private void MoveToUnused()
    {
        if (SelectedUsedItem is null) return;

        // Unlike MoveToUsed, moving back to unused never asks for confirmation.
        var item = SelectedUsedItem;
        UsedColumns.Remove(item);
        UnusedColumns.Add(item);
        SelectedUsedItem = null;

        _configWriter.UpdateConfig();
        _sampleCoordinator.UpdateSampleData();
        NotifyColumnCountsChanged();
    }

    private bool CanMoveToUnused() => SelectedUsedItem is not null;

    /// <summary>
    /// すべて使用中に移動
    /// </summary>
    [RelayCommand]
    private void MoveAllToUsed()
    {
        // レース後データが含まれているかチェック
        var postRaceColumnsInUnused = UnusedColumns.Where(c => c.IsPostRace).ToList();
        // A single dialog covers every post-race column, and declining moves nothing, not even the
        // columns that are not post-race.
        if (postRaceColumnsInUnused.Any())
        {
            var columnList = string.Join("、", postRaceColumnsInUnused.Select(c => c.Name));
            Log.Information("[Step3ColumnSelectionViewModel] 全項目移動時にレース後データが含まれています: {ColumnNames} - 警告ダイアログを表示", columnList);

            var result = _dialogService.Confirm(
                $"以下のカラムはレース後に確定するデータです：\n  {columnList}\n\n" +
                "予測モデルの特徴量として使用すると、未来情報リーク（Data Leakage）が発生し、" +
                "実運用時に予測ができなくなります。\n\n" +
                "これらも含めて全て使用しますか？",
                "未来情報リーク警告");

            if (!result)
            {
                Log.Information("[Step3ColumnSelectionViewModel] ユーザーがキャンセルしました");
                return;
            }

            Log.Warning("[Step3ColumnSelectionViewModel] ユーザーがレース後データを含む全項目の使用を承認しました: {ColumnNames}", columnList);
        }

        // Iterating over a snapshot is required because removing items from an
        // ObservableCollection while enumerating it throws.
        foreach (var item in UnusedColumns.ToList())
        {
            UnusedColumns.Remove(item);
            UsedColumns.Add(item);
        }

        _configWriter.UpdateConfig();
        _sampleCoordinator.UpdateSampleData();
        NotifyColumnCountsChanged();
    }

    /// <summary>
    /// すべて未使用に移動
    /// </summary>
    [RelayCommand]
    private void MoveAllToUnused()
    {
        // The snapshot is needed here for the same reason, and this direction shows no
        // confirmation.
        foreach (var item in UsedColumns.ToList())
        {
            UsedColumns.Remove(item);
            UnusedColumns.Add(item);
        }

        _configWriter.UpdateConfig();
        _sampleCoordinator.UpdateSampleData();
        NotifyColumnCountsChanged();
    }

    /// <summary>
    /// すべてのカウント表示を更新
    /// </summary>
    private void NotifyColumnCountsChanged()
    {
        // These properties are computed from the collections, so they raise no change events on
        // their own; the past-race counts are raised separately.
        OnPropertyChanged(nameof(UsedCount));
        OnPropertyChanged(nameof(UnusedCount));
        OnPropertyChanged(nameof(SelectedHorseBaseCount));
        OnPropertyChanged(nameof(ExpandedColumnCount));
    }

    /// <summary>
    /// The config is written even during a restore, so the config always matches the property
    /// values.
    /// </summary>
    partial void OnPastRaceEnabledChanged(bool value)
    {
        // 過去走設定変更時もConfigを更新
        _configWriter.UpdatePastRaceConfig();

        // Skipped during a restore so that copying the saved settings back does not start a sample
        // computation.
        if (!_isRestoringPastRaceSettings)
        {
            _sampleCoordinator.UpdateSampleData();
        }
    }

    partial void OnPastRaceCountChanged(int value)
    {
        // 過去走設定変更時もConfigを更新
        _configWriter.UpdatePastRaceConfig();

        // Same guard as in OnPastRaceEnabledChanged.
        if (!_isRestoringPastRaceSettings)
        {
            _sampleCoordinator.UpdateSampleData();
        }
    }

    /// <summary>
    /// 過去走カラムリストを更新（設定がない場合は全項目を選択）
    /// </summary>
    private void RefreshPastRaceColumns()
    {
        PastRaceColumns.Clear();

        // 現在のConfig設定を読み込む
        var savedPastRaceConfig = _config.PastRace;
        // The try/finally clears the flag even if a setter throws, so later user changes still
        // refresh the sample.
        _isRestoringPastRaceSettings = true;
        try
        {
            // 過去走設定の状態を復元
            PastRaceEnabled = savedPastRaceConfig?.Enabled ?? false;
            PastRaceCount = savedPastRaceConfig?.PastRaceCount ?? 5;
        }
        finally
        {
            _isRestoringPastRaceSettings = false;
        }

        // When there is no saved config this empty list is never consulted, because every item is
        // then selected by default.
        var savedKeys = savedPastRaceConfig?.SelectedColumnKeys ?? [];

        // Items follow the order of AllKeys; "exists" is never listed, and keys without a
        // definition are skipped.
        foreach (var key in PastRaceColumnKeys.AllKeys)
        {
            // TorokuRaceCountとexists以外は通常カラムとして追加
            if (key != "TorokuRaceCount" && key != "exists" && PastRaceColumnKeys.Definitions.TryGetValue(key, out var definition))
            {
                // デフォルト選択: 過去走設定がない場合は全選択
                var isDefaultSelected = savedPastRaceConfig == null || savedKeys.Contains(key);

                var item = new PastRaceColumnItem
                {
                    Key = definition.Key,
                    DisplayName = definition.DisplayName,
                    Scale = definition.Scale,
                    Source = definition.Source,
                    Description = definition.Description,
                    IsSelected = isDefaultSelected
                };
                // Every checkbox toggle updates both counters, writes the past-race config and
                // recomputes the sample, even outside a restore.
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(PastRaceColumnItem.IsSelected))
                    {
                        OnPropertyChanged(nameof(SelectedPastRaceColumnCount));
                        OnPropertyChanged(nameof(PastRaceColumnCount));
                        _configWriter.UpdatePastRaceConfig();
                        _sampleCoordinator.UpdateSampleData();
                    }
                };

                PastRaceColumns.Add(item);
            }
        }

        // TorokuRaceCountを最後に追加
        if (PastRaceColumnKeys.Definitions.TryGetValue("TorokuRaceCount", out var torokuDef))
        {
            var isDefaultSelected = savedPastRaceConfig == null || savedKeys.Contains("TorokuRaceCount");
            var torokuItem = new PastRaceColumnItem
            {
                Key = torokuDef.Key,
                DisplayName = torokuDef.DisplayName,
                Scale = torokuDef.Scale,
                Source = torokuDef.Source,
                Description = torokuDef.Description,
                IsSelected = isDefaultSelected
            };
            torokuItem.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PastRaceColumnItem.IsSelected))
                {
                    OnPropertyChanged(nameof(SelectedPastRaceColumnCount));
                    OnPropertyChanged(nameof(PastRaceColumnCount));
                    _configWriter.UpdatePastRaceConfig();
                    _sampleCoordinator.UpdateSampleData();
                }
            };
            PastRaceColumns.Add(torokuItem);
        }

        // Raised after the rebuild because replacing the items does not itself notify the computed
        // count properties.
        OnPropertyChanged(nameof(SelectedPastRaceColumnCount));
        OnPropertyChanged(nameof(PastRaceColumnCount));
    }

    /// <summary>
    /// 過去走カラムを全て選択
    /// </summary>
    [RelayCommand]
    private void SelectAllPastRaceColumns()
    {
        foreach (var column in PastRaceColumns)
        {
            // Each item whose value actually changes fires its own handler, so selecting all can
            // start one sample refresh per changed item.
            column.IsSelected = true;
        }
    }

    /// <summary>
    /// 過去走カラムを全て解除
    /// </summary>
    [RelayCommand]
    private void DeselectAllPastRaceColumns()
    {
        foreach (var column in PastRaceColumns)
        {
            column.IsSelected = false;
        }
    }
}
