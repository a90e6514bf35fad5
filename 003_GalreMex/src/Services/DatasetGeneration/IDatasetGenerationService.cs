/*
 * Turns a ModelConfig into dataset output. The service writes .oaidata output to a path, and can
 * also compute transformation statistics without writing files. It counts the records the config
 * matches and finds the latest confirmed race date.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration;

public interface IDatasetGenerationService
{
    Task<OaiDataGenerationResult> GenerateOaiDataAsync(
        ModelConfig.Models.ModelConfig config,
        string outputPath,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Computes statistics from training data without writing output files.
    /// Used for data preparation during model evaluation.
    /// </summary>
    Task<TransformationStats> ComputeStatsAsync(
        ModelConfig.Models.ModelConfig config,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Count of the records the config's filter selects, available without running generation.
    /// </summary>
    Task<int> GetRecordCountAsync(
        ModelConfig.Models.ModelConfig config,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// The date comes back as an int rather than a DateTime, and the result can be null.
    /// </summary>
    Task<int?> GetLatestConfirmedRaceDateAsync(CancellationToken cancellationToken = default);
}
