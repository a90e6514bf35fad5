using System;
using System.Text.RegularExpressions;

namespace Nordatra.Diagnostics;

/// <summary>
/// ログやエラー報告（Sentry）に載せる文字列から個人を特定できる部分を伏せる。
/// </summary>
public static partial class SentryPiiMasker
{
    /// <summary>利用者のホームフォルダを置き換える表記。</summary>
    public const string UserProfilePlaceholder = "%USERPROFILE%";

    /// <summary>
    /// ファイルパスのうちユーザー名の部分を伏せる。自分のホームフォルダは <see cref="UserProfilePlaceholder"/> に、
    /// それ以外の「Users\名前」「/home/名前」は名前だけを「***」にする。null は空文字を返す。
    /// </summary>
    public static string MaskFilePath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var masked = path;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3)
        {
            masked = masked.Replace(profile.TrimEnd('\\', '/'), UserProfilePlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        return UserSegment().Replace(masked, "${prefix}***");
    }

    // "Users\name", "Users/name" (Windows, macOS) and "/home/name" (Linux); the name ends at the next separator.
    [GeneratedRegex(@"(?<prefix>(?:\b[A-Za-z]:)?[\\/](?:Users|home)[\\/])[^\\/\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserSegment();
}
