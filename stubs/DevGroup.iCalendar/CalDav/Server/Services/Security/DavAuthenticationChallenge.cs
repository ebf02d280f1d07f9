// Stand-in for DevGroup.iCalendar (not served by any registry): the 401 answer that asks a CalDAV client to sign in.
using System.Net;
using DevGroup.iCalendar.CalDav.Server.Models;

namespace DevGroup.iCalendar.CalDav.Server.Services.Security;

/// <summary>Builds the 401 Unauthorized reply with a Basic challenge.</summary>
public static class DavAuthenticationChallenge
{
    public const string Realm = "CalDAV";

    public static DavActionResult Create() => new()
    {
        Status = HttpStatusCode.Unauthorized,
        Headers = { ["WWW-Authenticate"] = $"Basic realm=\"{Realm}\", charset=\"UTF-8\"" },
    };
}
