/*
 * Catches any exception thrown further down the request pipeline, logs it and turns it into an
 * HTTP error reply. HandleExceptionAsync picks the status and message in layered checks, where
 * later checks override earlier ones. The order is a mail-server connection failure, then
 * authentication, access-denied and API exceptions, and last a PostgreSQL unique violation.
 * Requests on WebDAV paths get their status remapped by GetWebDavStatusCode and an empty body.
 * Other requests get a JSON object with the status, an application error code, a message and an
 * optional payload.
 */
using System.Security.Authentication;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Services.Impl;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Newtonsoft.Json;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Controllers.Common;

public sealed class ErrorHandlingMiddleware
{
	private const string InternalServerErrorMessage = "Internal server error";
	private const string MailServerUnavailableMessage = "Почтовый сервер недоступен или отклонил подключение. Проверьте данные почтового ящика или повторите попытку позже.";

	private readonly RequestDelegate _next;
	private readonly ILogger _logger;

	public ErrorHandlingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
	{
		_next = next;
		_logger = loggerFactory.CreateLogger<ErrorHandlingMiddleware>();
	}

	public async Task Invoke(HttpContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		try
		{
			await _next(context)
				.ConfigureAwait(false);
		}
		catch (Exception e)
		{
			// Exceptions from any later middleware or endpoint end here and are not rethrown.
			await HandleExceptionAsync(context, e)
				.ConfigureAwait(false);
		}
	}

