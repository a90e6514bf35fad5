/*
 * Copies the wizard's step-3 column choices into a shared ModelConfig, rebuilding its identifier,
 * analysis and excluded column lists from scratch on each call. Horse base columns expand into 18
 * numbered per-horse keys, while derived and imported items are gathered into feature sets
 * instead. Past-race settings are read through delegates at call time, and UpdateConfig finishes
 * by calling UpdatePastRaceConfig, which can also be called on its own.
 */
using System.Collections.ObjectModel;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard.Components;

public sealed class Step3ConfigWriter
{
    /// <summary>
    /// The config is changed in place; the writer never replaces this instance.
    /// </summary>
    private readonly ModelConfig _config;
    private readonly ObservableCollection<ColumnRoleItem> _usedColumns;
    private readonly ObservableCollection<ColumnRoleItem> _unusedColumns;
    private readonly ObservableCollection<PastRaceColumnItem> _pastRaceColumns;
    /// <summary>
    /// These are delegates rather than stored values, so each update reads the owner's state at
    /// that moment.
    /// </summary>
    private readonly Func<bool> _getShowPastRaceSettings;
    private readonly Func<bool> _getCanPastRaceData;
    private readonly Func<bool> _getPastRaceEnabled;
    private readonly Func<int> _getPastRaceCount;

    public Step3ConfigWriter(
        ModelConfig config,
        ObservableCollection<ColumnRoleItem> usedColumns,
        ObservableCollection<ColumnRoleItem> unusedColumns,
        ObservableCollection<PastRaceColumnItem> pastRaceColumns,
        Func<bool> getShowPastRaceSettings,
        Func<bool> getCanPastRaceData,
        Func<bool> getPastRaceEnabled,
        Func<int> getPastRaceCount)
    {
        _config = config;
        _usedColumns = usedColumns;
        _unusedColumns = unusedColumns;
        _pastRaceColumns = pastRaceColumns;
        _getShowPastRaceSettings = getShowPastRaceSettings;
        _getCanPastRaceData = getCanPastRaceData;
        _getPastRaceEnabled = getPastRaceEnabled;
        _getPastRaceCount = getPastRaceCount;
    }

    public void UpdateConfig()
    {
        // Clearing first lets repeated calls rebuild the lists instead of appending duplicates.
        _config.Columns.Identifiers.Clear();
        _config.Columns.AnalysisData.Clear();
        _config.Columns.Excluded.Clear();

        // Required identifiers are added only at horse granularity; otherwise Identifiers stays
        // empty.
        if (_config.DataGranularity == Services.ModelConfig.Models.DataGranularity.Horse)
        {
            foreach (var key in Step3ColumnCatalogLoader.RequiredIdentifiers.Keys)
                _config.Columns.Identifiers.Add(key);
        }

        foreach (var col in _usedColumns)
        {
            // Derived and imported items are skipped because they go into DerivedFeatures and
            // ImportedFeatures below, not into the column lists.
            if (col.Kind is ColumnItemKind.Derived or ColumnItemKind.Imported) continue;

            if (col.IsHorseBaseColumn)
            {
                // For key "X" this adds 馬1_X through 馬18_X, 18 entries in all.
                for (int i = 1; i <= 18; i++)
                    _config.Columns.AnalysisData.Add($"馬{i}_{col.Key}");
            }
            else
            {
                _config.Columns.AnalysisData.Add(col.Key);
            }
        }

        // This mirrors the loop above, so an unused horse base column excludes all 18 per-horse
        // keys.
        foreach (var col in _unusedColumns)
        {
            if (col.Kind is ColumnItemKind.Derived or ColumnItemKind.Imported) continue;

            if (col.IsHorseBaseColumn)
            {
                for (int i = 1; i <= 18; i++)
                    _config.Columns.Excluded.Add($"馬{i}_{col.Key}");
            }
            else
            {
                _config.Columns.Excluded.Add(col.Key);
            }
        }

        // 派生特徴量の設定
        var derivedSpecs = _usedColumns
            .Where(c => c.Kind == ColumnItemKind.Derived && c.DerivedSpec != null)
            .Select(c => c.DerivedSpec!)
            .ToList();

        // With no derived items the property is null, not an empty set.
        _config.DerivedFeatures = derivedSpecs.Count > 0
            ? new FeatureSpecSet { Name = "wizard", Specs = derivedSpecs }
            : null;

        // 直接付与特徵量の設定
        var importedDefs = _usedColumns
            .Where(c => c.Kind == ColumnItemKind.Imported && c.ImportedDefinition != null)
            .Select(c => c.ImportedDefinition!)
            .ToList();

        _config.ImportedFeatures = importedDefs.Count > 0
            ? new ImportedFeatureSet { Definitions = importedDefs }
            : null;

        // 過去走情報の設定を反映
        UpdatePastRaceConfig();
    }

    public void UpdatePastRaceConfig()
    {
        // If either flag is false, any earlier past-race config is dropped entirely.
        if (!_getShowPastRaceSettings() || !_getCanPastRaceData())
        {
            _config.PastRace = null;
            return;
        }

        var pastRaceEnabled = _getPastRaceEnabled();
        var pastRaceCount = _getPastRaceCount();
        // When Enabled is false, the count and selected keys are still recorded.
        _config.PastRace = new PastRaceConfig
        {
            Enabled = pastRaceEnabled,
            PastRaceCount = pastRaceCount,
            SelectedColumnKeys = _pastRaceColumns
                .Where(c => c.IsSelected)
                .Select(c => c.Key)
                .ToList()
        };
    }
}
