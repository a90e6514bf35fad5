/*
 * Covers small text rules: masking the user folder in file paths, reading and normalizing numeric
 * input that may use full-width characters, opening web links with a copy fallback, and the help
 * viewer's navigation policy. The launcher and policy tests inject delegates or call Decide
 * directly, so nothing is actually opened.
 */
using Nordatra.Diagnostics;
using Nordatra.WpfFoundation.Controls;
using Nordatra.WpfFoundation.Help;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Tests.Foundation;

public class TextRulesTests
{
    /// <summary>
    /// The segment after a Users or home folder is replaced with ***. A path without such a folder
    /// comes back unchanged, and null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\taro\AppData\Local\GalreMex\models", @"C:\Users\***\AppData\Local\GalreMex\models")]
    [InlineData("/home/hanako/data/a.csv", "/home/***/data/a.csv")]
    [InlineData(@"D:\data\a.csv", @"D:\data\a.csv")]
    [InlineData(null, "")]
    public void Pii_masker_hides_the_user_name_in_paths(string? path, string expected)
        => Assert.Equal(expected, SentryPiiMasker.MaskFilePath(path));

    [Theory]
    [InlineData("１２．５", false, true, 12.5)]
    [InlineData(" 3 ", false, true, 3)]
    [InlineData("-1", false, false, 0)]
    [InlineData("-1", true, true, -1)]
    [InlineData("abc", true, false, 0)]
    public void Numeric_text_reads_full_width_digits_and_rejects_negatives_unless_allowed(
        string text, bool allowNegative, bool ok, double expected)
    {
        // Full-width digits and the full-width point convert, and surrounding spaces are trimmed.
        // A failed parse, including a negative number when negatives are not allowed, leaves the
        // value at 0.
        Assert.Equal(ok, NumericText.TryParse(text, allowNegative, out var value));
        Assert.Equal((decimal)expected, value);
    }

    [Fact]
    public void Numeric_text_normalize_keeps_digits_and_the_first_decimal_point()
        => Assert.Equal("12.34", NumericText.Normalize("１2a.3.4件"));

    [Fact]
    public void Browser_link_launcher_reports_a_failure_and_copies_the_url()
    {
        var copied = new List<string>();
        // The first delegate opens the link and reports success, and the second copies the text.
        // The working launcher's copier throws, so its null result also shows the copier is not
        // called after a successful open.
        var failing = new BrowserLinkLauncher(_ => false, url => { copied.Add(url); return true; });
        var working = new BrowserLinkLauncher(_ => true, _ => throw new InvalidOperationException());

        Assert.Null(working.Open("https://example.com/a", "ご確認ください。"));
        var message = failing.Open("https://example.com/b", "ご確認ください。");

        Assert.Contains("https://example.com/b", message);
        Assert.Equal(["https://example.com/b"], copied);
        // A non-web link is never handed to the opener.
        Assert.NotNull(working.Open("file:///C:/x.exe", "ご確認ください。"));
    }

    [Fact]
    public void Help_navigation_allows_only_the_announced_html_and_sends_web_links_out()
    {
        var policy = new HelpNavigationPolicy();
        const string page = "data:text/html;charset=utf-8;base64,AAAA";

        // A data page is cancelled until an HTML navigation is announced, then allowed once only.
        // With the second argument true a web link is opened outside and with false it is
        // cancelled, while a file link is cancelled even with true.
        Assert.Equal(HelpNavigationAction.Cancel, policy.Decide(page, false));
        policy.ExpectHtmlNavigation("<p>x</p>");
        Assert.Equal(HelpNavigationAction.Allow, policy.Decide(page, false));
        Assert.Equal(HelpNavigationAction.Cancel, policy.Decide(page, false));
        Assert.Equal(HelpNavigationAction.OpenExternal, policy.Decide("https://example.com/", true));
        Assert.Equal(HelpNavigationAction.Cancel, policy.Decide("https://example.com/", false));
        Assert.Equal(HelpNavigationAction.Cancel, policy.Decide("file:///C:/Windows", true));
    }
}
