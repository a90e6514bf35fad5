using System;
using System.IO;
using Sentry;
using Serilog;

namespace Nordatra.Diagnostics;

/// <summary>
/// Nordatra 製アプリ共通の Sentry 設定。アプリ側は自分のフォルダ名とリリース名の接頭辞を渡して使う。
/// </summary>
public static class SentryConfigurationHelper
{
    private const string AnonymousIdFileName = "anonymous_id";

    /// <summary>
    /// リリース名・環境・送信前の伏せ字処理を設定する。デバッグ版は <paramref name="forceSend"/> が true のときだけ送る。
    /// </summary>
    /// <param name="options">設定する Sentry のオプション（DSN は呼出側が設定する）。</param>
    /// <param name="releasePrefix">リリース名の接頭辞（「接頭辞@版」になる）。</param>
    /// <param name="version">アプリの版。</param>
    /// <param name="appFolderName">LocalAppData 下のアプリのフォルダ名（送信待ちの保管先に使う）。</param>
    /// <param name="isDebug">デバッグ版なら true。</param>
    /// <param name="forceSend">デバッグ版でも送るなら true。</param>
    public static void ConfigureSentryOptions(
        SentryOptions options, string releasePrefix, string version, string appFolderName, bool isDebug, bool forceSend = false)
    {
        ArgumentNullException.ThrowIfNull(options);

        options.Release = $"{releasePrefix}@{version}";
        options.Environment = isDebug ? "development" : "production";
        // No user name, machine name or IP address is sent; the scope carries an anonymous ID instead.
        options.SendDefaultPii = false;
        options.CacheDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName, "sentry");

        var send = !isDebug || forceSend;
        options.SetBeforeSend((sentryEvent, _) =>
        {
            if (!send)
            {
                return null;
            }

            sentryEvent.ServerName = null;
            return sentryEvent;
        });
    }

    /// <summary>
    /// 送信に付ける匿名 ID とタグ（ソフト名・実行環境）をスコープに設定し、その匿名 ID を返す。
    /// 匿名 ID はファイルに保存して次回以降も同じ値を使う。
    /// </summary>
    /// <param name="softwareName">ソフト名（タグ software）。</param>
    /// <param name="runtimeTag">実行環境（タグ runtime）。</param>
    /// <param name="appFolderName">LocalAppData 下のアプリのフォルダ名（匿名 ID の既定の保存先）。</param>
    /// <param name="anonymousIdFilePath">匿名 ID の保存先。null なら既定の場所。</param>
    public static string ConfigureSentryScope(
        string softwareName, string runtimeTag, string appFolderName, string? anonymousIdFilePath = null)
    {
        var path = anonymousIdFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName, AnonymousIdFileName);
        var anonymousId = LoadOrCreateAnonymousId(path);

        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = anonymousId };
            scope.SetTag("software", softwareName);
            scope.SetTag("runtime", runtimeTag);
        });

        return anonymousId;
    }

    private static string LoadOrCreateAnonymousId(string path)
    {
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var saved))
            {
                return saved.ToString("D");
            }

            var created = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unsaved ID still works for this run; the next run simply gets another one.
            Log.Warning(ex, "匿名 ID を保存できませんでした: {Path}", SentryPiiMasker.MaskFilePath(path));
            return Guid.NewGuid().ToString("D");
        }
    }
}
