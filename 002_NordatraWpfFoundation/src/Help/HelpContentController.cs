/*
 * Loads a help article chosen by tag, renders its Markdown to HTML with image links pointed at the
 * help virtual host, and wraps the result in a full page styled from the palette set for the
 * current theme. The last loaded tag is remembered, so a theme change renders that article again
 * and delivers it through ContentReady. Dispose detaches from the theme service, after which loads
 * and theme changes do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Nordatra.WpfFoundation.Services;
using Serilog;
using Wpf.Ui.Appearance;

namespace Nordatra.WpfFoundation.Help;

/// <summary>
/// ヘルプの Markdown を読み、テーマに合わせた HTML にする。テーマが変わったら表示中の記事を描き直して
/// <see cref="ContentReady"/> で渡す。
/// </summary>
public sealed class HelpContentController : IDisposable
{
    /// <summary>
    /// Built once and shared by all instances; the same pipeline both parses and sets up the
    /// renderer, so extension output matches what was parsed.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private readonly string _helpDocsPath;
    private readonly IReadOnlyDictionary<string, string> _tagToFilename;
    private readonly HelpAccentPalette _palette;
    private readonly IThemeService? _themeService;
    /// <summary>
    /// Set only by LoadTopic after the tag is known to be in the map, which lets Render index the
    /// map without a check.
    /// </summary>
    private string? _currentTag;
    private bool _disposed;

    /// <param name="helpDocsPath">記事（.md）のフォルダ。</param>
    /// <param name="tagToFilename">目次のタグから記事ファイル名への対応。</param>
    /// <param name="palette">明暗の配色。</param>
    /// <param name="themeService">テーマ。null なら明るいテーマのまま変わらない。</param>
    public HelpContentController(
        string helpDocsPath,
        IReadOnlyDictionary<string, string> tagToFilename,
        HelpAccentPalette palette,
        IThemeService? themeService)
    {
        _helpDocsPath = helpDocsPath ?? throw new ArgumentNullException(nameof(helpDocsPath));
        _tagToFilename = tagToFilename ?? throw new ArgumentNullException(nameof(tagToFilename));
        _palette = palette ?? throw new ArgumentNullException(nameof(palette));
        _themeService = themeService;
        if (_themeService is not null)
        {
            // The controller holds this subscription until Dispose, so a controller that is not
            // disposed stays reachable from the theme service.
            _themeService.ThemeChanged += OnThemeChanged;
        }
    }

    /// <summary>テーマ変更などで描き直した HTML。</summary>
    public event EventHandler<string>? ContentReady;

    /// <summary>今のテーマ（テーマサービスがなければ明るいテーマ）。</summary>
    public ApplicationTheme CurrentTheme => _themeService?.CurrentTheme ?? ApplicationTheme.Light;

    /// <summary>
    /// タグの記事を HTML にして返し、表示中の記事として覚える。タグが目次にない場合は null。
    /// 記事ファイルが読めなければその旨の HTML を返す。
    /// </summary>
    public string? LoadTopic(string tag)
    {
        // A tag missing from the map returns null and leaves the previous article current, so
        // theme changes keep rendering that article again.
        if (_disposed || tag is null || !_tagToFilename.ContainsKey(tag))
        {
            return null;
        }

        _currentTag = tag;
        return Render(tag);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_themeService is not null)
        {
            _themeService.ThemeChanged -= OnThemeChanged;
        }
    }

    private void OnThemeChanged(object? sender, ApplicationTheme theme)
    {
        if (_disposed || _currentTag is null)
        {
            return;
        }

        // Runs on whatever thread raises ThemeChanged; nothing is raised before the first
        // successful LoadTopic.
        ContentReady?.Invoke(this, Render(_currentTag));
    }

    private string Render(string tag)
    {
        var path = Path.Combine(_helpDocsPath, _tagToFilename[tag]);
        string body;
        try
        {
            // Only IO and access errors become the fallback page; any other exception reaches the
            // caller or the theme event raiser.
            body = ToHtml(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "ヘルプの記事を読めませんでした: {Topic}", tag);
            // The file name is HTML-encoded because it is placed inside markup.
            body = "<h1>ヘルプを表示できません</h1><p>記事ファイルが見つからないか、読み取れませんでした: "
                   + WebUtility.HtmlEncode(_tagToFilename[tag]) + "</p>";
        }

        // The colour set is chosen at render time, so each render follows the theme in effect at
        // that moment.
        return BuildPage(body, _palette.For(CurrentTheme));
    }

    private static string ToHtml(string markdown)
    {
        var document = Markdown.Parse(markdown, Pipeline);
        // Images are served from the virtual host, since a page shown from a string has no base folder.
        foreach (var link in document.Descendants<LinkInline>())
        {
            // Only images are rewritten; ordinary links keep their URLs.
            if (link.IsImage && !string.IsNullOrEmpty(link.Url))
            {
                link.Url = HelpImageHosting.ToHostedUrl(link.Url);
            }
        }

        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        // Setup lets the pipeline's extensions register their renderers; without it, extension
        // nodes such as tables would have no matching renderer.
        Pipeline.Setup(renderer);
        renderer.Render(document);
        writer.Flush();
        return writer.ToString();
    }

    /// <summary>
    /// In this $$ raw string, single braces are literal CSS and double braces insert values, so the
    /// stylesheet needs no escaping.
    /// </summary>
    private static string BuildPage(string body, HelpColorSet c) => $$"""
        <!DOCTYPE html>
        <html lang="ja"><head><meta charset="utf-8">
        <style>
        body { font-family: "Yu Gothic UI", "Meiryo", sans-serif; line-height: 1.7; margin: 24px 32px; color: {{c.Text}}; background: {{c.Background}}; }
        h1 { color: {{c.Heading1}}; border-bottom: 3px solid {{c.Heading1Border}}; padding-bottom: 6px; }
        h2 { color: {{c.Heading2}}; border-bottom: 1px solid {{c.Heading2Border}}; padding-bottom: 4px; margin-top: 32px; }
        h3 { color: {{c.Heading3}}; }
        code { background: {{c.CodeBackground}}; padding: 1px 4px; border-radius: 3px; }
        pre { background: {{c.CodeBlockBackground}}; color: {{c.CodeBlockText}}; padding: 12px; border-radius: 4px; overflow-x: auto; }
        pre code { background: transparent; color: inherit; padding: 0; }
        blockquote { border-left: 4px solid {{c.QuoteBorder}}; background: {{c.QuoteBackground}}; margin: 12px 0; padding: 8px 16px; }
        a { color: {{c.Link}}; }
        a:hover { color: {{c.LinkHover}}; }
        table { border-collapse: collapse; margin: 12px 0; }
        th, td { border: 1px solid {{c.TableBorder}}; padding: 6px 10px; }
        th { background: {{c.TableHeaderBackground}}; color: {{c.TableHeaderText}}; }
        tr:nth-child(even) td { background: {{c.TableStripe}}; }
        tr:hover td { background: {{c.TableHover}}; }
        .note { border-left: 4px solid {{c.NoteBorder}}; background: {{c.QuoteBackground}}; padding: 8px 16px; }
        .warning { border-left: 4px solid {{c.WarningBorder}}; background: {{c.WarningBackground}}; padding: 8px 16px; }
        .tip { border-left: 4px solid {{c.TipBorder}}; background: {{c.TipBackground}}; padding: 8px 16px; }
        img { max-width: 100%; }
        </style></head>
        <body>
        {{body}}
        </body></html>
        """;
}
