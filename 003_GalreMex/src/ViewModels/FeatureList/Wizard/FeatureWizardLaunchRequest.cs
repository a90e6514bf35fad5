/*
 * Bundles everything the feature wizard is opened with into a sealed set of init-only properties.
 * Each collection property defaults to an empty instance, so a request built without it never
 * exposes a null collection.
 */
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// 特徴量ウィザードの起動時に渡す入力一式。
/// </summary>
public sealed class FeatureWizardLaunchRequest
{
    public DerivedFeatureSpec? ExistingSpec { get; init; }

    public IReadOnlyList<ColumnInfo> CurrentRaceColumns { get; init; } = Array.Empty<ColumnInfo>();

    public IReadOnlyList<PastRaceColumnDefinition> PastRaceColumns { get; init; } = Array.Empty<PastRaceColumnDefinition>();

    public IReadOnlyList<DerivedFeatureSpec> OtherSpecs { get; init; } = Array.Empty<DerivedFeatureSpec>();

    /// <summary>
    /// Defaults to an empty HashSet exposed only through the read-only set interface.
    /// </summary>
    public IReadOnlySet<string> KnownSourceKeys { get; init; } = new HashSet<string>();

    /// <summary>
    /// 持込由来の列名（起動時点でライブラリから取得した値）。キーは持込特徴量の ID、値は列名。
    /// 持込特徴量を参照するブロック（初期値・編集対象の両方）に対し、ウィザード起動時点のスナップショットとして渡す。
    /// </summary>
    public IReadOnlyDictionary<string, string> ImportedColumnNames { get; init; } = new Dictionary<string, string>();
}
