/*
 * Stages of a dataset generation run, ending in Completed or Failed.
 */
namespace GalreMex.Services.DatasetGeneration.Models;

public enum GenerationPhase
{
    Initializing,
    ComputingStats,
    ExtractingData,
    TransformingData,
    SplittingData,
    WritingFiles,
    Completed,
    Failed,
}
