/*
 * Logs in to a mail API host, caches the returned token per host and hands it out as an
 * Authorization value. GetAuthToken reads the cache first; on a miss it posts the login and
 * password, maps failures to BadRequest errors, strips any Bearer prefix and caches the raw token.
 * The per-host scheme flags set by SwitchTokenScheme and ResetTokenScheme are kept apart from the
 * tokens, so a switch changes the value returned for an already cached token on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Web;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Web;

/// <summary>
/// Mail API integration access token provider with caching.
/// </summary>
public sealed class WebAuthServiceProxy : IWebAuthServiceProxy
{
    /// <summary>
    /// One cache entry per host; for example, host "h1" gives the key "authTokenMailh1".
    /// </summary>
    private const string AuthTokenKeyPattern = "authTokenMail{0}";
    private const string BearerPrefix = "Bearer ";

    private readonly ILogger<WebAuthServiceProxy> _logger;
    private readonly ICache<string, string> _cache = new Cache<string, string>(86340);
    /// <summary>
    /// Only the presence of a host matters here, and the stored bool is never read; a listed host
    /// gets the bare token.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hostsWithoutScheme = new();

    public WebAuthServiceProxy(ILogger<WebAuthServiceProxy> logger)
    {
        _logger = logger;
    }

    private static string GetKey(string hostId) => string.Format(CultureInfo.InvariantCulture, AuthTokenKeyPattern, hostId);

    /// <summary>
    /// Strips the Bearer scheme from the token when it has one.
    /// </summary>
    private static string ToRawToken(string token) => token.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase) ? token.Substring(BearerPrefix.Length) : token;

    /// <summary>
    /// For raw token "abc", this returns "Bearer abc", or just "abc" if the host is listed.
    /// </summary>
    private string ToAuthorizationValue(string host, string rawToken) => _hostsWithoutScheme.ContainsKey(host) ? rawToken : BearerPrefix + rawToken;

    public string GetAuthToken(WebHostInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        var key = GetKey(info.Host);
        // The cache holds raw tokens only, so the scheme is chosen on every read and not at
        // caching time.
        var authToken = _cache[key];
        if (!string.IsNullOrEmpty(authToken))
        {
            return ToAuthorizationValue(info.Host, authToken);
        }

        // A null Path falls back to the default login route.
        var url = StringHelper.UrlCombine(info.Host, info.Path ?? "api/v1/auth/login");

        ApiEmailAuthResponse authResponse;
        try
        {
            authResponse = Storage.Server.Services.Web.WebHandlerExtensions.Post<ApiEmailAuthResponse>(url, new { info.Login, info.Password }, null, "Authorization");
        }
        catch (ApiException exc) when (exc.Code == ApiStatusCode.Unauthorized)
        {
            _logger.LogError(exc, "Mail API integration authorization failed. Message: \"{Message}\"", exc.Message);
            // Unauthorized and InternalServerError become BadRequest with their own codes; any
            // other ApiException passes through unchanged.
            throw new ApiException(ApiStatusCode.BadRequest, 54025, $"Mail API integration authorization failed. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
        }
        catch (ApiException exc) when (exc.Code == ApiStatusCode.InternalServerError)
        {
            _logger.LogError(exc, "Mail API integration email server internal server error. Message: \"{Message}\"", exc.Message);
            throw new ApiException(ApiStatusCode.BadRequest, 54017, $"Mail API integration email server internal server error. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
        }

        // A null response and an empty token are both treated as a failed login.
        if (string.IsNullOrEmpty(authResponse?.AuthToken))
        {
            _logger.LogError("Mail API integration authorization failed. Host: \"{Host}\"; Login: \"{Login}\"", info.Host, info.Login);
            throw new ApiException(ApiStatusCode.BadRequest, 54025, $"Mail API integration authorization failed. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
        }

        // The prefix check ignores case, so "bearer abc" is stored as "abc".
        authToken = ToRawToken(authResponse.AuthToken);
        _cache[key] = authToken;

        return ToAuthorizationValue(info.Host, authToken);
    }

    public void Clear()
    {
        // This drops the tokens only; each host's scheme choice stays.
        _cache.Clear();
    }

    /// <summary>
    /// Toggles the token Authorization scheme of the host between Bearer and no scheme.
    /// </summary>
    public void SwitchTokenScheme(WebHostInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        var withoutScheme = !_hostsWithoutScheme.ContainsKey(info.Host);
        if (withoutScheme)
        {
            _hostsWithoutScheme[info.Host] = true;
        }
        else
        {
            _hostsWithoutScheme.TryRemove(info.Host, out _);
        }

        // The log names the scheme that is now in use.
        _logger.LogWarning("Mail API integration token was rejected, switching token scheme. Host: \"{Host}\"; Scheme: {Scheme}", info.Host, withoutScheme ? "token without scheme" : "Bearer");
    }

    public void ResetTokenScheme(WebHostInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Removing a host that is not listed does nothing.
        _hostsWithoutScheme.TryRemove(info.Host, out _);
    }
}
