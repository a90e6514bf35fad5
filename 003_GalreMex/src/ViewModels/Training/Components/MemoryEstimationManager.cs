/*
 * Estimates the training memory needs of an OAI data file and suggests a trial parallelism based
 * on that estimate. Metadata for the current file is stored through SetMetadata, and
 * UpdateMemoryEstimation and UpdateRecommendedParallelism read it together with the injected GPU,
 * transformation and split settings. The estimation result and its unavailable flag are observable
 * properties that drive two derived display flags. EstimateMemoryUsageForFileAsync works without
 * the stored state: it reads metadata from a given path and resolves transformations per column
 * itself.
 */
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Memory;
using GalreMex.Services.Training.Tuning;
using GalreMex.ViewModels.Training.Components.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// メモリ推定を管理するクラス
/// </summary>
public partial class MemoryEstimationManager : ObservableObject, IMemoryEstimationManager
{
    /// <summary>
    /// Injected settings sources, read again on every estimate so that each result reflects the
    /// current user settings.
    /// </summary>
    private readonly IGpuDeviceSettingsManager _gpuSettings;
    private readonly ITransformationSettingsManager _transformationSettings;
    private readonly IDatasetSplitSettingsManager _splitSettings;
    private readonly IOaiDataFileManager _dataFiles;

    /// <summary>
    /// Stored by SetMetadata and reset by Clear. While it is null, UpdateMemoryEstimation clears
    /// the result and UpdateRecommendedParallelism does nothing.
    /// </summary>
    private OaiDataMetadata? _currentMetadata;

    /// <summary>
    /// Any change to this result raises change notifications for both display flags, since each
    /// flag depends on whether the result is null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMemoryEstimation))]
    [NotifyPropertyChangedFor(nameof(ShowMemoryEstimationUnavailable))]
    private MemoryEstimationResult? _memoryEstimation;

    /// <summary>
    /// A change to this flag only affects ShowMemoryEstimationUnavailable, so only that flag is
    /// notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMemoryEstimationUnavailable))]
    private bool _memoryEstimationUnavailable;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public MemoryEstimationManager(
        IGpuDeviceSettingsManager gpuSettings,
        ITransformationSettingsManager transformationSettings,
        IDatasetSplitSettingsManager splitSettings,
        IOaiDataFileManager dataFiles)
    {
        _gpuSettings = gpuSettings ?? throw new ArgumentNullException(nameof(gpuSettings));
        _transformationSettings = transformationSettings ?? throw new ArgumentNullException(nameof(transformationSettings));
        _splitSettings = splitSettings ?? throw new ArgumentNullException(nameof(splitSettings));
        _dataFiles = dataFiles ?? throw new ArgumentNullException(nameof(dataFiles));
    }

    /// <summary>
    /// メモリ推定を表示するかどうか
    /// </summary>
    public bool ShowMemoryEstimation => MemoryEstimation != null;

    /// <summary>
    /// メモリ推定不可を表示するかどうか
    /// </summary>
    public bool ShowMemoryEstimationUnavailable => MemoryEstimationUnavailable && MemoryEstimation == null;

    /// <summary>
    /// メモリ使用量予測を更新する
    /// </summary>
    public void UpdateMemoryEstimation()
    {
        // Without both metadata and a selected file, the state is set to neither show a result nor
        // show the unavailable message.
        if (_currentMetadata == null || _dataFiles.SelectedFile == null)
        {
            MemoryEstimation = null;
            MemoryEstimationUnavailable = false;
            return;
        }

        try
        {
            var transformations = _transformationSettings.GetTransformationsDictionary();
            var columnInfos = _currentMetadata.ColumnInfos;
            var rowCount = _currentMetadata.RecordCount;
            var trainRatio = _splitSettings.TrainRatio;
            // The memory budget passed to the estimator is the total available memory reported by
            // the GC, not a value taken from settings.
            var totalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            var validationRatio = _splitSettings.ValidationRatio;

            var result = MemoryEstimator.Estimate(
                rowCount,
                columnInfos,
                transformations,
                _gpuSettings.Parallelism,
                trainRatio,
                totalMemoryBytes,
                validationRatio);

            MemoryEstimation = result;
            // A null result from Estimate means the estimate could not be made, so the unavailable
            // message is shown instead of a result.
            MemoryEstimationUnavailable = result == null;
        }
        catch (Exception ex)
        {
            // A failure is logged and the state is reset in the same way as having no data, so the
            // unavailable message is not shown.
            Log.Warning(ex, "[MemoryEstimation] メモリ推定の計算に失敗しました");
            MemoryEstimation = null;
            MemoryEstimationUnavailable = false;
        }
    }

