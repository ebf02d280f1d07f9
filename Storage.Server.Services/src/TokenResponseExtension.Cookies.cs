using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services;

/// <summary>
/// Names of the auth header and cookies and the helpers that write the cookies.
/// </summary>
public static partial class TokenResponseExtension
{
    /// <summary>Header that carries "Bearer …", "Basic …" or "Negotiate …".</summary>
    public const string NameAuthHeader = "Authorization";

    /// <summary>The same header as some clients spell it.</summary>
    public const string NameAuthHeaderLow = "authorization";

    /// <summary>Header that marks a request made by a module of the program.</summary>
    public const string NameModuleHeader = "X-Module";

    /// <summary>Cookie of the web client that holds the encrypted token record.</summary>
    public const string UiNameAuthCookie = "_Auth";

    /// <summary>Cookie (or header) with the device id; a header name, so no underscore.</summary>
    public const string NameDeviceUidCookie = "DeviceUid";

    /// <summary>Message setting that holds the cookie domain.</summary>
    public const string KeyDomain = "domain";

    /// <summary>Cookie domain while the setting is missing.</summary>
    public const string DefaultDomain = "localhost";

    private const int DeviceCookieYears = 2;

    /// <summary>
    /// Writes the token record, encrypted, into the auth cookie and returns the cookie value.
    /// A persistent cookie lives until the token expires; otherwise it ends with the browser session.
    /// </summary>
    public static string AddAuthCookie(this HttpResponse response, AuthTokenEntityBase token, string domain, bool persistent = false)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(token);

        var value = token.Encrypt();
        var options = GetCookieOptions(response.HttpContext.Request, domain);
        options.HttpOnly = true;
        if (persistent && token.ExpiredAt > DateTime.UtcNow)
        {
            options.Expires = new DateTimeOffset(DateTime.SpecifyKind(token.ExpiredAt, DateTimeKind.Utc));
        }

        response.Cookies.Append(UiNameAuthCookie, value, options);
        return value;
    }

    /// <summary>
    /// Writes the device id cookie; a persistent one is kept for two years.
    /// </summary>
    public static void AddDeviceCookie(this HttpResponse response, HttpRequest request, string domain, string deviceUid, bool persistent = false)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentException.ThrowIfNullOrEmpty(deviceUid);

        var options = GetCookieOptions(request ?? response.HttpContext.Request, domain);
        if (persistent)
        {
            options.Expires = DateTimeOffset.UtcNow.AddYears(DeviceCookieYears);
        }

        response.Cookies.Append(NameDeviceUidCookie, deviceUid, options);
    }

    /// <summary>
    /// Cookie options for a domain given as "example.org" or ".example.org"; a local host name
    /// gets no Domain attribute, since browsers refuse one there.
    /// </summary>
    private static CookieOptions GetCookieOptions(HttpRequest? request, string? domain)
    {
        var options = new CookieOptions
        {
            Path = "/",
            Secure = request?.IsHttps == true,
            SameSite = SameSiteMode.Lax
        };

        var host = domain?.Trim().TrimStart('.');
        if (!string.IsNullOrEmpty(host) &&
            !string.Equals(host, DefaultDomain, StringComparison.OrdinalIgnoreCase) &&
            host.Contains('.', StringComparison.Ordinal))
        {
            options.Domain = "." + host;
        }

        return options;
    }
}
