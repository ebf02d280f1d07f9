using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services;

/// <summary>
/// Cookies written by the OAuth 2.0 sign-in (external identity provider).
/// </summary>
public static partial class TokenResponseExtension
{
    /// <summary>Cookie that keeps, for the few minutes of an external sign-in, which service the user signs in to.</summary>
    public const string AuthServiceType = "AuthServiceType";

    /// <summary>
    /// Writes a cookie for the domain ("example.org" or ".example.org") that expires at the given
    /// UTC time; <paramref name="http"/> hides it from scripts.
    /// </summary>
    public static void AddCookie(this HttpResponse response, string name, string value, DateTime expires,
        string requestDomain = null, bool http = false)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentException.ThrowIfNullOrEmpty(name);

        var options = GetCookieOptions(response.HttpContext.Request, requestDomain);
        options.HttpOnly = http;
        options.Expires = new DateTimeOffset(DateTime.SpecifyKind(expires, DateTimeKind.Utc));
        response.Cookies.Append(name, value ?? string.Empty, options);
    }

    /// <summary>
    /// Writes the web client's auth cookie with a token record already encrypted by the caller
    /// (<paramref name="encryptedToken"/>); it lives until the token expires.
    /// </summary>
    public static void AddAuthCookieUi(this HttpResponse response, AuthTokenEntityBase token, string encryptedToken, string domain)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(token);
        ArgumentException.ThrowIfNullOrEmpty(encryptedToken);

        var options = GetCookieOptions(response.HttpContext.Request, domain);
        options.HttpOnly = true;
        if (token.ExpiredAt > DateTime.UtcNow)
        {
            options.Expires = new DateTimeOffset(DateTime.SpecifyKind(token.ExpiredAt, DateTimeKind.Utc));
        }

        response.Cookies.Append(UiNameAuthCookie, encryptedToken, options);
    }
}
