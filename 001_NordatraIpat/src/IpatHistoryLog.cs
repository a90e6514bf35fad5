/*
 * Emits Serilog information lines that audit an attempt at two points: a start line before it runs
 * and an update line after its outcome has been applied to history. Vote lines name the operation
 * "Win5Vote" or "NormalVote" from entry.IsWin5. Deposit lines use "Deposit" and carry no batch,
 * race or ticket fields. The ticket-list overload of Started reduces its tickets to type names and
 * a count, then hands off to the array overload. Each call writes one line on its own, and nothing
 * is shared between calls.
 */
using System.Diagnostics.CodeAnalysis;
using Serilog;

namespace Nordatra.Ipat;

/// <summary>
/// 期限行為を伴う試行の「試行開始」「結果受領後の履歴更新」の監査行を発行する。
/// </summary>
/// <remarks>
/// 買い目の内容や金額は出力せず、試行識別子・券種・件数・状態だけを記録する。
/// </remarks>
internal static class IpatHistoryLog
{
    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void Started(VoteHistoryEntry entry, IReadOnlyList<VoteTicket> tickets)
    {
        // Only the type names are deduplicated; the count stays the full list length. Three
        // tickets of types A, A and B log TicketTypes [A, B] with TicketCount 3.
        Started(entry, tickets.Select(t => t.TicketType.ToString()).Distinct().ToArray(), tickets.Count);
    }

    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void Started(VoteHistoryEntry entry, string[] ticketTypes, int ticketCount)
    {
        // Serilog binds arguments to the named holes by position, so a placeholder added to the
        // template needs its argument at the same place in the list. Both start overloads log
        // HistoryState "Pending" and GuardBlocked true, whatever the entry holds.
        Log.Information(
            "IPAT 試行開始 (Operation={Operation}, AttemptId={AttemptId}, BatchId={BatchId}, RaceId={RaceId}, TicketTypes={TicketTypes}, TicketCount={TicketCount}, HistoryState={HistoryState}, GuardBlocked={GuardBlocked})",
            entry.IsWin5 ? "Win5Vote" : "NormalVote",
            entry.Id,
            entry.BatchId,
            entry.RaceId,
            ticketTypes,
            ticketCount,
            "Pending",
            true);
    }

    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void Updated(VoteHistoryEntry entry, VoteResult result, string state, bool updatedRecord)
    {
        // Reason, ExitCode and LockFileDetected come from the result, not the entry. The state and
        // updatedRecord values are whatever the caller passes.
        Log.Information(
            "IPAT 履歴更新 (Operation={Operation}, AttemptId={AttemptId}, BatchId={BatchId}, RaceId={RaceId}, Status={Status}, Reason={Reason}, ExitCode={ExitCode}, LockFileDetected={LockFileDetected}, HistoryState={HistoryState}, GuardBlocked={GuardBlocked})",
            entry.IsWin5 ? "Win5Vote" : "NormalVote",
            entry.Id,
            entry.BatchId,
            entry.RaceId,
            result.Status.ToString(),
            result.Reason,
            result.ExitCode,
            result.LockFileDetected,
            state,
            updatedRecord);
    }

    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void Started(DepositHistoryEntry entry)
    {
        Log.Information(
            "IPAT 試行開始 (Operation={Operation}, AttemptId={AttemptId}, HistoryState={HistoryState}, GuardBlocked={GuardBlocked})",
            "Deposit",
            entry.Id,
            "Pending",
            true);
    }

    [SuppressMessage("Performance", "CA1862:文字列の比較に 'StringComparison' メソッド オーバーロードを使用します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    [SuppressMessage("Performance", "CA1863:'CompositeFormat' を使用して文字列の書式設定を改善します", Justification = "Serilog の出力テンプレートであり、プロパティ名はカルチャに依存しない固有名")]
    internal static void Updated(DepositHistoryEntry entry, string state, bool hasBlockingEntry, DepositResult? result = null)
    {
        // Status is read from the entry here, while the vote overload reads it from the result.
        // With no result, Reason and ExitCode log as null. hasBlockingEntry is logged under the
        // GuardBlocked name.
        Log.Information(
            "IPAT 履歴更新 (Operation={Operation}, AttemptId={AttemptId}, Status={Status}, Reason={Reason}, ExitCode={ExitCode}, HistoryState={HistoryState}, GuardBlocked={GuardBlocked})",
            "Deposit",
            entry.Id,
            entry.Status.ToString(),
            result?.Reason,
            result?.ExitCode,
            state,
            hasBlockingEntry);
    }
}
