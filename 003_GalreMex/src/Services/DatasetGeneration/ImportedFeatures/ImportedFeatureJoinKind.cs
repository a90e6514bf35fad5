/*
 * Key an imported feature joins on: horse, race, or race and horse together.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

public enum ImportedFeatureJoinKind
{
    Horse,
    Race,
    RaceHorse,
}
