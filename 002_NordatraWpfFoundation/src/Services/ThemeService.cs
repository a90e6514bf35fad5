/*
 * Resolves light or dark mode and writes the background, foreground and optional accent brushes
 * into the application resources. Every open window gets dynamic references to those resources.
 * System mode reads the Windows app-mode setting from the registry and falls back to light.
 * SetMode applies the mode and then persists it through an optional callback. ThemeChanged fires
 * only when the resolved theme changes, not on every mode or accent change. Call Initialize or
 * InitializeForStartup before the brushes exist in resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Serilog;
using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// <see cref="IThemeService"/> の WPF 実装。明暗を決め、アプリのリソース（背景・文字・アクセントのブラシ）と
/// 開いているウィンドウへ反映する。System は Windows の「アプリのモード」に従う。
/// </summary>
public sealed class ThemeService : IThemeService
{
    /// <summary>アプリ全体の背景ブラシのリソースキー。</summary>
    public const string BackgroundBrushKey = "ApplicationBackgroundBrush";

    /// <summary>アプリ全体の文字ブラシのリソースキー。</summary>
    public const string ForegroundBrushKey = "TextFillColorPrimaryBrush";

    /// <summary>アクセント色のブラシのリソースキー。</summary>
    public const string AccentBrushKey = "AccentBrush";

    /// <summary>
    /// When this is null, SetMode applies the mode but saves nothing.
    /// </summary>
    private readonly Action<NordatraThemeMode>? _saveMode;

    /// <param name="mode">保存されている選択。</param>
    /// <param name="accentColor">保存されているアクセント色（なければ null）。</param>
    /// <param name="saveMode"><see cref="SetMode"/> が選択を保存する処理（設定ファイルへの書き込み）。</param>
    public ThemeService(NordatraThemeMode mode = NordatraThemeMode.System, Color? accentColor = null,
        Action<NordatraThemeMode>? saveMode = null)
    {
        Mode = mode;
        AccentColor = accentColor;
        _saveMode = saveMode;
        // The theme is resolved here so CurrentTheme is valid early, but resources are written
        // only by the later initialize calls.
        CurrentTheme = Resolve(mode);
    }

    /// <inheritdoc />
    public NordatraThemeMode Mode { get; private set; }

    /// <inheritdoc />
    public ApplicationTheme CurrentTheme { get; private set; }

    /// <inheritdoc />
    public Color? AccentColor { get; private set; }

    /// <inheritdoc />
    public event EventHandler<ApplicationTheme>? ThemeChanged;

    /// <inheritdoc />
    public ApplicationTheme Initialize(Window mainWindow)
    {
        ArgumentNullException.ThrowIfNull(mainWindow);
        // Re-resolving picks up any change in the Windows setting since construction.
        InitializeForStartup();
        // Applied separately because ApplyResources returns early when there is no Application,
        // yet the main window still gets its references.
        ApplyTo(mainWindow);
        return CurrentTheme;
    }

    /// <inheritdoc />
    public ApplicationTheme InitializeForStartup()
    {
        CurrentTheme = Resolve(Mode);
        ApplyResources();
        return CurrentTheme;
    }

    /// <inheritdoc />
    public void SetMode(NordatraThemeMode mode)
    {
        ApplyModeWithoutPersisting(mode);
        try
        {
            // Saving runs after the mode is applied. A save failure is only logged, so the theme
            // still applies for this session.
            _saveMode?.Invoke(mode);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "テーマの選択を保存できませんでした");
        }
    }

    /// <inheritdoc />
    public void ApplyModeWithoutPersisting(NordatraThemeMode mode)
    {
        Mode = mode;
        var theme = Resolve(mode);
        // Example: moving from System with Windows in dark mode to Dark changes Mode but not the
        // theme. Resources are rewritten, but no event fires.
        var changed = theme != CurrentTheme;
        CurrentTheme = theme;
        ApplyResources();
        if (changed)
        {
            ThemeChanged?.Invoke(this, theme);
        }
    }

    /// <inheritdoc />
    public void SetAccentColor(Color color)
    {
        // An accent change never raises ThemeChanged.
        AccentColor = color;
        ApplyResources();
    }

    private static ApplicationTheme Resolve(NordatraThemeMode mode) => mode switch
    {
        NordatraThemeMode.Light => ApplicationTheme.Light,
        NordatraThemeMode.Dark => ApplicationTheme.Dark,
        _ => ReadSystemTheme(),
    };

    private static ApplicationTheme ReadSystemTheme()
    {
        try
        {
            // 0 means Windows is set to dark mode for apps; a missing value means light.
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme", 1);
            // The default 1 is returned when the value is missing, and null when the key is
            // missing. Both resolve to light.
            return value is int light && light == 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Windows のテーマ設定を読めないため、明るいテーマを使います");
            return ApplicationTheme.Light;
        }
    }

    private void ApplyResources()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var dark = CurrentTheme == ApplicationTheme.Dark;
        // New frozen brushes replace the old ones rather than changing them, and the dynamic
        // references switch to the new instances.
        app.Resources[BackgroundBrushKey] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White);
        app.Resources[ForegroundBrushKey] = Frozen(dark ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x1A, 0x1A, 0x1A));
        // Without a stored accent colour, any existing accent brush resource stays as it is.
        if (AccentColor is { } accent)
        {
            app.Resources[AccentBrushKey] = Frozen(accent);
        }

        foreach (Window window in app.Windows)
        {
            ApplyTo(window);
        }
    }

    private static void ApplyTo(Window window)
    {
        // A resource reference, not a fixed brush, lets later resource replacements reach the
        // window automatically.
        window.SetResourceReference(Control.BackgroundProperty, BackgroundBrushKey);
        window.SetResourceReference(Control.ForegroundProperty, ForegroundBrushKey);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
