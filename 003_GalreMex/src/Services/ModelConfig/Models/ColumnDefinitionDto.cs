/*
 * Plain JSON shapes for column definitions and for per-horse-slot column templates. Scale,
 * DefaultRole and Category stay strings here, with defaults "Nominal", "Feature" and "BasicInfo",
 * while the matching members on ColumnInfo and ExpandedHorseColumnDefinition are typed values.
 */
using System.Collections.Generic;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// JSONファイル用の中間DTO
/// </summary>
internal class ColumnDefinitionDto
{
    /// <summary>
    /// Nullable so that an absent key stays null; ColumnInfo.Key treats null as unset and derives a
    /// key from the source columns or the name.
    /// </summary>
    public string? Key { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public List<string> SourceColumns { get; set; } = new();
    public string Scale { get; set; } = "Nominal";
    public bool IsCategorical { get; set; }
    public string DataType { get; set; } = "numeric";
    public string? RecommendedTransformation { get; set; }
    public string DefaultRole { get; set; } = "Feature";
    public bool IsPostRace { get; set; }
    public string Category { get; set; } = "BasicInfo";
}

/// <summary>
/// 馬番号可変枠カラムのJSON用DTO
/// </summary>
internal class ExpandedHorseColumnDto
{
    public string BaseName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> SourceColumns { get; set; } = new();
    public string Scale { get; set; } = "Nominal";
    public bool IsCategorical { get; set; }
    public string DataType { get; set; } = "numeric";
    /// <summary>
    /// Nullable object with no default, unlike ExpandedHorseColumnDefinition.DefaultValue, which
    /// starts at 0.
    /// </summary>
    public object? DefaultValue { get; set; }
    public string? RecommendedTransformation { get; set; }
}
