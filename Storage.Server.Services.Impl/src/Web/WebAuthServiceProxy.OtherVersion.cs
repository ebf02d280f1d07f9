/*
 * Logs in to a mail web API and caches the returned auth token per host for 86340 seconds, one
 * minute short of a day. A cached non-empty token is returned without a request. Otherwise the
 * login endpoint is called with the configured credentials, failures are turned into BadRequest
 * API errors, and only a non-empty token is cached. Clear drops every cached token.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Web;
using Storage.Server.Common.Consts;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;

namespace Storage.Server.Services.Impl.Web;

public sealed class WebAuthServiceProxy : IWebAuthServiceProxy
{
	private const string AuthTokenKeyPattern = "authTokenMail{0}";

	private readonly ILogger<WebAuthServiceProxy> _logger;
	private readonly ICache<string, string> _cache = new Cache<string, string>(expirationPeriodInSeconds: 86340);

	/// <summary>
	/// Create a new instance of <see cref="WebAuthServiceProxy"/>.
	/// </summary>
	public WebAuthServiceProxy(ILogger<WebAuthServiceProxy> logger)
	{
		_logger = logger;
	}

	private static string GetKey(string hostId)
	{
		// Keys use only the host, so different logins on the same host share one cached token.
		return string.Format(CultureInfo.InvariantCulture, AuthTokenKeyPattern, hostId);
	}

	/// <summary>
	/// See <see cref="IWebAuthServiceProxy.GetAuthToken"/>
	/// </summary>
	public string GetAuthToken(WebHostInfo info)
	{
		ArgumentNullException.ThrowIfNull(info);

		string cacheKey = GetKey(info.Host);

		string str = _cache[cacheKey];

		if (!string.IsNullOrEmpty(str))
		{
			return str;
		}

		// The login path defaults to api/v1/auth/login when none is configured.
		string requestString = StringHelper.UrlCombine(info.Host, info.Path ?? "api/v1/auth/login");

		ApiEmailAuthResponse apiAuthResponse;
		// Unauthorized becomes a BadRequest with code 54025 and InternalServerError a BadRequest
		// with 54017. Any other exception passes through unchanged.
		try
		{
			apiAuthResponse = requestString.Post<ApiEmailAuthResponse>(new { login = info.Login, password = info.Password }, contentTypeHeader: "Authorization");
		}
		catch (ApiException ex) when (ex.Code == ApiStatusCode.Unauthorized)
		{
			_logger.LogError(ex, "Mail API integration authorization failed. Message: \"{Message}\"", ex.Message);
			throw new ApiException(ApiStatusCode.BadRequest, 54025, $"Mail API integration authorization failed. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
		}
		catch (ApiException ex) when (ex.Code == ApiStatusCode.InternalServerError)
		{
			_logger.LogError(ex, "Mail API integration email server internal server error. Message: \"{Message}\"", ex.Message);
			throw new ApiException(ApiStatusCode.BadRequest, 54017, $"Mail API integration email server internal server error. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
		}

		var authToken = apiAuthResponse?.AuthToken;

		// A missing response or an empty token is reported with the same 54025 error as rejected
		// credentials, and nothing is cached.
		if (string.IsNullOrEmpty(authToken))
		{
			_logger.LogError(
				"Mail API integration authorization failed. Host: \"{Host}\"; Login: \"{Login}\"",
				info.Host,
				info.Login);
			throw new ApiException(ApiStatusCode.BadRequest, 54025, $"Mail API integration authorization failed. Host: \"{info.Host}\"; Login: \"{info.Login}\"");
		}

		_cache[cacheKey] = authToken;

		return authToken;
	}

	/// <summary>
	/// See <see cref="IWebAuthServiceProxy.Clear"/>
	/// </summary>
	public void Clear()
	{
		_cache.Clear();
	}

}
