/*
 * Signals unreadable scratch information with a fixed user message; InvalidOperationException
 * handlers also catch it.
 */
namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 出走取消・競走除外の差分情報を、現在更新で読み切れなかった場合に送出します
/// </summary>
public sealed class ScratchInformationUnavailableException : InvalidOperationException
{
    public ScratchInformationUnavailableException()
        : base("出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。")
    {
    }
}
