/*
 * Adds automatic realtime sync to the staking settings: an on switch, true by default, and an
 * interval in minutes. ClampIntervalMinutes does not move out-of-range values to the nearest
 * bound. Anything outside 1 to 60 becomes the default of 5, so 0 and 90 both give 5.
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

namespace GalreMex;

public class PredictionSettings : StakingSettings
{
    public const int DefaultAutoRealtimeSyncIntervalMinutes = 5;
    public const int MinAutoRealtimeSyncIntervalMinutes = 1;
    public const int MaxAutoRealtimeSyncIntervalMinutes = 60;

    public bool AutoRealtimeSync { get; set; } = true;

    public int AutoRealtimeSyncIntervalMinutes { get; set; } = DefaultAutoRealtimeSyncIntervalMinutes;

    public static int ClampIntervalMinutes(int minutes)
        => minutes is < MinAutoRealtimeSyncIntervalMinutes or > MaxAutoRealtimeSyncIntervalMinutes
            ? DefaultAutoRealtimeSyncIntervalMinutes
            : minutes;
}
