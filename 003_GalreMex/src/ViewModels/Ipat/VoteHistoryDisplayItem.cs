/*
 * Converts a vote result status into a Japanese label for the vote history list; the display
 * record derives its StatusText from Status on each read, so the label always matches the stored
 * status.
 */
using Nordatra.Ipat;

namespace GalreMex.ViewModels.Ipat;

internal static class VoteResultStatusText
{
    /// <summary>
    /// Success, Failure and Unknown map to fixed Japanese words, and any other value falls back to
    /// its enum name through ToString instead of throwing.
    /// </summary>
    public static string ToJapanese(VoteResultStatus status) =>
        status switch
        {
            VoteResultStatus.Success => "成功",
            VoteResultStatus.Failure => "失敗",
            VoteResultStatus.Unknown => "不明",
            _ => status.ToString(),
        };
}

/// <summary>投票履歴リストの1行分の表示用DTO。</summary>
/// <param name="VotedAtLocal">投票日時（ローカル時刻）。</param>
/// <param name="RaceLabel">レース表示ラベル（例: 東京 12R）。</param>
/// <param name="TicketCompactText">先頭券種 1 回分の簡潔表示。</param>
/// <param name="AllTicketsText">投票内容の全文（整形済み）。</param>
/// <param name="TotalAmount">総投票金額。</param>
/// <param name="Status">最終ステータス。</param>
public sealed record VoteHistoryDisplayItem(
    DateTime VotedAtLocal,
    string RaceLabel,
    string TicketCompactText,
    string AllTicketsText,
    int TotalAmount,
    VoteResultStatus Status)
{
    /// <summary>ステータスに対応する日本語ラベル。</summary>
    public string StatusText => VoteResultStatusText.ToJapanese(Status);
}
