/*
 * Rebuilds the step-3 column lists for the wizard by sorting every catalog entry into a
 * caller-owned "used" or "unused" collection. RefreshColumns clears the lists, reads the available
 * columns for the configured granularity, and adds horse base columns (race granularity only)
 * followed by the regular columns. It then adds derived and imported features (horse granularity
 * only) and finally runs the caller's config, sample-data and count callbacks. Post-race column
 * keys are gathered at the start of each refresh, because the derived-feature check reads them
 * later in the same pass.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard.Components;

/// <summary>
/// Step3 の列カタログ（ColumnRoleItem）の組み立てを担当する。
/// </summary>
public sealed class Step3ColumnCatalogLoader
{
    private readonly ModelConfig _config;
    private readonly IModelConfigService _configService;
    private readonly IFeatureSpecConfigService _featureSpecConfigService;
    private readonly IImportedFeatureStore? _importedFeatureStore;
    /// <summary>
    /// The three collections belong to the caller and are mutated in place, so views bound to them
    /// see each Clear and Add.
    /// </summary>
    private readonly ObservableCollection<ColumnRoleItem> _unusedColumns;
    private readonly ObservableCollection<ColumnRoleItem> _usedColumns;
    private readonly ObservableCollection<HorseBaseColumnItem> _horseBaseColumns;
    /// <summary>
    /// The delegates let the loader drive the owning view model's flags and refreshes without a
    /// reference to it.
    /// </summary>
    private readonly Action<bool> _setShowHorseColumns;
    private readonly Action<bool> _setShowPastRaceSettings;
    private readonly Func<bool> _getCanPastRaceData;
    private readonly Action _refreshPastRaceColumns;
    private readonly Action _updateConfig;
    private readonly Action _updateSampleData;
    private readonly Action _notifyColumnCountsChanged;
    private readonly Action<string>? _showImportedFeatureWarning;
    /// <summary>
    /// Keys of columns flagged IsPostRace in the current catalog, rebuilt on every RefreshColumns
    /// and read by DerivedUsesPostRaceColumn.
    /// </summary>
    private readonly HashSet<string> _postRaceColumnKeys = new();

    /// <summary>
    /// 必須識別子カタログ。
    /// </summary>
    internal static readonly Dictionary<string, (string Name, string Description)>
        RequiredIdentifiers = new Dictionary<string, (string Name, string Description)>
        {
            // Maps each identifier key to a display name and a description.
            ["RaceId"] = ("レースID", "レースを一意に識別するID"),
            ["KettoNum"] = ("血統登録番号", "馬を一意に識別する番号"),
            ["Umaban"] = ("馬番", "出走馬の番号（1～18）"),
            ["ActualRank"] = ("確定着順", "レース確定後の着順"),
            ["FinalOdds"] = ("確定単勝オッズ", "最終確定オッズ（回収率計算用）"),
            ["FinalPlaceOddsMin"] = ("確定複勝オッズ（最低）", "複勝の最低確定オッズ（回収率計算用）"),
            ["FinalPlaceOddsMax"] = ("確定複勝オッズ（最高）", "複勝の最高確定オッズ（回収率計算用）"),
            ["Time"] = ("走破タイム", "レース確定後の走破タイム（TargetType.Time用）"),
        };

    public Step3ColumnCatalogLoader(ModelConfig config, IModelConfigService configService, IFeatureSpecConfigService featureSpecConfigService, ObservableCollection<ColumnRoleItem> unusedColumns, ObservableCollection<ColumnRoleItem> usedColumns, ObservableCollection<HorseBaseColumnItem> horseBaseColumns, Action<bool> setShowHorseColumns, Action<bool> setShowPastRaceSettings, Func<bool> getCanPastRaceData, Action refreshPastRaceColumns, Action updateConfig, Action updateSampleData, Action notifyColumnCountsChanged, IImportedFeatureStore? importedFeatureStore = null, Action<string>? showImportedFeatureWarning = null)
    {
        _config = config;
        _configService = configService;
        _featureSpecConfigService = featureSpecConfigService;
        _unusedColumns = unusedColumns;
        _usedColumns = usedColumns;
        _horseBaseColumns = horseBaseColumns;
        _setShowHorseColumns = setShowHorseColumns;
        _setShowPastRaceSettings = setShowPastRaceSettings;
        _getCanPastRaceData = getCanPastRaceData;
        _refreshPastRaceColumns = refreshPastRaceColumns;
        _updateConfig = updateConfig;
        _updateSampleData = updateSampleData;
        _notifyColumnCountsChanged = notifyColumnCountsChanged;
        _importedFeatureStore = importedFeatureStore;
        _showImportedFeatureWarning = showImportedFeatureWarning;
    }

    public void RefreshColumns()
    {
        // Everything is rebuilt from scratch, so calling RefreshColumns twice does not duplicate
        // items.
        _unusedColumns.Clear();
        _usedColumns.Clear();
        _horseBaseColumns.Clear();
        _postRaceColumnKeys.Clear();

        // The whole catalog is scanned once here, before any item is built, so that
        // _postRaceColumnKeys is complete by the time LoadDerivedFeatures asks about post-race
        // sources.
        var allColumns = _configService.GetAvailableColumns(_config.DataGranularity);
        foreach (var column in allColumns)
        {
            if (column.IsPostRace)
            {
                _postRaceColumnKeys.Add(column.Key);
            }
        }
        // The two sections are mutually exclusive: Race shows horse base columns, Horse shows
        // past-race settings, and any other granularity shows neither.
        var showHorseColumns = _config.DataGranularity == DataGranularity.Race;
        _setShowHorseColumns(showHorseColumns);
        var showPastRaceSettings = _config.DataGranularity == DataGranularity.Horse;
        _setShowPastRaceSettings(showPastRaceSettings);
        if (showPastRaceSettings && _getCanPastRaceData())
        {
            _refreshPastRaceColumns();
        }

        if (showHorseColumns)
        {
            foreach (var def in _configService.GetHorseColumnDefinitions())
            {
                // A definition without source columns falls back to its base name as the key.
                var sourceKey = def.SourceColumns.Length > 0 ? def.SourceColumns[0] : def.BaseName;
                var horseBaseColumn = new ColumnRoleItem
                {
                    Name = def.BaseName,
                    Key = sourceKey,
                    Description = def.Description,
                    SourceTable = "SE",
                    Scale = def.Scale,
                    SourceColumns = def.SourceColumns,
                    IsIdentifier = false,
                    IsExpandedHorseColumn = false,
                    IsHorseBaseColumn = true,
                    HorseSlot = 0,
                    BaseColumnName = def.BaseName
                };

                // Whether the base column is used is decided by horse slot 1 alone, e.g. source
                // key "X" is looked up as "馬1_X". It counts as used if listed in AnalysisData or
                // simply not excluded, so a column the config never mentions is used.
                var firstHorseKey = $"馬1_{sourceKey}";
                if (_config.Columns.AnalysisData.Contains(firstHorseKey) || !_config.Columns.Excluded.Contains(firstHorseKey))
                {
                    _usedColumns.Add(horseBaseColumn);
                }
                else
                {
                    _unusedColumns.Add(horseBaseColumn);
                }
            }
        }

        foreach (var column in allColumns)
        {
            // Per-slot expanded columns are skipped because the base item built above stands for
            // all of their slots.
            if (column.IsExpandedHorseColumn)
            {
                continue;
            }

            var item = new ColumnRoleItem
            {
                Name = column.Name,
                Key = column.Key,
                Description = column.Description,
                SourceTable = column.SourceTable,
                Scale = column.Scale,
                SourceColumns = column.SourceColumns,
                IsIdentifier = column.DefaultRole == ColumnRole.Identifier,
                IsExpandedHorseColumn = column.IsExpandedHorseColumn,
                IsHorseBaseColumn = false,
                HorseSlot = column.HorseSlot,
                BaseColumnName = column.BaseColumnName,
                IsPostRace = column.IsPostRace,
                UsesHorseWeight = FeatureCatalog.UsesHorseWeight(column.Key)
            };

            // Feature columns are opt-out: they are used unless they appear in Excluded. Every
            // other role is opt-in and is used only when AnalysisData names it.
            if (column.DefaultRole == ColumnRole.Feature)
            {
                if (_config.Columns.AnalysisData.Contains(column.Key) || !_config.Columns.Excluded.Contains(column.Key))
                {
                    _usedColumns.Add(item);
                }
                else
                {
                    _unusedColumns.Add(item);
                }
            }
            else
            {
                if (_config.Columns.AnalysisData.Contains(column.Key))
                {
                    _usedColumns.Add(item);
                }
                else
                {
                    _unusedColumns.Add(item);
                }
            }
        }

        // Derived features go before imported ones, and both come after the catalog columns, so
        // they land at the end of each list.
        LoadDerivedFeatures();
        LoadImportedFeatures();

        // The callbacks run only after all three lists are filled, so the config, the sample data
        // and the counts see the final state.
        _updateConfig();
        _updateSampleData();
        _notifyColumnCountsChanged();
    }

    private void LoadDerivedFeatures()
    {
        if (_config.DataGranularity != DataGranularity.Horse)
        {
            return;
        }

        var specs = _featureSpecConfigService.GetAllSpecs();
        if (specs.Count == 0)
        {
            return;
        }

        // A missing DerivedFeatures section or Specs list yields an empty set, which puts every
        // spec in the unused list.
        var selectedIds = _config.DerivedFeatures?.Specs?
            .Select(s => s.Id)
            .ToHashSet() ?? new HashSet<string>();

        foreach (var spec in specs)
        {
            var item = new ColumnRoleItem
            {
                Name = spec.Name,
                Key = spec.Id,
                Description = spec.Description ?? string.Empty,
                SourceTable = string.Empty,
                Scale = spec.OutputScale,
                Kind = ColumnItemKind.Derived,
                DerivedSpec = spec,
                IsIdentifier = false,
                IsHorseBaseColumn = false,
                IsPostRace = DerivedUsesPostRaceColumn(spec)
            };

            if (selectedIds.Contains(spec.Id))
            {
                _usedColumns.Add(item);
            }
            else
            {
                _unusedColumns.Add(item);
            }
        }
    }

    private bool DerivedUsesPostRaceColumn(DerivedFeatureSpec spec)
    {
        // The single spec is wrapped in a one-element set so that the set-based Collect helper can
        // list its source columns.
        var wrapper = new FeatureSpecSet { Specs = new List<DerivedFeatureSpec> { spec } };
        var sourceColumns = DerivedFeatureSourceColumns.Collect(wrapper);
        foreach (var column in sourceColumns)
        {
            // pastN_ で始まる過去走列は除外判定対象外
            if (Regex.IsMatch(column, @"^past\d+_"))
            {
                continue;
            }

            if (_postRaceColumnKeys.Contains(column))
            {
                return true;
            }
        }

        return false;
    }

    private void LoadImportedFeatures()
    {
        if (_config.DataGranularity != DataGranularity.Horse)
        {
            // Outside horse granularity no imported items are added. The warning counts only
            // definitions that are not InjectionOnly, and none is shown when there are none.
            var droppedCount = _config.ImportedFeatures?.Definitions
                .Count(d => !d.InjectionOnly) ?? 0;
            if (droppedCount > 0)
            {
                _showImportedFeatureWarning?.Invoke(
                    $"学習データの粒度が馬単位ではないため、選択済みの持込特徴量 {droppedCount} 件の選択を解除しました。");
            }
            return;
        }

        if (_importedFeatureStore == null)
        {
            // Without a store the library cannot be listed, so only the config's own selections
            // are rebuilt.
            RestoreImportedFeaturesFromConfigOnly();
            return;
        }

        IReadOnlyList<ImportedFeatureDefinition> storeDefinitions;
        try
        {
            // The asynchronous store call is blocked on here, because RefreshColumns is
            // synchronous.
            storeDefinitions = _importedFeatureStore.GetAllDefinitionsAsync().GetAwaiter().GetResult()
                ?? Array.Empty<ImportedFeatureDefinition>();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[Step3ColumnCatalogLoader] 持込特徴量ライブラリの読み込みに失敗しました。既存の持込選択は config.ImportedFeatures から復元して維持します。");
            // When the store cannot be read, the saved selections are kept rather than dropped.
            RestoreImportedFeaturesFromConfigOnly();
            return;
        }

        // Nothing to show and nothing to warn about when both the library and the config are
        // empty.
        if (storeDefinitions.Count == 0 && (_config.ImportedFeatures?.Definitions.Count ?? 0) == 0)
        {
            return;
        }

        // InjectionOnly definitions are left out of the selection set, so such a definition
        // appears in the unused list even when it was saved.
        var savedOwned = (_config.ImportedFeatures?.Definitions ?? new List<ImportedFeatureDefinition>())
            .Where(d => !d.InjectionOnly).ToList();
        var usedIds = savedOwned.Select(d => d.Id).ToHashSet();
        var storeIds = new HashSet<string>();

        foreach (var definition in storeDefinitions)
        {
            storeIds.Add(definition.Id);
            var item = new ColumnRoleItem
            {
                Name = definition.Name,
                Key = definition.Id,
                Description = definition.Description ?? string.Empty,
                SourceTable = string.Empty,
                Scale = definition.Scale,
                Kind = ColumnItemKind.Imported,
                ImportedDefinition = definition,
                IsIdentifier = false,
                IsHorseBaseColumn = false,
                IsPostRace = false
            };

            // Selection is matched by Id, so the item carries the store's current definition
            // rather than the copy saved in the config.
            if (usedIds.Contains(definition.Id))
            {
                _usedColumns.Add(item);
            }
            else
            {
                _unusedColumns.Add(item);
            }
        }

        // Orphans are taken from all saved definitions, InjectionOnly ones included. They are
        // reported but not added to either list.
        var orphans = (_config.ImportedFeatures?.Definitions ?? new List<ImportedFeatureDefinition>())
            .Where(d => !storeIds.Contains(d.Id))
            .ToList();
        if (orphans.Count > 0 && _showImportedFeatureWarning != null)
        {
            // Each orphan is shown as Name(Id), joined with the Japanese list separator.
            var names = string.Join("、", orphans.Select(d => $"{d.Name}({d.Id})"));
            _showImportedFeatureWarning(
                $"このモデルが参照している以下の持込特徴量は削除されているため使用できません: {names}");
        }
    }

    private void RestoreImportedFeaturesFromConfigOnly()
    {
        // Every non-InjectionOnly saved definition goes straight to the used list. No unused items
        // are produced, because the unselected library entries are unknown here.
        foreach (var definition in (_config.ImportedFeatures?.Definitions ?? new List<ImportedFeatureDefinition>())
                     .Where(d => !d.InjectionOnly))
        {
            var item = new ColumnRoleItem
            {
                Name = definition.Name,
                Key = definition.Id,
                Description = definition.Description ?? string.Empty,
                SourceTable = string.Empty,
                Scale = definition.Scale,
                Kind = ColumnItemKind.Imported,
                ImportedDefinition = definition,
                IsIdentifier = false,
                IsHorseBaseColumn = false,
                IsPostRace = false
            };

            _usedColumns.Add(item);
        }
    }
}