	private Task HandleExceptionAsync(HttpContext context, Exception ex)
	{
		_logger.LogError(ex, "{ExMessage}", ex.Message);

		var code = HttpStatusCode.InternalServerError;
		var errorCode = 0;
		object? returnObject = null;
		var responseMessage = InternalServerErrorMessage;
		// The mail check is skipped for ApiException and for WebDAV paths, so those keep their own
		// codes. Example: a SocketException raised inside a MailKit call on an ordinary API path
		// gives 424 with application code 54017.
		if (ex is not ApiException &&
		    !WebDavServiceUtils.IsWebDavRequestPath(context.Request.Path) &&
		    IsMailServerConnectionError(ex))
		{
			code = HttpStatusCode.FailedDependency;
			errorCode = 54017;
			responseMessage = MailServerUnavailableMessage;
		}

		if (ex is AuthenticationException)
		{
			code = HttpStatusCode.Unauthorized;
			responseMessage = "Unauthorized";
		}
		else if (ex is AccessDeniedException)
		{
			code = HttpStatusCode.NotAcceptable;
			responseMessage = "Access denied";
		}
		else if (ex is ApiException apiException)
		{
			// The exception's numeric code is cast directly to HttpStatusCode. When that code is
			// 500, the generic message stays and the exception's own message and object are not
			// sent.
			code = (HttpStatusCode)apiException.Code;
			errorCode = apiException.ErrorCodes;
			if (code != HttpStatusCode.InternalServerError)
			{
				responseMessage = LocalizeMessage(context, apiException.Message);
				returnObject = apiException.Object;
			}
		}

		// This runs after the branches above, so a unique-violation overrides whatever they chose
		// and always ends as 409.
		if (ex is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
		{
			code = HttpStatusCode.Conflict;
			responseMessage = "Conflict";
		}

		if (WebDavServiceUtils.IsWebDavRequestPath(context.Request.Path))
		{
			code = GetWebDavStatusCode(ex, code);

			_logger.LogError(ex,
				"WebDAV error Method:{Method}; Path:{Path}; StatusCode:{StatusCode}; ExceptionType:{ExceptionType}; Message:{Message}",
				context.Request.Method,
				context.Request.Path.Value,
				(int)code,
				ex.GetType().Name,
				ex.Message);

			// Once headers are sent the status can no longer change, so the response is left as it
			// is.
			if (context.Response.HasStarted)
			{
				return Task.CompletedTask;
			}

			context.Response.StatusCode = (int)code;
			context.Response.ContentLength = 0;

			if (code == HttpStatusCode.Unauthorized)
			{
				// A WebDAV 401 carries a challenge header built from the request host and the
				// Kerberos setting.
				context.Response.Headers["WWW-Authenticate"] =
					WebDavServiceUtils.GetAuthenticateHeaderValue(context.Request.Host.Host, HostBaseConstants.IsKerberos);
			}

			// Явно завершаем ответ без тела.
			return context.Response.Body.WriteAsync(Array.Empty<byte>()).AsTask();
		}

		// Example: an ApiException with code 404 and application code 7 gives
		// {"Error":"Error","ErrorCode":404,"AppErrorCode":7,...}, with the message localized where
		// possible.
		var result = JsonConvert.SerializeObject(new
		{
			Error = "Error",
			ErrorCode = (int)code,
			AppErrorCode = errorCode,
			Message = responseMessage,
			Object = returnObject
		});

		context.Response.ContentType = "application/json";
		context.Response.StatusCode = (int)code;

		return context.Response.WriteAsync(result);
	}

	internal static bool IsMailServerConnectionError(Exception ex)
	{
		// Walks the exception and every inner exception, so a mail failure wrapped by other layers
		// is still found.
		for (var current = ex; current != null; current = current.InnerException)
		{
			if (current is MailKit.ProtocolException or MailKit.ServiceNotConnectedException or
					MailKit.ServiceNotAuthenticatedException or MailKit.Security.AuthenticationException)
			{
				return true;
			}

			// Generic I/O, socket and timeout errors count only when their stack trace text
			// contains "MailKit.". Other timeouts are therefore not reported as mail errors.
			if (current is IOException or SocketException or TimeoutException
				&& current.StackTrace?.Contains("MailKit.", StringComparison.Ordinal) == true)
			{
				return true;
			}
		}

		return false;
	}

	private string LocalizeMessage(HttpContext context, string message)
	{
		try
		{
			// The user is taken from the identity first and then from context.Items["User"].
			// Without a user or a message service, the text is returned untranslated.
			var user = (context.User?.Identity as UserIdentity)?.User
					   ?? context.Items["User"] as User;
			var messageSettingsService =
				context.RequestServices?.GetService(typeof(IMessageSettingsService)) as IMessageSettingsService;

			return user is null || messageSettingsService is null
				? message
				: ApiErrorTexts.Localize(message, user.Culture, messageSettingsService);
		}
		catch (FormatException fe)
		{
			// A FormatException during localization is logged and the original message is returned
			// instead.
			_logger.LogWarning(fe, "Не удалось перевести сообщение об ошибке");
		}

		return message;
	}

	private static HttpStatusCode GetWebDavStatusCode(Exception ex, HttpStatusCode code)
	{
		// Token and authentication failures become 401 whatever code was chosen earlier.
		if (ex is Storage.Server.Services.Auth.Exceptions.TokenExpiredException or
			Storage.Server.Services.Auth.Exceptions.TokenNotFoundException or AuthenticationException)
		{
			return HttpStatusCode.Unauthorized;
		}

		if (ex is AccessDeniedException or Storage.Server.Services.Auth.Exceptions.AccessDeniedException)
		{
			return HttpStatusCode.Forbidden;
		}

		// Otherwise the earlier code is remapped: 406 and 451 become 403, the listed custom codes
		// become 401, 422 becomes 409 and 509 becomes 507. Any other code passes through
		// unchanged.
		return (int)code switch
		{
			StatusCodes.Status406NotAcceptable or StatusCodes.Status451UnavailableForLegalReasons => HttpStatusCode.Forbidden,
			450 or 452 or 460 or 461 => HttpStatusCode.Unauthorized,
			StatusCodes.Status422UnprocessableEntity => HttpStatusCode.Conflict,
			509 => HttpStatusCode.InsufficientStorage,
			_ => code
		};
	}
}
