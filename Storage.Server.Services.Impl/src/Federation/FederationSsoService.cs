/*
 * Talks to a home federation server's OAuth 2.0 endpoints: it builds the browser authorize URL,
 * posts form-encoded token requests for the authorization-code, refresh-token and password grants,
 * and fetches user info for an access token. Every method first passes the stored endpoint through
 * NormalizeEndpoint, and each HTTP call builds its own handler and HttpClient, which are disposed
 * when the method returns. Inside the request, a non-success status, an unreadable body, a missing
 * access token, an exception or a cancellation is logged and returned as null rather than thrown.
 * The only state is the logger, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.Federation
{
  /// <summary>
  /// OAuth 2.0 endpoints домашнего сервера. SignalR/WCF-контракты привязаны к
  /// домашнему серверу (федеративный токен, MemberState), поэтому после обмена
  /// кода/refresh клиент переподключается к homeEndpoint. Только в памяти.
  /// </summary>
  public sealed class FederationSsoService : IFederationSsoService
  {
    /// <summary>
    /// The only field; set once in the constructor and shared by every call.
    /// </summary>
    private readonly ILogger<FederationSsoService> _logger;

    public FederationSsoService(ILogger<FederationSsoService> logger)
    {
      _logger = logger;
    }

    /// <summary>
    /// The query is built by hand: null clientId and null state become empty parameters, but
    /// redirectUri goes to Uri.EscapeDataString unguarded, so a null redirect URI throws here. The
    /// path is under api/v1, while the token calls use api/v2.
    /// </summary>
    public string BuildAuthorizeUrl(FederationServerEntity home, string redirectUri, string state, string clientId)
    {
      var endpoint = NormalizeEndpoint(home.Endpoint);
      return $"{endpoint}/api/v1/OAuth20/authorize" +
             $"?client_id={Uri.EscapeDataString(clientId ?? string.Empty)}" +
             $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
             "&response_type=code" +
             $"&state={Uri.EscapeDataString(state ?? string.Empty)}";
    }

    /// <summary>
    /// Sends the code together with the same redirect URI so the home server can match it to the
    /// authorize request; returns null on any failure.
    /// </summary>
    public async Task<FederationTokenResult> ExchangeCodeAsync(FederationServerEntity home, string code, string redirectUri, string clientId, string clientSecret, CancellationToken cancellationToken = default)
    {
      var url = NormalizeEndpoint(home.Endpoint) + "/api/v2/OAuth20/token";
      var form = new Dictionary<string, string>
      {
        ["grant_type"] = "authorization_code",
        ["client_id"] = clientId ?? string.Empty,
        ["client_secret"] = clientSecret ?? string.Empty,
        ["code"] = code,
        ["redirect_uri"] = redirectUri
      };

      try
      {
        // Created per call and disposed at the end of this method, so nothing is reused between
        // requests.
        using var handler = WebHandlerExtensions.GetHttpClientHandler();
        using var client = new HttpClient(handler);
        using var content = new FormUrlEncodedContent(form);
        using var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that a rejected exchange can include the
        // server's response text in the warning.
        var recv = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
          _logger.LogWarning("Federation SSO: обмен кода на {Server} вернул {Status}: {Body}", home.Name, (int)response.StatusCode, recv);
          return null;
        }

        // A malformed body throws and ends in the catch below; an empty body deserializes to null,
        // and ToResult turns that into null.
        var token = JsonConvert.DeserializeObject<TokenResponse>(recv);
        return ToResult(token);
      }
      catch (Exception ex)
      {
        // Catching Exception also covers cancellation through cancellationToken, which is
        // therefore reported as null instead of propagating.
        _logger.LogWarning(ex, "Federation SSO: ошибка обмена кода на {Server}", home.Name);
        return null;
      }
    }

    /// <summary>
    /// Same flow as ExchangeCodeAsync with the refresh_token grant, except that the failure warning
    /// logs only the status and not the body.
    /// </summary>
    public async Task<FederationTokenResult> RefreshAsync(FederationServerEntity home, string refreshToken, string clientId, string clientSecret, CancellationToken cancellationToken = default)
    {
      var url = NormalizeEndpoint(home.Endpoint) + "/api/v2/OAuth20/token";
      var form = new Dictionary<string, string>
      {
        ["grant_type"] = "refresh_token",
        ["client_id"] = clientId ?? string.Empty,
        ["client_secret"] = clientSecret ?? string.Empty,
        ["refresh_token"] = refreshToken
      };

      try
      {
        using var handler = WebHandlerExtensions.GetHttpClientHandler();
        using var client = new HttpClient(handler);
        using var content = new FormUrlEncodedContent(form);
        using var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

        var recv = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
          _logger.LogWarning("Federation SSO: обновление токена на {Server} вернуло {Status}", home.Name, (int)response.StatusCode);
          return null;
        }

        var token = JsonConvert.DeserializeObject<TokenResponse>(recv);
        return ToResult(token);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Federation SSO: ошибка обновления токена на {Server}", home.Name);
        return null;
      }
    }

    /// <summary>
    /// Resource-owner grant: the login is sent under the form key user_name, and a rejection is
    /// logged at Information rather than Warning.
    /// </summary>
    public async Task<FederationTokenResult> PasswordGrantAsync(FederationServerEntity home, string login, string password, string clientId, string clientSecret, CancellationToken cancellationToken = default)
    {
      var url = NormalizeEndpoint(home.Endpoint) + "/api/v2/OAuth20/token";
      var form = new Dictionary<string, string>
      {
        ["grant_type"] = "password",
        ["client_id"] = clientId ?? string.Empty,
        ["client_secret"] = clientSecret ?? string.Empty,
        ["user_name"] = login,
        ["password"] = password
      };

      try
      {
        using var handler = WebHandlerExtensions.GetHttpClientHandler();
        using var client = new HttpClient(handler);
        using var content = new FormUrlEncodedContent(form);
        using var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

        var recv = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
          // 401 здесь — не баг, а обычный сценарий: это партнёрский пользователь,
          // его нет на основном сервере. Логируем на уровне Information, чтобы
          // не зашумлять лог паникой, но сохранить диагностику.
          _logger.LogInformation("Federation SSO: password-grant на {Server} отклонён {Status}", home.Name, (int)response.StatusCode);
          return null;
        }

        var token = JsonConvert.DeserializeObject<TokenResponse>(recv);
        return ToResult(token);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Federation SSO: ошибка password-grant на {Server}", home.Name);
        return null;
      }
    }

    private static string NormalizeEndpoint(string endpoint)
    {
      var normalized = (endpoint ?? string.Empty).TrimEnd('/');
      // На федеративные endpoint'ы всегда идём по https — тот же принцип, что в
      // FederationUrlService: регистрация могла сохранить http:// из обращения
      // партнёрского пользователя, сервер же всегда отдаёт https.
      if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
      {
        normalized = "https://" + normalized.Substring("http://".Length);
      }

      return normalized;
    }

    /// <summary>
    /// Treats a null response or an empty access token as failure. A missing refresh token stays
    /// null, and a missing expires_in gives ExpiresInSeconds of 0.
    /// </summary>
    private static FederationTokenResult ToResult(TokenResponse token)
    {
      return token is null || string.IsNullOrEmpty(token.AccessToken)
        ? null
        : new FederationTokenResult
        {
          AccessToken = token.AccessToken,
          RefreshToken = token.RefreshToken,
          ExpiresInSeconds = token.ExpiresIn,
        };
    }

    /// <summary>
    /// The access token travels escaped in the query string. The escaping runs before the try
    /// block, so a null token throws instead of returning null.
    /// </summary>
    public async Task<FederationUserInfoDto> GetUserInfoAsync(FederationServerEntity home, string accessToken, CancellationToken cancellationToken = default)
    {
      var url = NormalizeEndpoint(home.Endpoint) + "/api/federation/userinfo?token=" + Uri.EscapeDataString(accessToken);

      try
      {
        using var handler = WebHandlerExtensions.GetHttpClientHandler();
        using var client = new HttpClient(handler);
        using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);

        // Unlike the token calls, this one checks the status before reading the body, so the
        // warning carries no response text.
        if (!response.IsSuccessStatusCode)
        {
          _logger.LogWarning("Federation SSO: userinfo на {Server} вернул {Status}", home.Name, (int)response.StatusCode);
          return null;
        }

        var recv = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty body yields null, the same value used for failure.
        return JsonConvert.DeserializeObject<FederationUserInfoDto>(recv);
      }
      catch (Exception ex)
      {
        _logger.LogWarning(ex, "Federation SSO: ошибка userinfo на {Server}", home.Name);
        return null;
      }
    }

    /// <summary>
    /// Maps the server's snake_case token JSON. ExpiresIn is an int, so an absent field reads as 0.
    /// </summary>
    private sealed class TokenResponse
    {
      [JsonProperty("access_token")]
      public string AccessToken { get; set; }

      [JsonProperty("refresh_token")]
      public string RefreshToken { get; set; }

      [JsonProperty("expires_in")]
      public int ExpiresIn { get; set; }
    }
  }
}
