using System.Text.Json;
using ServiceStandIn;

// Settings come from appsettings.json beside the program: Url (the address the program's settings name as
// License:SupabaseUrl), AnnouncementsFile and FeedbackFile (relative to this folder).
var baseDir = AppContext.BaseDirectory;
using var settingsDoc = JsonDocument.Parse(File.ReadAllText(Path.Combine(baseDir, "appsettings.json")));
var settings = settingsDoc.RootElement;
string Setting(string name) => settings.GetProperty(name).GetString()!;

var url = args.Length > 0 ? args[0] : Setting("Url");
var announcements = Path.Combine(baseDir, Setting("AnnouncementsFile"));
var feedback = Path.GetFullPath(Setting("FeedbackFile"));

using var server = new StandInServer(url, announcements, feedback);
Console.WriteLine($"Service stand-in listening on {url} (feedback file: {feedback}); press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
