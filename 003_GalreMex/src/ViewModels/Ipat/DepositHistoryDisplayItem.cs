using Nordatra.Ipat;

namespace GalreMex.ViewModels.Ipat;

/// <summary>
/// IPAT入出金履歴の1行を画面表示用に整えた値オブジェクト。
/// 状態から日本語状態テキストを導出する。
/// </summary>
public sealed record DepositHistoryDisplayItem(
    DateTime DepositedAtLocal,
    int Amount,
    VoteResultStatus Status)
{
    /// <summary>画面表示用の日本語状態テキスト（例: 入金成功）。</summary>
    public string StatusText => VoteResultStatusText.ToJapanese(Status);
}
