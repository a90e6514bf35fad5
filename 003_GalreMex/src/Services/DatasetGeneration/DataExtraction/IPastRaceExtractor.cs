/*
 * Fetches up to maxCount past races for a kettoNum relative to a race date, and reads single
 * column values from them by key.
 */
namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public interface IPastRaceExtractor
{
    Task<IReadOnlyList<PastRaceData>> GetPastRacesAsync(
        string kettoNum,
        int currentRaceDate,
        int maxCount,
        CancellationToken cancellationToken = default
    );

    object? GetPastRaceColumnValue(PastRaceData pastRace, string columnKey);
}
