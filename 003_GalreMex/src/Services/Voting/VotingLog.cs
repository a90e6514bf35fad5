/*
 * Every exception-logging method appends the same four trailing arguments after the caller's
 * values: the exception type name, the HResult in hex, a newline and the stack trace. The template
 * gets the matching Suffix placeholders, so a caller's template must name exactly the values it
 * passes. Skipped logs no exception and reports only a ticket count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace GalreMex.Services.Voting;

/// <summary>
/// 投票・入金まわりのログ。例外は Message を含めず (IPAT の応答や口座情報が混ざりうるため)、
/// 型名と 16 進の HResult とスタックトレースだけを書く。
/// </summary>
public static class VotingLog
{
    /// <summary>例外の詳細を伏せて警告を書く。</summary>
    public static void WarningWithoutDetails(Exception exception, string template, params object?[] values) =>
        Log.Warning(template + Suffix, Append(values, exception));

    /// <summary>例外の詳細を伏せてエラーを書く。</summary>
    public static void ErrorWithoutDetails(Exception exception, string template, params object?[] values) =>
        Log.Error(template + Suffix, Append(values, exception));

    /// <summary>投票・入金の実行中の例外を、試行 ID を添えて詳細を伏せて書く。</summary>
    public static void ExecutionExceptionWithoutDetails(
        Exception exception,
        IReadOnlyList<string> attemptIds,
        string template,
        params object?[] values) =>
        Log.Error(template + " (AttemptIds={AttemptIds})" + Suffix, Append(values.Append(attemptIds).ToArray(), exception));

    /// <summary>残高照会の例外を、照会元を添えて詳細を伏せて書く。</summary>
    public static void BalanceQueryExceptionWithoutDetails(Exception exception, string operation) =>
        Log.Warning("残高照会に失敗しました (Operation={Operation})" + Suffix, Append(new object?[] { operation }, exception));

    /// <summary>IPAT へ渡す前に見送った投票を書く (組番・金額は書かない)。</summary>
    public static void Skipped(
        string source,
        IReadOnlyList<string> targetIds,
        IReadOnlyList<string> ticketTypes,
        int ticketCount,
        VoteSkipReason reason) =>
        Log.Information(
            "投票を見送りました (Source={Source}, Reason={Reason}, Targets={Targets}, TicketTypes={TicketTypes}, TicketCount={TicketCount})",
            source, reason, targetIds, ticketTypes, ticketCount);

    /// <summary>
    /// Placeholders are filled by position, so their order must match the order in which Append
    /// adds values.
    /// </summary>
    private const string Suffix = " (ExceptionType={ExceptionType}, HResult={HResult}){NewLine}{StackTrace}";

    /// <summary>
    /// HResult is formatted with X8, giving eight uppercase hex digits; a negative value such as -1
    /// prints as 0xFFFFFFFF.
    /// </summary>
    private static object?[] Append(object?[] values, Exception exception) =>
        values.Concat(new object?[]
        {
            exception.GetType().Name,
            $"0x{exception.HResult:X8}",
            Environment.NewLine,
            exception.StackTrace,
        }).ToArray();
}
