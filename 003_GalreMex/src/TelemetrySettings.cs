/*
 * Holds the error reporting switch, which is on unless turned off.
 */
namespace GalreMex;

public class TelemetrySettings
{
    public bool ErrorReportingEnabled { get; set; } = true;
}
