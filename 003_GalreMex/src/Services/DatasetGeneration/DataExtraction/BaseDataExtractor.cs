/*
 * Abstract base class for data extractors. Each subclass supplies the granularity, the record
 * count for a filter, the streamed rows and the schema built from the column, target and
 * transformation settings. The base class only keeps the service provider that subclasses get
 * their dependencies from, and offers a lenient integer parser for text fields.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

/// <summary>
/// データ抽出の基底クラス。共通処理をここに集約
/// </summary>
public abstract class BaseDataExtractor : IDataExtractor
{
    protected readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// 抽出するデータの粒度（継承クラスで実装）
    /// </summary>
    public abstract DataGranularity Granularity { get; }

    /// <summary>
    /// レコード数を取得（継承クラスで実装）
    /// </summary>
    public abstract Task<int> GetRecordCountAsync(FilterConfig filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// データ抽出（継承クラスで実装）
    /// </summary>
    public abstract IAsyncEnumerable<DatasetRow> ExtractAsync(
        FilterConfig filter,
        ColumnConfig columns,
        TargetConfig target,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// スキーマ作成（継承クラスで実装）
    /// </summary>
    public abstract DatasetSchema CreateSchema(
        ColumnConfig columns,
        TargetConfig target,
        Dictionary<string, TransformationConfig> transformations);

    /// <summary>
    /// The provider is stored as given, without a null check.
    /// </summary>
    protected BaseDataExtractor(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns 0 for null, empty or non-numeric text and trims surrounding whitespace before
    /// parsing. For example, " 12 " gives 12, and "" or "abc" give 0. A real zero therefore cannot
    /// be told apart from missing data.
    /// </summary>
    protected static int ParseInt(string? value) => !string.IsNullOrEmpty(value) && int.TryParse(value.Trim(), out var r) ? r : 0;
}
