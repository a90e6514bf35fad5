/*
 * Presents JV-Link errors as warning message boxes over the given owner, and asks yes or no before
 * opening settings. It opens the settings screen through the launcher. A launch failure, including
 * one raised asynchronously, is logged and reported in an error dialog instead of propagating to
 * the caller.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Serilog;

namespace Nordatra.WpfFoundation.Services;

/// <summary>JV-Link のエラーをメッセージボックスで示す <see cref="IJvLinkErrorPresenter"/>。</summary>
public sealed class WpfJvLinkErrorPresenter : IJvLinkErrorPresenter
{
    private readonly IJvLinkSettingsLauncher _launcher;
    private readonly IDialogService _dialogs;

    public WpfJvLinkErrorPresenter(IJvLinkSettingsLauncher launcher, IDialogService dialogs)
    {
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <inheritdoc />
    public void ShowNotice(string message, string title, Window owner)
        => DialogService.ShowMessage(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <inheritdoc />
    public bool ConfirmOpenSettings(string message, string title, Window owner)
        => DialogService.ShowMessage(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning)
           == MessageBoxResult.Yes;

    /// <inheritdoc />
    public async Task OpenSettingsAsync()
    {
        try
        {
            // Awaiting inside the try block catches both synchronous and asynchronous failures of
            // the launcher.
            await _launcher.OpenAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "JV-Link の設定画面を開けませんでした");
            // This error goes through IDialogService, which picks its own owner rather than using
            // the owner passed to the earlier calls.
            _dialogs.ShowError("JV-Link の設定画面を開けませんでした。JV-Link が正しくインストールされているか確認してください。", "JV-Link 設定");
        }
    }
}
