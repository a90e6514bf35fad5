namespace GalreMex.Tests.Shell;

/// <summary>
/// A temporary program folder laid out as the build lays out GalreMex's output: its appsettings.json
/// and the JV-Link stand-in's sample data beside it (both reach the test output through the project reference).
/// </summary>
internal sealed class ProgramFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("galremex-shell-").FullName;

    public ProgramFolder()
    {
        var output = System.AppContext.BaseDirectory;
        File.Copy(System.IO.Path.Combine(output, "appsettings.json"), File("appsettings.json"));
        var sample = Directory.CreateDirectory(File("sample-data")).FullName;
        foreach (var file in Directory.GetFiles(System.IO.Path.Combine(output, "sample-data")))
            System.IO.File.Copy(file, System.IO.Path.Combine(sample, System.IO.Path.GetFileName(file)));
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
