/*
 * Builds the site's page URLs from a configured base address, returning false and an empty string
 * unless the base is a non-blank absolute https URI.
 */
using System;

namespace GalreMex.Infrastructure;

internal static class UrlHelper
{
    public static bool TryBuildMyPageUrl(string? webBaseUrl, out string myPageUrl)
        => TryBuildUrl(webBaseUrl, "/mypage", out myPageUrl);

    public static bool TryBuildSignupUrl(string? webBaseUrl, out string signupUrl)
        => TryBuildUrl(webBaseUrl, "/auth/signup", out signupUrl);

    public static bool TryBuildDeviceManagementUrl(string? webBaseUrl, out string deviceManagementUrl)
        => TryBuildUrl(webBaseUrl, "/mypage/devices", out deviceManagementUrl);

    public static bool TryBuildSupportUrl(string? webBaseUrl, out string supportUrl)
        => TryBuildUrl(webBaseUrl, "/support", out supportUrl);

    private static bool TryBuildUrl(string? webBaseUrl, string relativePath, out string url)
    {
        url = string.Empty;

        if (string.IsNullOrWhiteSpace(webBaseUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(webBaseUrl.Trim(), UriKind.Absolute, out var baseUri))
        {
            return false;
        }

        if (baseUri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // Each relative path starts with "/", so it replaces any path on the base: a base ending
        // in /app/ still yields /mypage at the host root.
        url = new Uri(baseUri, relativePath).ToString();
        return true;
    }
}
