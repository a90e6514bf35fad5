/*
 * Holds one shared HelpAccentPalette for the help pages. It is built from two HelpColorSet values
 * of 24 color strings each, passed in a fixed order, and HelpWindow hands this instance to
 * HelpContentController.
 */
using Nordatra.WpfFoundation.Help;

namespace GalreMex.Views.Help;

/// <summary>競馬AI固有のヘルプ配色</summary>
internal static class AikeibaHelpPalette
{
    public static readonly HelpAccentPalette Instance = new(
        new HelpColorSet("#263238", "#ffffff", "#1565C0", "#2196F3", "#1976D2", "#BBDEFB", "#1978CC",
            "#ECEFF1", "#263238", "#ECEFF1", "#2196F3", "#E3F2FD", "#1565C0", "#1976D2", "#BBDEFB", "#1976D2",
            "#FFFFFF", "#E3F2FD", "#E3F2FD", "#2196F3", "#FFF3E0", "#FF9800", "#E8F5E9", "#4CAF50"),
        new HelpColorSet("#E0E0E0", "#1E1E1E", "#90CAF9", "#42A5F5", "#64B5F6", "#37474F", "#42A5F5",
            "#2A2A2A", "#121212", "#ECEFF1", "#64B5F6", "#26323B", "#90CAF9", "#64B5F6", "#37474F", "#1565C0",
            "#FFFFFF", "#22303C", "#1B2A38", "#64B5F6", "#3B2E14", "#FFB74D", "#17301C", "#66BB6A"));
}
