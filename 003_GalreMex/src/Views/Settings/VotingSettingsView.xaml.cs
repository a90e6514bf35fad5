/*
 * Code-behind for a settings view. It forwards text-input and paste events of the limit boxes to
 * shared digit-only handlers, and commits bound text when a box loses focus. It opens a file
 * dialog and passes the chosen path to the view model's SetupIpatGo. Hyperlink navigation is
 * marked handled and given to a launcher, together with a dialog service owned by the hosting
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using GalreMex.ViewModels.Settings;
using GalreMex.Views.Shared;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Views.Settings;

/// <summary>
/// 投票・レース表示設定の WPF 表示。
/// 数値専用入力は静的ハンドラ <see cref="DigitOnlyTextInput.OnPreviewTextInput"/> /
/// <see cref="DigitOnlyTextInput.OnPasting"/> を参照する。
/// </summary>
public partial class VotingSettingsView : UserControl
{
    public VotingSettingsView()
    {
        InitializeComponent();
    }

    // 上限値だけは半角数字（0〜9）に限定する。静的ハンドラを参照する（DigitOnly）。
    private void OnLimitPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        DigitOnlyTextInput.OnPreviewTextInput(sender, e);
    }

    private void OnLimitPasting(object sender, DataObjectPastingEventArgs e)
    {
        DigitOnlyTextInput.OnPasting(sender, e);
    }

    // フォーカスを外したときに入力をソースへ反映し、
    // 続けてターゲットをソースの値で表示し直す。
    private void OnLimitLostFocus(object sender, RoutedEventArgs e)
    {
        // Only TextBox senders carry a Text binding to commit; any other sender is ignored.
        if (sender is not TextBox textBox)
            return;
        var binding = textBox.GetBindingExpression(TextBox.TextProperty);
        // UpdateSource pushes the typed text first; UpdateTarget then redisplays whatever value
        // the source holds, so the box shows the source's value rather than the raw input.
        binding?.UpdateSource();
        if (binding == null)
            return;
        binding.UpdateTarget();
    }

    // IPATGo のセットアップは ViewModel が担う。View はファイルダイアログの表示だけを行う。
    private void OnSetupIpatGoClick(object sender, RoutedEventArgs e)
    {
        // Without the expected view model there is nowhere to send the path, so no dialog is
        // shown.
        if (DataContext is not VotingSettingsViewModel viewModel) return;

        var dialog = new OpenFileDialog
        {
            Title = "ipatgo.exe を選択",
            Filter = "ipatgo.exe|ipatgo.exe|実行ファイル (*.exe)|*.exe"
        };
        if (!string.IsNullOrEmpty(viewModel.SuggestedSourceExePath))
            dialog.FileName = viewModel.SuggestedSourceExePath;

        // ShowDialog returns bool?; both false and null (dialog cancelled or closed) leave the
        // view model untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        viewModel.SetupIpatGo(dialog.FileName);
    }

    // Hyperlink の RequestNavigate で URL を起動し、起動の成否を必ず通知する
    // （無言 no-op にはしない）。
    private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled stops it from bubbling on to a navigation host, so only the
        // launcher opens the address.
        e.Handled = true;
        BrowserLinkLauncher.Default.OpenAndNotify(
            e.Uri.AbsoluteUri,
            new DialogService().WithOwner(Window.GetWindow(this)));
    }
}
