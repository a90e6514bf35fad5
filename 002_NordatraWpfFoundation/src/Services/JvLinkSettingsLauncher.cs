/*
 * Implements IJvLinkSettingsLauncher by calling a supplied asynchronous delegate. A delegate that
 * throws before returning a task throws straight out of OpenAsync.
 */
using System;
using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Services;

/// <summary>与えられた処理で JV-Link の設定画面を開く <see cref="IJvLinkSettingsLauncher"/>。</summary>
public sealed class JvLinkSettingsLauncher : IJvLinkSettingsLauncher
{
    private readonly Func<Task> _open;

    /// <param name="open">設定画面を開く処理（JV-Link クライアントの呼び出し）。</param>
    public JvLinkSettingsLauncher(Func<Task> open)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
    }

    /// <inheritdoc />
    public Task OpenAsync() => _open();
}
