/*
 * Writes error and warning lines for an exception without its message. The caller's template gains
 * a fixed suffix, and five values follow the caller's own: the attempt IDs of the current
 * IpatOperationTrace scope, the exception type name, the HResult, a line break and the stack
 * trace.
 */
using System.Diagnostics.CodeAnalysis;
using Serilog;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT 操作に紐づくログへ、発生源スコープ上の相関情報(AttemptIds)を補って出力する。
/// </summary>
/// <remarks>
/// 呼出し側は記録するテンプレート・値を調整するだけで相関情報の取り付けを意識しない。
/// </remarks>
internal static class IpatLog
{
    /// <summary>
    /// 例外由来 Message を含めず、型名と 16進数 HResult だけを例外側プロパティ ("ExceptionType"/"HResult") へ出力する。
    /// </summary>
    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void ErrorWithoutDetails(Exception exception, string template, params object[] values)
    {
        // The added values bind by position after the caller's values. The caller must pass
        // exactly one value per placeholder of its own template, or every added value lands under
        // the wrong name. X8 prints a negative HResult in its 32-bit two's-complement form, so -1
        // becomes 0xFFFFFFFF.
        Log.Error(
            template + " (AttemptIds={AttemptIds}, ExceptionType={ExceptionType}, HResult={HResult}){NewLine}{StackTrace}",
            values.Concat(new object[]
            {
                IpatOperationTrace.AttemptIds,
                exception.GetType().Name,
                $"0x{exception.HResult:X8}",
                Environment.NewLine,
                exception.StackTrace
            }).ToArray());
    }

    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void WarningWithoutDetails(Exception exception, string template, params object[] values)
    {
        Log.Warning(
            template + " (AttemptIds={AttemptIds}, ExceptionType={ExceptionType}, HResult={HResult}){NewLine}{StackTrace}",
            values.Concat(new object[]
            {
                IpatOperationTrace.AttemptIds,
                exception.GetType().Name,
                $"0x{exception.HResult:X8}",
                Environment.NewLine,
                exception.StackTrace
            }).ToArray());
    }
}
