/*
 * Declares the 24 CSS colour strings one help theme uses and pairs a light set with a dark set.
 * For returns the dark set only for ApplicationTheme.Dark and the light set for any other theme.
 * HelpContentController places the chosen strings into its page stylesheet as given.
 */
using System;
using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Help;

/// <summary>
/// ヘルプ HTML の配色 1 組（24 色、CSS の色表記）。アプリごとに明暗 2 組を用意する。
/// </summary>
public sealed record HelpColorSet(
    string Text,
    string Background,
    string Heading1,
    string Heading1Border,
    string Heading2,
    string Heading2Border,
    string Heading3,
    string CodeBackground,
    string CodeBlockBackground,
    string CodeBlockText,
    string QuoteBorder,
    string QuoteBackground,
    string Link,
    string LinkHover,
    string TableBorder,
    string TableHeaderBackground,
    string TableHeaderText,
    string TableStripe,
    string TableHover,
    string NoteBorder,
    string WarningBackground,
    string WarningBorder,
    string TipBackground,
    string TipBorder);

/// <summary>ヘルプの明暗 2 組の配色。</summary>
public sealed class HelpAccentPalette
{
    public HelpAccentPalette(HelpColorSet light, HelpColorSet dark)
    {
        // Both sets are required here, so For can never return null.
        Light = light ?? throw new ArgumentNullException(nameof(light));
        Dark = dark ?? throw new ArgumentNullException(nameof(dark));
    }

    /// <summary>明るいテーマの配色。</summary>
    public HelpColorSet Light { get; }

    /// <summary>暗いテーマの配色。</summary>
    public HelpColorSet Dark { get; }

    /// <summary>テーマに合う配色を返す。</summary>
    public HelpColorSet For(ApplicationTheme theme) => theme == ApplicationTheme.Dark ? Dark : Light;
}
