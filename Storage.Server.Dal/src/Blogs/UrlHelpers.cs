using System;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Dal.Blogs;

/// <summary>
/// Brings web addresses to one form so that variants compare and hash equally.
/// </summary>
public static class UrlHelpers
{
    public static string GetNormalizedUrl(this string url)
    {
        ArgumentNullException.ThrowIfNull(url, nameof(url));

        const StringComparison comparer = StringComparison.InvariantCultureIgnoreCase;

        if (url.StartsWith("http://", comparer))
            url = url[7..];

        if (url.StartsWith("https://", comparer))
            url = url[8..];

        if (url.StartsWith("www.", comparer))
            url = url[4..];

        // Only one slash is removed: "a.com//" gives "a.com/".
        if (url.EndsWith('/'))
            url = url.Remove(url.Length - 1, 1);

        return url;
    }

    public static string GetNormalizedUrl(this Uri url)
    {
        // Null Uri gives null instead of throwing.
        return url?.ToString().GetNormalizedUrl();
    }

    public static string AsNormalizeUrl(this string url)
    {
        return "http://" + GetNormalizedUrl(url);
    }

    public static string AsNormalizeUrl(this Uri url)
    {
        return "http://" + GetNormalizedUrl(url);
    }

    /// <summary>
    /// Hashes the normalized form, so http and https variants hash the same.
    /// </summary>
    public static string AsUrlHash(this string url)
    {
        return GetNormalizedUrl(url).ComputeMd5String();
    }

    public static string AsUrlHash(this Uri url)
    {
        return GetNormalizedUrl(url).ComputeMd5String();
    }
}
