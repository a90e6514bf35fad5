using GalreMex.Services.Training;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.Training.Tuning;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.Shell;

/// <summary>
/// A temporary program folder laid out as the build lays out GalreMex's output: the program's
/// appsettings.json (003_GalreMex/appsettings.json) and the JV-Link stand-in's sample data beside it.
/// </summary>
internal sealed class ProgramFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("galremex-shell-").FullName;

    public ProgramFolder()
    {
        var repo = new DirectoryInfo(System.AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "003_GalreMex", "appsettings.json")))
            repo = repo.Parent ?? throw new FileNotFoundException("003_GalreMex/appsettings.json");
        File.Copy(Path.Combine(repo.FullName, "003_GalreMex", "appsettings.json"), PathOf("appsettings.json"));
        var sample = Directory.CreateDirectory(PathOf("sample-data")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(repo.FullName, "stubs", "JvLinkWrapper", "sample-data"), "*.json"))
            File.Copy(file, Path.Combine(sample, Path.GetFileName(file)));
    }

    public string PathOf(string name) => Path.Combine(Root, name);

    /// <summary>The start's container, with the model, run and tuning stores (Documents by default) kept in this folder.</summary>
    public IServiceCollection BuildServicesWithTrainingStoresHere()
    {
        var collection = AppServices.Build(Root);
        collection.AddSingleton<IModelStorageService>(new ModelStorageService(modelsDirectoryOverride: PathOf("models")));
        collection.AddSingleton<IRunStore>(new RunStore(PathOf("runs")));
        collection.AddSingleton<ITuningSessionService>(new TuningSessionService(PathOf("sessions")));
        return collection;
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
