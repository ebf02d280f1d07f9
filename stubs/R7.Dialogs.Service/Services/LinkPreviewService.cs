// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
using System.Net;
using System.Text.RegularExpressions;
using R7.Dialogs.Service.Models;

namespace R7.Dialogs.Service.Services;

/// <summary>
/// Link previews read from the page itself: the Open Graph tags (og:title, og:description,
/// og:image, og:site_name), else the &lt;title&gt; and the description meta tag. Only http(s)
/// pages of type text/html give a preview; anything else gives none (null).
/// </summary>
public sealed class LinkPreviewService : ILinkPreviewService
{
    private const int MaxBytes = 512 * 1024;
    private readonly HttpClient _http;

    public LinkPreviewService(HttpClient http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<LinkPreview> GetAsync(string url, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw DialogsServiceException.BadRequest("An http(s) address is required");

        string html;
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            var mediaType = response.Content.Headers.ContentType?.MediaType;
            if (!response.IsSuccessStatusCode || mediaType == null || !mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[MaxBytes];
            var read = 0;
            int n;
            while (read < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false)) > 0)
                read += n;
            html = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        var title = Meta(html, "og:title") ?? Title(html);
        if (string.IsNullOrWhiteSpace(title))
            return null;

        var image = Meta(html, "og:image");
        if (image != null && Uri.TryCreate(uri, image, out var imageUri))
            image = imageUri.ToString();

        return new LinkPreview
        {
            Url = Meta(html, "og:url") ?? uri.ToString(),
            Title = title,
            Description = Meta(html, "og:description") ?? Meta(html, "description"),
            ImageUrl = image,
            SiteName = Meta(html, "og:site_name") ?? uri.Host
        };
    }

    private static string Meta(string html, string name)
    {
        foreach (Match tag in Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var key = Attribute(tag.Value, "property") ?? Attribute(tag.Value, "name");
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                var content = Attribute(tag.Value, "content");
                if (!string.IsNullOrWhiteSpace(content))
                    return WebUtility.HtmlDecode(content).Trim();
            }
        }

        return null;
    }

    private static string Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, name + @"\s*=\s*(""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["v"].Value : null;
    }

    private static string Title(string html)
    {
        var match = Regex.Match(html, @"<title[^>]*>(?<t>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? WebUtility.HtmlDecode(match.Groups["t"].Value).Trim() : null;
    }
}
