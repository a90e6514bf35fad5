/*
 * Maps article image paths to URLs on a fixed virtual host, whose folder is the images subfolder
 * of the help folder, so rendered pages can load their images from that folder.
 */
using System;
using System.IO;

namespace Nordatra.WpfFoundation.Help;

/// <summary>
/// ヘルプ記事の画像を WebView2 の仮想ホストから配るための約束事。
/// 記事中の相対パス images/xxx.png は https://help.nornenor.invalid/xxx.png になる。
/// </summary>
public static class HelpImageHosting
{
    /// <summary>画像を配る仮想ホスト名（存在しないドメインなので外部へは出ない）。</summary>
    public const string HostName = "help.nornenor.invalid";

    /// <summary>記事中の画像フォルダ名。</summary>
    public const string ImagesFolderName = "images";

    /// <summary>仮想ホストに割り当てるフォルダ（ヘルプフォルダ下の images）。</summary>
    public static string ResolveMappedFolder(string helpDocsPath)
    {
        ArgumentNullException.ThrowIfNull(helpDocsPath);
        return Path.Combine(helpDocsPath, ImagesFolderName);
    }

    /// <summary>記事中の画像パスを仮想ホストの URL にする。絶対 URL はそのまま返す。</summary>
    public static string ToHostedUrl(string source)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out _))
        {
            return source;
        }

        // Example: "..\images\a.png" becomes "images/a.png" after slash conversion and trimming of
        // leading dots and slashes, then "a.png" once the prefix is dropped case-insensitively,
        // which is appended to the host URL.
        var relative = source.Replace('\\', '/').TrimStart('.', '/');
        var prefix = ImagesFolderName + "/";
        if (relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            relative = relative[prefix.Length..];
        }

        return $"https://{HostName}/{relative}";
    }
}
