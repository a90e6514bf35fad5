using System.Threading.Tasks;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// Context in which a JV-Link error is reported.
/// </summary>
public enum JvLinkErrorContext
{
    /// <summary>
    /// Explicit values keep the meaning stable if the members are reordered or stored as numbers.
    /// </summary>
    Runtime = 0,
    Startup = 1,
    StartupWithUsageLimits = 2,
    /// <summary>
    /// Any other place; the message names the error without assuming startup or a running job.
    /// </summary>
    Generic = 3,
}

/// <summary>
/// Shows a JV-Link error to the user.
/// </summary>
public interface IJvLinkErrorPrompt
{
    /// <summary>
    /// A null error code means the error has no numeric code; a null message leaves only the code
    /// to describe it; title and owner are optional and the default context is runtime.
    /// </summary>
    Task ShowAsync(int? errorCode, string? message, string title = JvLinkErrorPrompt.DefaultTitle,
        Window? owner = null, JvLinkErrorContext context = JvLinkErrorContext.Runtime);
}
