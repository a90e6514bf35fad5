/*
 * Holds one earlier run of a horse, its gap in days and its 1-based recency rank.
 */
using JvLinkWrapper.Models;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public class PastRaceData
{
    public SE Horse { get; set; } = null!;

    public RA Race { get; set; } = null!;

    public int? Interval { get; set; }

    public int PastNumber { get; set; }
}
