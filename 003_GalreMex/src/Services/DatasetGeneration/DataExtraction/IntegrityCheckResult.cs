/*
 * Carries the outcome of an integrity check: plain success, success with a warning and reason, or
 * failure with a message and a fatal flag. Results are built through the static factories below.
 */
namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public class IntegrityCheckResult
{
    public bool IsSuccess { get; set; }

    public string? WarningMessage { get; set; }

    public IntegrityWarningReason WarningReason { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Only the failure factories set this; success results leave it false.
    /// </summary>
    public bool IsFatal { get; set; }

    public static IntegrityCheckResult Success()
    {
        return new IntegrityCheckResult
        {
            IsSuccess = true
        };
    }

    public static IntegrityCheckResult SuccessWithWarning(string warning, IntegrityWarningReason reason = IntegrityWarningReason.Unknown)
    {
        return new IntegrityCheckResult
        {
            IsSuccess = true,
            WarningMessage = warning,
            WarningReason = reason
        };
    }

    /// <summary>
    /// Failures are non-fatal unless isFatal is passed; FatalError gives the same result as
    /// Error(error, true).
    /// </summary>
    public static IntegrityCheckResult Error(string error, bool isFatal = false)
    {
        return new IntegrityCheckResult
        {
            IsSuccess = false,
            ErrorMessage = error,
            IsFatal = isFatal
        };
    }

    public static IntegrityCheckResult FatalError(string error)
    {
        return new IntegrityCheckResult
        {
            IsSuccess = false,
            ErrorMessage = error,
            IsFatal = true
        };
    }
}
