/*
 * Builds the exception used when no runtime is offered for this app version, and reads back a
 * user-facing message stored under a private key in Exception.Data.
 */
namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// 学習ランタイム配信に関する例外と、その例外に添えたユーザー向けメッセージの取り出し。
/// </summary>
internal static class GpuPluginDownloadErrors
{
    private const string RuntimeUnavailableMessage =
        "現在このバージョンの学習ランタイムを配信していません。アプリを最新版に更新してください。解消しない場合はサポートへご連絡ください。";

    /// <summary>このバージョン向けのランタイムが配信されていないことを表す例外を作る。</summary>
    public static InvalidOperationException RuntimeUnavailable()
    {
        var error = new InvalidOperationException(RuntimeUnavailableMessage);
        error.Data[UserMessageKey] = RuntimeUnavailableMessage;
        return error;
    }

    /// <summary>例外に添えたユーザー向けメッセージ。無ければ null。</summary>
    public static string? GetUserMessage(Exception error)
        => error.Data[UserMessageKey] as string;

    /// <summary>
    /// A fresh object instance serves as the key, so no other code can set or read this Data entry
    /// by accident.
    /// </summary>
    private static readonly object UserMessageKey = new object();
}
