/*
 * Stores DerivedFeatureSpec definitions by ID: list, look up, save, delete and check for
 * existence, and report the library file path.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public interface IFeatureSpecConfigService
{
    IReadOnlyList<DerivedFeatureSpec> GetAllSpecs();

    DerivedFeatureSpec? GetSpec(string id);

    Task SaveSpecAsync(DerivedFeatureSpec spec);

    Task<bool> DeleteSpecAsync(string id);

    bool SpecExists(string id);

    string GetLibraryFilePath();
}
