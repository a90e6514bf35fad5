/*
 * Holds a list of imported feature definitions and a version string that defaults to "1.0".
 */
using System.Collections.Generic;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures
{
    public class ImportedFeatureSet
    {
        public string Version { get; set; } = "1.0";
        public List<ImportedFeatureDefinition> Definitions { get; set; } = new();
    }
}
