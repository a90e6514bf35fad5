using System;
using System.IO;
using System.Reflection;

namespace Nordatra.Diagnostics;

/// <summary>Nordatra 製アプリ共通のログ（Serilog）の置き場所。</summary>
public static class SerilogConfigurator
{
    /// <summary>
    /// ログファイルの既定のフォルダ: LocalAppData 下のアプリのフォルダ（実行ファイルのアセンブリ名）の logs。
    /// </summary>
    public static string DefaultLogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Assembly.GetEntryAssembly()?.GetName().Name ?? "Nordatra",
        "logs");
}
