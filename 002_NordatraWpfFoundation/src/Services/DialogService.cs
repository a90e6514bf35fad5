using System;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// <see cref="IDialogService"/> の WPF 実装（MessageBox）。
/// 静的な <see cref="ShowMessage(string, string, MessageBoxButton, MessageBoxImage)"/> はコードビハインドからの直接表示用。
/// </summary>
public sealed class DialogService : IDialogService
{
    private readonly Window? _owner;

    /// <summary>オーナーは表示のたびに <see cref="OwnerWindowResolver.Resolve"/> で決める。</summary>
    public DialogService()
    {
    }

    private DialogService(Window? owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// <paramref name="owner"/> をオーナーにして表示するサービスを返す。null なら既定と同じく都度解決する。
    /// </summary>
    public DialogService WithOwner(Window? owner) => new(owner);

    /// <inheritdoc />
    public bool Confirm(string message, string title)
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <inheritdoc />
    public void ShowError(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <inheritdoc />
    public void ShowWarning(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <inheritdoc />
    public void ShowInfo(string message, string title)
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>オーナーなしでメッセージボックスを表示する。</summary>
    public static MessageBoxResult ShowMessage(
        string message, string title, MessageBoxButton button, MessageBoxImage image)
        => OnUiThread(() => MessageBox.Show(message, title, button, image));

    /// <summary>
    /// <paramref name="owner"/> をオーナーにしてメッセージボックスを表示する。null ならオーナーなし。
    /// </summary>
    public static MessageBoxResult ShowMessage(
        Window? owner, string message, string title, MessageBoxButton button, MessageBoxImage image)
        => OnUiThread(() => owner is null
            ? MessageBox.Show(message, title, button, image)
            : MessageBox.Show(owner, message, title, button, image));

    private MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image)
        => OnUiThread(() =>
        {
            var owner = _owner is { IsLoaded: true } ? _owner : OwnerWindowResolver.Resolve();
            return ShowMessage(owner, message, title, button, image);
        });

    private static MessageBoxResult OnUiThread(Func<MessageBoxResult> show)
    {
        // A dialog asked for from a worker thread is shown on the UI thread and waited for.
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }
}
