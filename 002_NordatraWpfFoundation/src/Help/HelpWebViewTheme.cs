using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Help;

/// <summary>ヘルプの WebView2 の背景色（内容が表示される前の色）をテーマに合わせる。</summary>
public static class HelpWebViewTheme
{
    /// <summary>テーマに合う WebView2 の既定背景色。</summary>
    public static System.Drawing.Color ResolveWebViewBackground(ApplicationTheme theme)
        => theme == ApplicationTheme.Dark
            ? System.Drawing.Color.FromArgb(0x1E, 0x1E, 0x1E)
            : System.Drawing.Color.White;
}
