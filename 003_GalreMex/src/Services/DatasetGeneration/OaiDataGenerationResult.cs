/*
 * Holds the outcome of one dataset generation run as settable properties, together with the
 * highest race date the output covers and the latest race date in the database, which the computed
 * property compares.
 */
namespace GalreMex.Services.DatasetGeneration;

public class OaiDataGenerationResult
{
    public GalreMex.Services.DatasetGeneration.Models.IntegrityWarningSummary? IntegrityWarnings { get; set; }

    public bool Success { get; set; }
    public string ConfigName { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public List<string> ExcludedColumns { get; set; } = new();
    public int RecordCount { get; set; }
    public long FileSize { get; set; }
    public TimeSpan ProcessingTime { get; set; }
    public int? RaceDateMax { get; set; }
    public int? LatestRaceDateInDb { get; set; }

    /// <summary>
    /// This is false when either value is null, and equal values count as no newer races.
    /// </summary>
    public bool HasNoNewerRacesInDb =>
        RaceDateMax.HasValue &&
        LatestRaceDateInDb.HasValue &&
        RaceDateMax.Value >= LatestRaceDateInDb.Value;
}
