/*
 * Decides where datasets go: the configured OutputDirectory when it has text that is not just
 * whitespace, otherwise GalreMex\datasets under the user's Documents folder.
 */
namespace GalreMex;

public class DatasetSettings
{
    public string OutputDirectory { get; set; } = string.Empty;

    public static string GetDefaultDirectory()
    {
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(myDocuments, "GalreMex", "datasets");
    }

    public string GetEffectiveDirectory()
    {
        if (!string.IsNullOrWhiteSpace(OutputDirectory))
            return OutputDirectory;
        return GetDefaultDirectory();
    }
}