    /// <summary>
    /// 指定ファイルのメモリ使用量を推定する
    /// </summary>
    public async System.Threading.Tasks.Task<MemoryEstimationResult?> EstimateMemoryUsageForFileAsync(
        string filePath,
        IReadOnlyDictionary<string, TransformationConfig>? transformations,
        int parallelism,
        double trainRatio,
        double validationRatio,
        System.Threading.CancellationToken cancellationToken)
    {
        // Cancellation is checked before the reader is created, so a token that is already
        // cancelled opens no file.
        cancellationToken.ThrowIfCancellationRequested();
        var reader = new OaiDataReader();

        try
        {
            var metadata = await reader.ReadMetadataAsync(filePath, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Resolves a configuration for each analysis column from the caller's overrides, the
            // file's embedded settings or a type-based default.
            var effectiveTransformations = BuildEffectiveTransformations(metadata, transformations);
            var totalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

            // Parallelism is clamped to at least 1, so for example 0 or -3 is sent to the
            // estimator as 1.
            var result = MemoryEstimator.Estimate(
                metadata.RecordCount,
                metadata.ColumnInfos,
                effectiveTransformations,
                Math.Max(1, parallelism),
                trainRatio,
                totalMemoryBytes,
                validationRatio);

            return result;
        }
        finally
        {
            // The reader is disposed after success, an exception or cancellation.
            await reader.DisposeAsync();
        }
    }

    /// <summary>
    /// メモリ見積もり用の変換設定を作成する
    /// </summary>
    private static Dictionary<string, TransformationConfig> BuildEffectiveTransformations(
        OaiDataMetadata metadata,
        IReadOnlyDictionary<string, TransformationConfig>? transformations)
    {
        var effectiveTransformations = new Dictionary<string, TransformationConfig>();

        foreach (var feature in metadata.Columns.AnalysisData)
        {
            TransformationConfig? transformation = null;

            // The precedence is caller override first, then the transformation embedded in the
            // file, then a default chosen from the column type.
            if (transformations != null && transformations.TryGetValue(feature, out var overrideTransformation))
            {
                transformation = overrideTransformation;
            }
            else if (metadata.Transformations != null
                     && metadata.Transformations.TryGetValue(feature, out var embeddedTransformation))
            {
                transformation = embeddedTransformation;
            }

            // The column lookup ignores case, so a feature "age" matches a column named "Age". The
            // dictionary key then uses the column's own spelling.
            var columnInfo = metadata.ColumnInfos.FirstOrDefault(c =>
                string.Equals(c.Name, feature, StringComparison.OrdinalIgnoreCase));

            if (columnInfo == null)
            {
                // Features without matching column info are left out, so the result can hold fewer
                // entries than AnalysisData.
                continue;
            }

            // A default is created only when neither source supplied a configuration for this
            // feature.
            effectiveTransformations[columnInfo.Name] = transformation
                ?? new TransformationConfig { Type = GetDefaultTransformationType(columnInfo) };
        }

        return effectiveTransformations;
    }

    /// <summary>
    /// 特徴量に対する推奨変換タイプを取得
    /// </summary>
    private static TransformationType GetDefaultTransformationType(OaiColumnInfo? columnInfo)
    {
        // Missing column info falls back to no transformation.
        if (columnInfo == null)
        {
            return TransformationType.None;
        }

        // The scale type is checked before the data type. An int column marked Ordinal therefore
        // gets OneHot, not Standardization.
        if (columnInfo.ScaleType == ScaleType.Nominal || columnInfo.ScaleType == ScaleType.Ordinal)
        {
            return TransformationType.OneHot;
        }

        // A non-categorical column gets Standardization only when its data type is numeric. Text
        // columns, for example, get None.
        if (!IsNumericDataType(columnInfo.DataType))
        {
            return TransformationType.None;
        }

        return TransformationType.Standardization;
    }

    /// <summary>
    /// 数値型かどうか
    /// </summary>
    private static bool IsNumericDataType(string dataType)
    {
        // The comparison ignores case, so "Int64" and "DOUBLE" count as numeric and "string" does
        // not.
        return dataType.ToLowerInvariant() switch
        {
            "int" or "int32" or "int64" or "short" or "long" or "byte" => true,
            "float" or "double" or "single" or "decimal" or "numeric" => true,
            _ => false
        };
    }

    /// <summary>
    /// 推奨並列度を更新
    /// </summary>
    public void UpdateRecommendedParallelism()
    {
        // TorchSharp Trainer かつ GPU有効 の場合は更新しない（IPC 並列度は変わらないため）
        if (_gpuSettings.IsTorchSharpTrainerSelected && (_gpuSettings.UseGpu || _gpuSettings.UseTrainerThreadLimit))
        {
            return;
        }

        // ユーザーが手動で設定した場合は、変換設定変更時には自動更新しない
        if (_gpuSettings.IsParallelismManuallySet)
        {
            return;
        }

        // Without metadata there are no row or column counts to base a recommendation on.
        if (_currentMetadata == null)
        {
            return;
        }

        var transformations = _transformationSettings.GetTransformationsDictionary();
        var expandedColumns = MemoryEstimator.CalculateExpandedColumnCount(
            _currentMetadata.ColumnInfos,
            transformations);

        // When the expanded column count cannot be computed, the current parallelism stays
        // unchanged.
        if (expandedColumns == null)
        {
            return;
        }

        var trainRatio = _splitSettings.TrainRatio;

        // The per-trial memory estimate in MB is derived from the row count, the column count
        // after transformations and the training split ratio.
        var perTrialMB = MemoryEstimator.EstimatePerTrialMemoryMB(
            _currentMetadata.RecordCount,
            expandedColumns.Value,
            trainRatio);

        var availableMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // The recommendation combines per-trial memory, the GC-reported available memory and the
        // CPU core count.
        var recommended = ParallelismCalculator.CalculateRecommendedParallelism(
            perTrialMB,
            availableMemoryBytes,
            _gpuSettings.CpuCoreCount);

        // The recommendation is written back into the GPU settings through their programmatic
        // setter.
        _gpuSettings.SetParallelismProgrammatically(recommended);

        Log.Information(
            "[MemoryEstimation] 推奨並列度を自動設定: {Parallelism} (1試行あたり: {PerTrialMB:F1} MB, 展開カラム数: {ExpandedColumns})",
            recommended,
            perTrialMB,
            expandedColumns.Value);
    }

    /// <summary>
    /// メタデータを設定
    /// </summary>
    public void SetMetadata(OaiDataMetadata metadata)
    {
        // This only stores the metadata. The caller must call UpdateMemoryEstimation or
        // UpdateRecommendedParallelism afterwards to refresh the derived values.
        _currentMetadata = metadata;
    }

    /// <summary>
    /// データをクリア
    /// </summary>
    public void Clear()
    {
        // Clearing the metadata together with both observable properties leaves neither display
        // flag set.
        _currentMetadata = null;
        MemoryEstimation = null;
        MemoryEstimationUnavailable = false;
    }
}
