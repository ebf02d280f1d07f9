// Stand-in for DevGroup.CardDav (not served by any registry): the URL layout of the CardDAV server.
using Microsoft.AspNetCore.Http;

namespace DevGroup.CardDav.Helpers;

/// <summary>
/// Hrefs: {prefix}/ root, {prefix}/principal/, {prefix}/addressbooks/ (home),
/// {prefix}/addressbooks/{Prefix}{Id}/ (book) and {prefix}/addressbooks/{book}/{uid}.vcf (card).
/// </summary>
public sealed class CardDavPaths
{
    public const string RoutePrefix = "api/v1/carddav";
    public const string CardExtension = ".vcf";
    private readonly string _base;

    public CardDavPaths(HttpRequest request)
    {
        _base = (request?.PathBase.Value ?? string.Empty).TrimEnd('/') + "/" + RoutePrefix;
    }

    public string Root => _base + "/";

    public string Principal => _base + "/principal/";

    public string Home => _base + "/addressbooks/";

    public string Book(IAddressBook book) => Home + Uri.EscapeDataString(BookKey(book)) + "/";

    public string Card(IAddressBook book, string uid) => Book(book) + Uri.EscapeDataString(uid) + CardExtension;

    /// <summary>The path segment of a book: its Prefix (if any) followed by its Id, e.g. "12" or "g-5".</summary>
    public static string BookKey(IAddressBook book) => (book.Prefix ?? string.Empty) + book.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Card uid from a resource name ("42.vcf" → "42").</summary>
    public static string ToUid(string resourceName)
    {
        var name = Uri.UnescapeDataString(resourceName ?? string.Empty);
        return name.EndsWith(CardExtension, StringComparison.OrdinalIgnoreCase) ? name[..^CardExtension.Length] : name;
    }

    /// <summary>Reads book key and card uid from ".../addressbooks/{book}/{uid}.vcf".</summary>
    public static bool TryParseCardHref(string href, out string bookKey, out string uid)
    {
        bookKey = uid = string.Empty;
        if (string.IsNullOrWhiteSpace(href))
        {
            return false;
        }

        var path = href.Trim();
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
        {
            path = absolute.AbsolutePath;
        }

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            return false;
        }

        bookKey = Uri.UnescapeDataString(segments[^2]);
        uid = ToUid(segments[^1]);
        return uid.Length > 0;
    }
}
