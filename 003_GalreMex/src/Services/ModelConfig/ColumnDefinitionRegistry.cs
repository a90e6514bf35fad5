/*
 * Supplies column metadata for model configuration by reading JSON definitions embedded in the
 * assembly and turning them into read-only ColumnInfo lists. Horse-level columns come straight
 * from one file. Race-level columns are the race base file followed by the expanded horse
 * definitions, repeated for 18 horse slots. Each list is built once, on first request, through
 * Lazy fields. As a result, nothing is read in the constructor, and a missing or malformed
 * resource throws only when a getter is first used.
 */
using Newtonsoft.Json;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// カラム定義レジストリ
/// </summary>
public class ColumnDefinitionRegistry
{
    private readonly Lazy<IReadOnlyList<ColumnInfo>> _horseColumns;
    private readonly Lazy<IReadOnlyList<ColumnInfo>> _raceColumns;
    /// <summary>
    /// GetHorseColumnDefinitions and BuildRaceColumns both use this field, so building the race
    /// columns loads this file first. In the default Lazy mode, an exception thrown while loading
    /// is cached and rethrown on later accesses.
    /// </summary>
    private readonly Lazy<IReadOnlyList<ExpandedHorseColumnDefinition>> _expandedHorseDefinitions;

    public ColumnDefinitionRegistry()
    {
        _horseColumns = new Lazy<IReadOnlyList<ColumnInfo>>(() => LoadColumns("horse_columns.json"));
        _expandedHorseDefinitions = new Lazy<IReadOnlyList<ExpandedHorseColumnDefinition>>(() => LoadExpanded("expanded_horse_columns.json"));
        _raceColumns = new Lazy<IReadOnlyList<ColumnInfo>>(() => BuildRaceColumns());
    }

    /// <summary>
    /// Any granularity other than Horse returns the race columns.
    /// </summary>
    public IReadOnlyList<ColumnInfo> GetColumns(DataGranularity granularity) =>
        granularity == DataGranularity.Horse ? _horseColumns.Value : _raceColumns.Value;

    /// <summary>
    /// Filters the cached list into a new list on every call; a category with no match gives an
    /// empty list.
    /// </summary>
    public IReadOnlyList<ColumnInfo> GetColumnsByCategory(DataGranularity granularity, ColumnCategory category) =>
        GetColumns(granularity).Where(c => c.Category == category).ToList().AsReadOnly();

    public IReadOnlyList<ExpandedHorseColumnDefinition> GetHorseColumnDefinitions() =>
        _expandedHorseDefinitions.Value;

    private IReadOnlyList<ColumnInfo> BuildRaceColumns()
    {
        var columns = new List<ColumnInfo>(LoadColumns("race_base_columns.json"));
        var expandedDefs = _expandedHorseDefinitions.Value;
        // Every slot repeats all expanded definitions. With 10 definitions, for example, the
        // result is the base columns plus 180 entries named 馬1_{BaseName} through 馬18_{BaseName}.
        for (int slot = 1; slot <= 18; slot++)
        {
            foreach (var def in expandedDefs)
            {
                // Category is fixed to BasicInfo. Key, IsPostRace and the definition's
                // DefaultValue are not carried over. HorseSlot and BaseColumnName record which
                // slot and definition produced the column.
                columns.Add(new ColumnInfo
                {
                    Name = $"馬{slot}_{def.BaseName}",
                    Description = $"馬番{slot}の{def.Description}",
                    SourceTable = "SE",
                    SourceColumns = def.SourceColumns,
                    Scale = def.Scale,
                    DataType = def.DataType,
                    IsCategorical = def.IsCategorical,
                    DefaultRole = ColumnRole.Feature,
                    RecommendedTransformation = def.RecommendedTransformation,
                    IsExpandedHorseColumn = true,
                    HorseSlot = slot,
                    BaseColumnName = def.BaseName,
                    Category = ColumnCategory.BasicInfo
                });
            }
        }
        return columns.AsReadOnly();
    }

    private static IReadOnlyList<ColumnInfo> LoadColumns(string fileName)
    {
        var json = ReadJson(fileName);
        var defs = JsonConvert.DeserializeObject<List<ColumnDefinitionDto>>(json)!;
        // Scale, DefaultRole and Category are matched to enum names ignoring case. Enum.Parse
        // throws on an unknown name, so one bad entry fails the whole file. An empty or null
        // RecommendedTransformation becomes None.
        return defs.Select(d => new ColumnInfo
        {
            Name = d.Name,
            Description = d.Description,
            SourceTable = d.SourceTable,
            Key = d.Key,
            SourceColumns = d.SourceColumns.ToArray(),
            Scale = Enum.Parse<ScaleType>(d.Scale, ignoreCase: true),
            DataType = d.DataType,
            IsCategorical = d.IsCategorical,
            RecommendedTransformation = string.IsNullOrEmpty(d.RecommendedTransformation)
                ? TransformationType.None
                : Enum.Parse<TransformationType>(d.RecommendedTransformation, ignoreCase: true),
            DefaultRole = Enum.Parse<ColumnRole>(d.DefaultRole, ignoreCase: true),
            Category = Enum.Parse<ColumnCategory>(d.Category, ignoreCase: true),
            IsPostRace = d.IsPostRace
        }).ToList().AsReadOnly();
    }

    private static IReadOnlyList<ExpandedHorseColumnDefinition> LoadExpanded(string fileName)
    {
        var json = ReadJson(fileName);
        var defs = JsonConvert.DeserializeObject<List<ExpandedHorseColumnDto>>(json)!;
        // A missing DefaultValue falls back to an empty string for categorical columns and to a
        // boxed integer 0 otherwise.
        return defs.Select(d => new ExpandedHorseColumnDefinition
        {
            BaseName = d.BaseName,
            Description = d.Description,
            SourceColumns = d.SourceColumns.ToArray(),
            Scale = Enum.Parse<ScaleType>(d.Scale, ignoreCase: true),
            DataType = d.DataType,
            IsCategorical = d.IsCategorical,
            DefaultValue = d.DefaultValue ?? (d.IsCategorical ? "" : (object)0),
            RecommendedTransformation = string.IsNullOrEmpty(d.RecommendedTransformation)
                ? TransformationType.None
                : Enum.Parse<TransformationType>(d.RecommendedTransformation, ignoreCase: true)
        }).ToList().AsReadOnly();
    }

    private static string ReadJson(string fileName)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // For example, horse_columns.json resolves to GalreMex.Data.columns.horse_columns.json. A
        // name that is not found throws InvalidOperationException instead of returning null.
        var resourceName = $"GalreMex.Data.columns.{fileName}";
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"埋め込みリソース '{resourceName}' が見つかりません");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
