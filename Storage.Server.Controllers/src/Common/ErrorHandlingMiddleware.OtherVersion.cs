/*
 * Catches any exception thrown further down the request pipeline, logs it and turns it into an
 * HTTP error response. Invoke wraps the next delegate in a try/catch and hands failures to
 * HandleExceptionAsync. That method picks a status code and message by exception type, and later
 * checks override earlier ones. WebDAV paths get only a status code and an empty body. Every other
 * path gets a JSON object with status, error codes, message and an optional payload.
 */
namespace Storage.Server.Controllers.Common
{
    using System;
    using System.Net;
    using System.Security.Authentication;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Npgsql;
    using Storage.Server.Common.Exceptions;
    using Storage.Server.Controllers.Services.Impl;

    /// <summary>
    /// Глобальный мидлваре для обработки ошибок
    /// </summary>
    public sealed class ErrorHandlingMiddleware
    {
        /// <summary>
        /// Default message for anything not matched below. It is also kept for an ApiException with
        /// code 500, so that exception's own text is not sent to the client.
        /// </summary>
        private const string InternalServerErrorMessage = "Internal server error";
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ErrorHandlingMiddleware"/>.
        /// </summary>
        /// <param name="next">Следующий делегат в pipeline.</param>
        /// <param name="loggerFactory">Фабрика логгеров.</param>
        public ErrorHandlingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            _next = next;
            _logger = loggerFactory.CreateLogger<ErrorHandlingMiddleware>();
        }

        /// <summary>
        /// Обрабатывает HTTP-запрос и перехватывает исключения.
        /// </summary>
        /// <param name="context">HTTP-контекст запроса.</param>
        public async Task Invoke(HttpContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            try
            {
                // Only exceptions from downstream components reach the catch below; an exception
                // thrown by HandleExceptionAsync itself propagates out of Invoke.
                await _next.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(context, ex).ConfigureAwait(false);
            }
        }

        private Task HandleExceptionAsync(HttpContext context, Exception ex)
        {
            // Every handled exception is logged once here with its message; WebDAV requests get a
            // second, more detailed entry below.
            _logger.LogError(ex, "{ExMessage}", ex.Message);
            var httpStatusCode = HttpStatusCode.InternalServerError;
            int errorCodes = 0;
            object apiObject = null;
            string errorMessage = InternalServerErrorMessage;

            if (ex is AuthenticationException)
            {
                httpStatusCode = HttpStatusCode.Unauthorized;
                errorMessage = "Unauthorized";
            }

            // Access denied maps to 406 rather than 403. For an ApiException, its status and error
            // codes are copied.
            if (ex is AccessDeniedException)
            {
                httpStatusCode = HttpStatusCode.NotAcceptable;
                errorMessage = "Access denied";
            }
            else if (ex is ApiException apiException)
            {
                httpStatusCode = apiException.Code;
                errorCodes = apiException.ErrorCodes;
                // For example, Code 404 with message "Not found" yields 404 and that message plus
                // its Object. Code 500 keeps "Internal server error" and a null apiObject, but
                // still passes its ErrorCodes.
                if (apiException.Code != HttpStatusCode.InternalServerError)
                {
                    errorMessage = apiException.Message;
                    apiObject = apiException.Object;
                }
            }

            // Checked last, so it overrides anything set above: a PostgresException with SqlState
            // 23505 becomes 409 "Conflict", and other Postgres errors stay 500.
            if (ex is PostgresException { SqlState: "23505" })
            {
                httpStatusCode = HttpStatusCode.Conflict;
                errorMessage = "Conflict";
            }

            if (WebDavServiceUtils.IsWebDavRequestPath(context.Request.Path))
            {
                _logger.LogError(
                    ex,
                    "WebDAV error Method:{Method}; Path:{Path}; StatusCode:{StatusCode}; ExceptionType:{ExceptionType}; Message:{Message}",
                    context.Request?.Method,
                    context.Request?.Path.Value,
                    (int)httpStatusCode,
                    ex.GetType().Name,
                    ex.Message);

                // Status and headers can be changed only before the response starts; once it has
                // started, the partial response is left as it is and nothing is written.
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = (int)httpStatusCode;
                    context.Response.ContentLength = 0;
                    return context.Response.Body.WriteAsync(Array.Empty<byte>()).AsTask();
                }

                return Task.CompletedTask;
            }

            // The anonymous object fixes the JSON property names as written, e.g. error "Error",
            // errorCodes 0, message "Internal server error" and a null apiObject for an unmatched
            // exception.
            var result = JsonConvert.SerializeObject(new { error = "Error", StatusCode = httpStatusCode, errorCodes, message = errorMessage, apiObject, });
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = (int)httpStatusCode;
            return context.Response.WriteAsync(result);
        }
    }
}
