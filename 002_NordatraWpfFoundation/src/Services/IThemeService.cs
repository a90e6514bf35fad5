/*
 * Defines the app's own theme modes and a contract for applying them, exposing the resulting theme
 * and accent color and raising an event on theme change.
 */
using System;
using System.Windows;
using System.Windows.Media;

using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// アプリ固有テーマ（System / Light / Dark）の判定値。
/// </summary>
public enum NordatraThemeMode
{
    /// <summary>
    /// System is the zero value, so an unset mode field defaults to it.
    /// </summary>
    System = 0,
    Light = 1,
    Dark = 2
}

/// <summary>
/// テーマを適用し、モード・アクセント色の変更を扱う契約。
/// </summary>
public interface IThemeService
{
    NordatraThemeMode Mode { get; }

    ApplicationTheme CurrentTheme { get; }

    Color? AccentColor { get; }

    // アプリケーションテーマ変更を通知する。
    event EventHandler<ApplicationTheme> ThemeChanged;

    ApplicationTheme Initialize(Window mainWindow);

    ApplicationTheme InitializeForStartup();

    void SetMode(NordatraThemeMode mode);

    void ApplyModeWithoutPersisting(NordatraThemeMode mode);

    void SetAccentColor(Color color);
}
