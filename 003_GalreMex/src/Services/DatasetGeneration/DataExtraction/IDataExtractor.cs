/*
 * Extracts dataset rows at one DataGranularity. Callers can count the records a filter matches,
 * stream rows for the chosen columns and target, and build the schema those rows follow.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public interface IDataExtractor
{
    DataGranularity Granularity { get; }

    Task<int> GetRecordCountAsync(FilterConfig filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rows arrive as an async stream, so a caller can consume them one at a time.
    /// </summary>
    IAsyncEnumerable<DatasetRow> ExtractAsync(
        FilterConfig filter,
        ColumnConfig columns,
        TargetConfig target,
        CancellationToken cancellationToken = default
    );

    DatasetSchema CreateSchema(
        ColumnConfig columns,
        TargetConfig target,
        Dictionary<string, TransformationConfig> transformations
    );
}
