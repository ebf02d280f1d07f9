// Stand-in for DevGroup.iCalendar (not served by any registry): the URL layout of the CalDAV server.
using Microsoft.AspNetCore.Http;

namespace DevGroup.iCalendar.CalDav.Server.V2;

/// <summary>
/// Builds and reads hrefs: {prefix}/{calendarId}/ for calendars, {prefix}/{calendarId}/{uid}.ics for objects,
/// {prefix}/calendars/ for the calendar home and {prefix}/principals/{userId}/ for the principal.
/// </summary>
public sealed class CalDavPaths
{
    public const string ObjectExtension = ".ics";
    private readonly string _base;

    public CalDavPaths(HttpRequest request, string routePrefix)
    {
        var prefix = (routePrefix ?? string.Empty).Trim('/');
        _base = (request?.PathBase.Value ?? string.Empty).TrimEnd('/') + (prefix.Length > 0 ? "/" + prefix : string.Empty);
    }

    public string Root => _base + "/";

    public string Home => _base + "/calendars/";

    public string Principal(string? userId) => _base + "/principals/" + (string.IsNullOrEmpty(userId) ? string.Empty : Uri.EscapeDataString(userId) + "/");

    public string Calendar(string calendarId) => _base + "/" + Uri.EscapeDataString(calendarId) + "/";

    public string Object(string calendarId, string uid) => Calendar(calendarId) + Uri.EscapeDataString(uid) + ObjectExtension;

    /// <summary>Object uid without the ".ics" suffix.</summary>
    public static string ToUid(string resourceName)
    {
        var name = Uri.UnescapeDataString(resourceName ?? string.Empty);
        return name.EndsWith(ObjectExtension, StringComparison.OrdinalIgnoreCase) ? name[..^ObjectExtension.Length] : name;
    }

    /// <summary>Reads calendar id and object uid from an href ".../{calendarId}/{uid}.ics"; false when it has fewer segments.</summary>
    public static bool TryParseObjectHref(string href, out string calendarId, out string uid)
    {
        calendarId = uid = string.Empty;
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

        calendarId = Uri.UnescapeDataString(segments[^2]);
        uid = ToUid(segments[^1]);
        return uid.Length > 0;
    }
}
