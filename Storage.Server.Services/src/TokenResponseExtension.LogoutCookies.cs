using Microsoft.AspNetCore.Http;

namespace Storage.Server.Services;

/// <summary>
/// Sign-out of the cookies written on the parent domain.
/// </summary>
public static partial class TokenResponseExtension
{
    /// <summary>
    /// Expires the sign-in cookies (the auth cookie and the other sign-in cookies that a sign-out
    /// clears; the device cookie stays) on the domain they were written for, e.g. ".example.org",
    /// so the browser drops them too (a cookie with a Domain is only replaced by one with the same
    /// Domain and Path). Used by the API sign-out of 006 LocalAuthenticationService.
    /// </summary>
    public static void LogoutCookie(this HttpResponse response, string domain)
    {
        ArgumentNullException.ThrowIfNull(response);

        foreach (var name in new[] { UiNameAuthCookie, CsNameAuthCookie, MySchoolToken, OAuthAccessToken, MySession })
        {
            var options = GetCookieOptions(response.HttpContext.Request, domain);
            options.Expires = DateTimeOffset.UnixEpoch;
            response.Cookies.Append(name, string.Empty, options);
        }
    }
}
