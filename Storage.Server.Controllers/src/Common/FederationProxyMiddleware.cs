/*
 * Forwards API calls to another federation server named by the client. Invoke hands the request on
 * unchanged in these cases: no positive server id, a path outside /api/ or under a local-only
 * prefix, or no authenticated user. Otherwise IFederationApiGateway resolves the target.
 * NeedsAuthorization yields a 409 JSON reply, and Ready makes ForwardAsync copy the method, path,
 * query, body and headers to the target under a minted token. Any other status falls through to
 * the local pipeline. Tokens are held per user in a static cache shared by all requests in the
 * process.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Federation;
using Storage.Server.Services.Impl.Auth;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Если клиент передал заголовок или cookie с идентификатором сервера федерации,
/// запрос к API целиком пересылается на тот сервер (с подстановкой токена федерации),
/// а ответ возвращается как есть.
/// </summary>
public sealed class FederationProxyMiddleware
{
	public const string ServerHeader = "X-Federation-Server";
	public const string ServerCookie = "federationServerId";

	/// <summary>Операции, которые всегда выполняются локально (настройки, авторизация, подписки и т.д.).</summary>
	private static readonly string[] LocalOnlyPrefixes =
	{
		"/api/v1/user", "/api/v1/EntitiesEventsSubscriptions", "/api/v2/auth", "/api/federation",
		"/api/v1/federation", "/api/v1/settings", "/api/v2/profile"
	};

	/// <summary>
	/// Connection-level and credential headers are not copied. Authorization is replaced with the
	/// federation token, and Content-Type and Content-Length travel on the content headers instead.
	/// </summary>
	private static readonly HashSet<string> SkippedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
	{
		"Host", "Connection", "Authorization", "Cookie", "Content-Length", "Content-Type",
		ServerHeader
	};

	/// <summary>
	/// Keyed by user id only. Because it is static, entries last for the process lifetime and are
	/// shared across concurrent requests.
	/// </summary>
	private static readonly ConcurrentDictionary<long, (string Token, DateTime ExpiresUtc)> FederationTokenCache = new();

	private readonly RequestDelegate _next;

	public FederationProxyMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		// The cheap header and path checks run first, so ordinary requests never reach the gateway
		// lookup.
		if (!TryGetServerId(context, out var serverId) || !ShouldProxy(context.Request.Path))
		{
			await _next(context).ConfigureAwait(false);
			return;
		}

		var user = (context.User as LocalClaimsPrincipal)?.CurrentIdentity is UserIdentity { User: { } currentUser }
			? currentUser
			: null;
		if (user is null)
		{
			await _next(context).ConfigureAwait(false);
			return;
		}

		var resolution = await context.RequestServices.GetRequiredService<IFederationApiGateway>()
			.ResolveProxyAsync(user.Id, user.CustomerId, serverId, context.RequestAborted)
			.ConfigureAwait(false);

		switch (resolution.Status)
		{
			case FederationProxyStatus.NeedsAuthorization:
				await WriteAuthRequiredAsync(context, resolution).ConfigureAwait(false);
				return;

			case FederationProxyStatus.Ready:
				var token = MintFederationToken(context, user);
				await ForwardAsync(context, resolution.Target!, token).ConfigureAwait(false);
				return;
		}

		// Statuses other than the two handled above fall back to local processing.
		await _next(context).ConfigureAwait(false);
	}

	private static bool TryGetServerId(HttpContext context, out long serverId)
	{
		serverId = 0;
		// The header wins over the cookie. A non-numeric, zero or negative header value falls
		// through to the cookie; for example, header "abc" with cookie "7" gives 7.
		if (context.Request.Headers.TryGetValue(ServerHeader, out var headerValue) &&
			long.TryParse(headerValue.ToString(), out serverId) && serverId > 0)
		{
			return true;
		}

		if (context.Request.Cookies.TryGetValue(ServerCookie, out var cookieValue) &&
			long.TryParse(cookieValue, out serverId) && serverId > 0)
		{
			return true;
		}

		// TryParse may have left a parsed non-positive number in serverId, so it is reset before
		// returning false.
		serverId = 0;
		return false;
	}

	private static bool ShouldProxy(PathString path)
	{
		// Lower-casing makes the /api/ test case-insensitive, and the prefixes are also compared
		// ignoring case. Example: "/API/v1/Settings/x" stays local.
		var value = path.HasValue ? path.Value.ToLowerInvariant() : string.Empty;
		if (!value.StartsWith("/api/", StringComparison.Ordinal))
		{
			return false;
		}

		return !LocalOnlyPrefixes.Any(p => value.StartsWith(p, StringComparison.OrdinalIgnoreCase));
	}

	private static async Task WriteAuthRequiredAsync(HttpContext context, FederationProxyResolution resolution)
	{
		context.Response.StatusCode = StatusCodes.Status409Conflict;
		context.Response.ContentType = "application/json; charset=utf-8";

		// Example body: {"FederationAuthRequired":true,"ServerId":7,"ServerUid":"<uid>"}, sent
		// with status 409.
		var body = "{\"FederationAuthRequired\":true" +
			",\"ServerId\":" + resolution.ServerId +
			",\"ServerUid\":\"" + resolution.ServerUid + "\"}";
		await context.Response.WriteAsync(body, context.RequestAborted).ConfigureAwait(false);
	}

	/// <summary>
	/// Токен федерации кэшируется в памяти процесса на 50 секунд и переиспользуется,
	/// пока до его истечения остаётся больше 5 секунд.
	/// </summary>
	private static string MintFederationToken(HttpContext context, User user)
	{
		var userId = user.Id;
		// A cached token is reused only while more than 5 seconds of its 50-second lifetime
		// remain, which gives about 45 seconds of reuse per user.
		if (FederationTokenCache.TryGetValue(userId, out var cached) &&
			cached.ExpiresUtc > DateTime.UtcNow.AddSeconds(5))
		{
			return cached.Token;
		}

		var oauthService = context.RequestServices.GetRequiredService<OAuth20ServerService>();
		var token = oauthService.CreateToken(user,
			new Application { Id = -1, Name = "Federation" });

		// Concurrent requests for one user may each mint a token, in which case the last write
		// wins.
		FederationTokenCache[userId] = (token.Token, DateTime.UtcNow.AddSeconds(50));
		return token.Token;
	}

	private async Task ForwardAsync(HttpContext context, FederationGatewayTarget target, string accessToken)
	{
		var request = context.Request;
		var factory = context.RequestServices.GetRequiredService<System.Net.Http.IHttpClientFactory>();
		var client = factory.CreateClient("federation");
		var logger = context.RequestServices.GetService(typeof(Microsoft.Extensions.Logging.ILogger<FederationProxyMiddleware>))
			as Microsoft.Extensions.Logging.ILogger<FederationProxyMiddleware>;

		var targetUri = target.Endpoint.TrimEnd('/') + request.Path + request.QueryString.ToString();
		using var upstream = new HttpRequestMessage(new HttpMethod(request.Method), targetUri);

		if (HasBody(request.Method))
		{
			// Buffering makes the body seekable, so it can be read fully, rewound and measured for
			// Content-Length.
			if (!request.Body.CanSeek)
			{
				request.EnableBuffering();
			}

			await request.Body.DrainAsync(context.RequestAborted).ConfigureAwait(false);
			request.Body.Position = 0;
			upstream.Content = new LeaveOpenStreamContent(request.Body);
			upstream.Content.Headers.ContentLength = request.Body.Length;
			if (!string.IsNullOrEmpty(request.ContentType))
			{
				upstream.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
			}
		}

		foreach (var header in request.Headers)
		{
			if (SkippedRequestHeaders.Contains(header.Key))
			{
				continue;
			}

			var values = header.Value.ToArray();
			// Headers rejected as request headers, such as content headers, are retried on the
			// content, but only when a body exists.
			if (!upstream.Headers.TryAddWithoutValidation(header.Key, values) && upstream.Content != null)
			{
				upstream.Content.Headers.TryAddWithoutValidation(header.Key, values);
			}
		}

		upstream.Headers.TryAddWithoutValidation("Authorization", accessToken);
		if (target.HomeUid != Guid.Empty)
		{
			upstream.Headers.TryAddWithoutValidation("X-Federation-Home", target.HomeUid.ToString());
		}

		try
		{
			// ResponseHeadersRead lets the body stream through instead of being buffered in full
			// first.
			using var response = await client.SendAsync(upstream,
					HttpCompletionOption.ResponseHeadersRead, context.RequestAborted)
				.ConfigureAwait(false);
			context.Response.StatusCode = (int)response.StatusCode;
			foreach (var header in response.Headers)
			{
				context.Response.Headers[header.Key] = header.Value.ToArray();
			}
			if (response.Content != null)
			{
				foreach (var header in response.Content.Headers)
				{
					context.Response.Headers[header.Key] = header.Value.ToArray();
				}

				// This server writes the body itself, so the upstream transfer-encoding header
				// must not be passed on.
				context.Response.Headers.Remove("transfer-encoding");
				await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted)
					.ConfigureAwait(false);
			}
		}
		catch (Exception ex)
		{
			logger?.LogWarning(ex, "Federation proxy: ошибка пересылки на {Endpoint}", target.Endpoint);
			// If the response has already begun streaming, the status cannot change and the client
			// receives a partial response.
			if (!context.Response.HasStarted)
			{
				context.Response.StatusCode = StatusCodes.Status502BadGateway;
			}
		}
	}

	private static bool HasBody(string method)
	{
		// A body is copied for every method except GET, HEAD, DELETE and TRACE.
		return !HttpMethods.IsGet(method) &&
			!HttpMethods.IsHead(method) &&
			!HttpMethods.IsDelete(method) &&
			!HttpMethods.IsTrace(method);
	}

	private sealed class LeaveOpenStreamContent : System.Net.Http.StreamContent
	{
		public LeaveOpenStreamContent(Stream content)
			: base(content)
		{
		}

		/// <summary>
		/// The override is empty, so disposing the upstream content never closes the request body
		/// stream it wraps.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}
	}
}
