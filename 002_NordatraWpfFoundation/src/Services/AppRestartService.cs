/*
 * Restarts the application by launching the current executable again with this process's
 * command-line arguments. Only after the new process has started does it queue a shutdown of the
 * running WPF application. Any failure to start is logged and reported as false, and the current
 * app keeps running.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Serilog;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// 実行中の実行ファイルを同じ引数で起動し直し、WPF アプリを終了する <see cref="IAppRestartService"/>。
/// </summary>
public sealed class AppRestartService : IAppRestartService
{
    /// <inheritdoc />
    public bool Restart()
    {
        var exePath = Environment.ProcessPath;
        // When the executable path is unavailable, nothing is started and the app is not shut
        // down.
        if (string.IsNullOrEmpty(exePath))
        {
            Log.Warning("実行ファイルのパスが分からないため、再起動できません");
            return false;
        }

        try
        {
            // With shell execution off, ArgumentList is used, and each argument is quoted
            // separately so values containing spaces arrive intact.
            var startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false };
            // The first element is the program itself; the rest are handed on unchanged.
            foreach (var arg in Environment.GetCommandLineArgs()[1..])
            {
                startInfo.ArgumentList.Add(arg);
            }

            // Disposing releases only this process handle. The started process keeps running.
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                Log.Warning("再起動用のプロセスを開始できませんでした");
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "アプリの再起動に失敗しました");
            return false;
        }

        Log.Information("アプリを再起動します");
        // The shutdown is queued on the dispatcher rather than run inline, so Restart returns true
        // to its caller before the application begins closing.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => Application.Current?.Shutdown()));
        return true;
    }
}
