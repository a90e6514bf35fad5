/*
 * Wraps one .oai dataset file and its metadata as a bindable row for the dataset list.
 * FromFileAndMetadata builds a new item from the file's name, path, size and creation time plus
 * values read from the metadata. ApplyMetadata later refreshes only the metadata-derived values on
 * an existing item and leaves the file-derived values unchanged. The display strings are computed
 * properties, and the generated observable properties raise change notifications for the strings
 * that depend on them, so the list updates when metadata is reapplied. Both paths compute the
 * weight flag and the missing-feature warning through the same private helpers.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.Dataset;

namespace GalreMex.ViewModels;

/// <summary>
/// dataset 一覧に表示するアイテム。
/// </summary>
public partial class DatasetItem : ObservableObject
{
    /// <summary>ファイル名（拡張子付き、表示用）。</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>.oai ファイルのフルパス。</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>ファイルサイズの表示文字列。</summary>
    public string FileSize { get; set; } = string.Empty;

    /// <summary>dataset の作成日時。</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>dataset 作成日時の表示文字列。</summary>
    public string CreatedAtDisplay => CreatedAt.ToString("yyyy/MM/dd HH:mm");

    /// <summary>設定名（ファイル名から .oai を除いたもの）。</summary>
    public string ConfigName => Path.GetFileNameWithoutExtension(FileName);

    /// <summary>
    /// 一覧表示用のテキスト（設定名・レコード数・作成日）。
    /// </summary>
    public string DisplayText => $"{ConfigName} ({RecordCount:N0}件, {CreatedAt:yyyy/MM/dd})";

    /// <summary>生成時の除外状況の内訳（生成元ファイル別など）の表示文字列。</summary>
    public string IntegrityWarningDetails =>
        IntegrityWarningDisplay.Details(IntegrityWarningCount, IntegrityWarnings);

    /// <summary>生成時に除外が発生したかどうか。</summary>
    public bool HasIntegrityWarnings => IntegrityWarningCount > 0;

    /// <summary>除外件数の表示文字列（発生時のみ）。</summary>
    public string IntegrityWarningText => HasIntegrityWarnings ? $"⚠ 除外: {IntegrityWarningCount:N0}レース" : string.Empty;

    /// <summary>このデータセットが持つレコード数。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    private int _recordCount;

    /// <summary>このデータセットが持つカラム数。</summary>
    [ObservableProperty]
    private int _columnCount;

    /// <summary>
    /// 生成元ファイル別の除外件数の内訳。
    /// 旧形式のデータセットは null。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IntegrityWarningDetails))]
    private IntegrityWarningSummary? _integrityWarnings;

    /// <summary>生成時に除外されたレース数の合計。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIntegrityWarnings))]
    [NotifyPropertyChangedFor(nameof(IntegrityWarningText))]
    [NotifyPropertyChangedFor(nameof(IntegrityWarningDetails))]
    private int _integrityWarningCount;

    /// <summary>dataset に体重関連カラムを含むかどうか。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WeightDisplay))]
    private bool _hasWeightColumns;

    /// <summary>体重カラムの表示文字列。</summary>
    public string WeightDisplay => HasWeightColumns ? "あり" : "-";

    /// <summary>データセットのデータ粒度（馬単位／レース単位）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DataGranularityDisplay))]
    private DataGranularity _dataGranularity;

    /// <summary>データ粒度の表示文字列（ListView 用）。</summary>
    public string DataGranularityDisplay => DataGranularity switch
    {
        DataGranularity.Horse => "馬",
        DataGranularity.Race => "レース",
        _ => "不明",
    };

    /// <summary>
    /// 選択派生特徴（.aiconfig に保存された派生特徴定義）がデータセットに揃っているかの警告。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissingSelectedFeatures))]
    private string _missingSelectedFeaturesWarning = string.Empty;

    /// <summary>選択派生特徴の未算出を警告すべきかどうか。</summary>
    public bool HasMissingSelectedFeatures => !string.IsNullOrEmpty(MissingSelectedFeaturesWarning);

    /// <summary>
    /// メタデータから未算出の選択派生特徴の警告文を作る。
    /// 全 null 除外列の一覧が無い場合は、全件が除外列かどうかを判定しない。
    /// </summary>
    private static string BuildMissingSelectedFeaturesWarning(OaiDataMetadata metadata)
    {
        // The predicate treats a feature as present when its column name is among the
        // analysis-data columns; MissingFeatures returns tuples, whose two items are used below.
        var missing = SelectedFeatureCoverage.MissingFeatures(
            metadata.DerivedFeatures,
            metadata.ImportedFeatures,
            c => metadata.Columns.AnalysisData.Contains(c));
        // Item2 of each tuple is the name shown in the warning.
        var names = missing.Select(f => f.Item2).ToList();
        var excluded = metadata.ExcludedAllNullColumns;
        // This is tri-state: null when the metadata carries no list of all-null excluded columns,
        // so the check is skipped; otherwise true only if every missing feature's Item1 is in that
        // list. If nothing is missing, All returns true.
        bool? allExcluded = excluded is null ? null : missing.All(f => excluded.Contains(f.Item1));
        // HasMissingSelectedFeatures becomes true whenever the returned string is non-empty.
        return SelectedFeatureCoverage.DatasetWarning(names, allExcluded);
    }

    /// <summary>
    /// Reads the file's attributes from disk once, when the item is built; FileInfo.Length throws
    /// if the file does not exist.
    /// </summary>
    public static DatasetItem FromFileAndMetadata(string filePath, OaiDataMetadata metadata)
    {
        var info = new FileInfo(filePath);
        // 1048576 is 1024 × 1024 bytes. For example, 3145728 bytes gives 3.0 and is shown as "3.00
        // MB", while 524288 bytes gives 0.5 and falls through to "512.0 KB".
        var sizeMb = info.Length / 1048576.0;
        // The N2 and N1 formats use the current culture's digit grouping and decimal separator.
        var fileSize = sizeMb >= 1.0 ? $"{sizeMb:N2} MB" : $"{info.Length / 1024.0:N1} KB";

        // CreatedAt is the file system's creation time, not a value stored in the metadata.
        return new DatasetItem
        {
            FileName = info.Name,
            FilePath = info.FullName,
            FileSize = fileSize,
            CreatedAt = info.CreationTime,
            RecordCount = metadata.RecordCount,
            ColumnCount = metadata.Columns.AnalysisData.Count,
            DataGranularity = metadata.DataGranularity,
            HasWeightColumns = ContainsHorseWeightColumns(metadata),
            IntegrityWarningCount = metadata.IntegrityWarningCount,
            IntegrityWarnings = metadata.IntegrityWarnings,
            MissingSelectedFeaturesWarning = BuildMissingSelectedFeaturesWarning(metadata),
        };
    }

    /// <summary>
    /// リロード時にメタデータから一覧表示用の値を再計算する。
    /// </summary>
    public void ApplyMetadata(OaiDataMetadata metadata)
    {
        // FileName, FilePath, FileSize and CreatedAt are not updated here, so they keep the values
        // taken when the item was created.
        IntegrityWarningCount = metadata.IntegrityWarningCount;
        IntegrityWarnings = metadata.IntegrityWarnings;
        RecordCount = metadata.RecordCount;
        ColumnCount = metadata.Columns.AnalysisData.Count;
        DataGranularity = metadata.DataGranularity;
        HasWeightColumns = ContainsHorseWeightColumns(metadata);
        MissingSelectedFeaturesWarning = BuildMissingSelectedFeaturesWarning(metadata);
    }

    /// <summary>
    /// 体重関連の種別に属するカラムがあるかどうかを判定する。
    /// カラムの種別はメタデータカタログから引く（カラム名の文字列照合はしない）。
    /// </summary>
    /// <param name="metadata">判定対象メタデータ。</param>
    /// <returns>体重関連カラムを含む場合は true。</returns>
    private static bool ContainsHorseWeightColumns(OaiDataMetadata metadata)
    {
        // Returns true as soon as one analysis-data column is classified by the catalog as using
        // horse weight; an empty column list gives false.
        return metadata.Columns.AnalysisData.Any(FeatureCatalog.UsesHorseWeight);
    }
}
