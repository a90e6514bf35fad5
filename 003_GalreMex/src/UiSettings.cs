/*
 * Holds the UI theme mode, accent color identifier and GPU plugin runtime choice. None has an
 * initializer, so the two strings stay null until they are set or loaded.
 */
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.GpuPlugin.Models;
using Nordatra.Ipat;
using GalreMex.Services.Voting;
using CommunityToolkit.Mvvm.Messaging;
using Nordatra.Diagnostics;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace GalreMex;

public class UiSettings
{
    public NordatraThemeMode ThemeMode { get; set; }
    public string AccentColorId { get; set; }
    public string GpuPluginRuntime { get; set; }
}
