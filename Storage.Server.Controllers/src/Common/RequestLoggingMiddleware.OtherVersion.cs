/*
 * Logs each request together with its response at Information level, masking credentials and
 * skipping file transfers. Invoke decides from the path whether to log and swaps the response body
 * for a MemoryStream so the output can be read. It then runs the rest of the pipeline and, in
 * finally, reads the buffered output, copies it back to the client stream and logs it. GetDetails
 * renders method, URL, masked headers, cookie names and the request body, which GetBody reads back
 * from the buffered request stream. Sensitive paths collapse to "Secure".
 */
namespace Storage.Server.Controllers.Common
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using Storage.Server.Common;
    using Storage.Server.Common.Extensions;

    /// <summary>
    /// Логирует входящий запрос и ответ.
    /// </summary>
    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RequestLoggingMiddleware"/>.
        /// </summary>
        /// <param name="next">Следующий делегат в pipeline.</param>
        /// <param name="loggerFactory">Фабрика логгеров.</param>
        public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            _next = next;
            _logger = loggerFactory.CreateLogger<RequestLoggingMiddleware>();
        }

        /// <summary>
        /// Обрабатывает HTTP-запрос и, по необходимости, пишет его в лог.
        /// </summary>
        /// <param name="context">HTTP-контекст запроса.</param>
        public async Task Invoke(HttpContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            var contextRequest = context.Request;

            // Buffering lets GetBody rewind and reread the request body after controllers have
            // already consumed it.
            contextRequest.EnableBuffering();

            MemoryStream newResponseBody = null;
            Stream originalResponseBody = null;
            // Starts from whether Information logging is on at all; the path rules below can only
            // switch it off.
            var isEnabled = _logger.IsEnabled(LogLevel.Information);
            try
            {
                var path = contextRequest?.Path.Value?.ToLowerInvariantLocal() ?? string.Empty;
                // Fixed download, upload, attachment, link and avatar endpoints are never logged,
                // and WebDAV is logged only for non-PUT methods. Any other path containing
                // "download", "getavatar" or "upload" is skipped, e.g.
                // "/api/v1/files/uploadchunk".
                switch (path)
                {
                    case "/api/v1/project/attachment":
                    case "/api/v1/documents/download":
                    case "/api/v1/files/download":
                    case "/api/v1/usertask/download":
                    case "/api/v1/link":
                    case "/api/v1/link/ds":
                    case "/api/v2/profile/uploadavatar":
                        isEnabled = false;
                        break;
                    case "/api/v1/webdav":
                        if (contextRequest.Method == "PUT") isEnabled = false;
                        break;
                    default:
                        if (path.Contains("download"))
                            isEnabled = false;
                        else if (path.Contains("getavatar"))
                            isEnabled = false;
                        else if (path.Contains("upload"))
                            isEnabled = false;
                        break;
                }

                if (isEnabled)
                {
                    //Replace the Response Body with a custom MemoryStream
                    var response = context.Response;
                    // The original client stream is kept so it can be restored in finally;
                    // downstream writes land in the MemoryStream until then.
                    originalResponseBody = response.Body;
                    newResponseBody = new MemoryStream();
                    response.Body = newResponseBody;
                }

                await _next.Invoke(context).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Runs even when the pipeline threw, so whatever was buffered is still
                    // forwarded to the client and logged.
                    if (isEnabled)
                    {
                        var responseBody = "file";
                        // For multipart responses the buffered body is copied back to the original
                        // stream unread, and only "file" is logged.
                        if (context.Response.ContentType == null || !context.Response.ContentType.Contains("multipart"))
                        {
                            // Rewinds because the downstream writes left the position at the end
                            // of the buffer.
                            if (newResponseBody.CanSeek)
                                newResponseBody.Seek(0, SeekOrigin.Begin);

                            // Bodies over 512 * 1024 = 524288 bytes are not read into the log, but
                            // they are still copied to the client below.
                            if (newResponseBody.Length > 512 * 1024)
                            {
                                responseBody = "to big";
                            }
                            else
                            {
                                // Response.Body is still the MemoryStream here. leaveOpen true
                                // keeps it usable for the copy that follows, and a byte order
                                // mark, if present, overrides the UTF-8 default.
                                using (var reader = new StreamReader(context.Response.Body, Encoding.UTF8, true, 1024, true))
                                    responseBody = await reader.ReadToEndAsync().ConfigureAwait(false);
                            }

                            // Rewinds again after reading so the full body is copied to the
                            // client, not only what lies past the reader's position.
                            if (newResponseBody.CanSeek)
                                newResponseBody.Seek(0, SeekOrigin.Begin);

                            await newResponseBody.CopyToAsync(originalResponseBody).ConfigureAwait(false);
                        }
                        else
                        {
                            newResponseBody.Seek(0, SeekOrigin.Begin);
                            await newResponseBody.CopyToAsync(originalResponseBody).ConfigureAwait(false);
                        }

                        var requestPath = contextRequest.Path.Value;

                        // Any response text containing "Password" or "password" is replaced as a
                        // whole by "Secure"; only these two spellings are checked.
                        if (responseBody.Contains("Password") || responseBody.Contains("password"))
                        {
                            responseBody = "Secure";
                        }

                        var message =
                            $"{GetDetails(context)};{Environment.NewLine}Response:{responseBody}";

                        // Messages longer than 5000 characters go through GetSubstringMax(5000)
                        // before logging; shorter ones are logged as they are.
                        if (message.Length > 5000)
                        {
                            _logger.LogInformation(
                                "Request {ContextRequestMethod} {PathValue} => {ResponseStatusCode}, Request:{GetSubstringMax}",
                                contextRequest.Method,
                                requestPath,
                                context.Response?.StatusCode,
                                message.GetSubstringMax(5000));
                        }
                        else
                        {
                            _logger.LogInformation(
                                "Request {ContextRequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}",
                                contextRequest.Method,
                                requestPath,
                                context.Response?.StatusCode,
                                message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while reading, copying or logging is logged instead of thrown, and
                    // the original body is still restored below.
                    _logger.LogError(
                        e,
                        "Request:{ContextRequestMethod} {PathValue};Message:{EMessage};StackTrace:{EStackTrace}",
                        contextRequest.Method,
                        contextRequest.Path.Value,
                        e.Message,
                        e.StackTrace);
                }

                // Restores the client stream whenever it was swapped, after the copy above; null
                // means logging was off and nothing was replaced.
                if (originalResponseBody != null)
                {
                    context.Response.Body = originalResponseBody;
                }
            }
        }

        /// <summary>
        /// Returns "Secure" instead of any details for the listed paths and for any path containing
        /// "/api/v2/auth" or "password". Otherwise it builds protocol, method, full URL, headers,
        /// cookie names and body into one string.
        /// </summary>
        private static string GetDetails(HttpContext context)
        {
            var request = context.Request;
            var path = request?.Path.Value?.ToLowerInvariantLocal();
            switch (path)
            {
                case "/api/v1/documents/uplaod":
                case "/api/v1/emailserver/save":
                case "/api/v1/files/uplaod":
                case "/api/v2/auth/login":
                case "/api/v2/auth/register":
                case "/api/v1/email/saveuseremail":
                case "/api/v1/email/saveemail":
                case "/api/v1/email/checkexistsemail":
                case "/api/v1/email/saveexistsuseremail":
                case "/api/v1/email/changepassword":
                case "/api/v1/email/linkusertoemail":
                case "/api/v2/auth/checkcodewithsetpasswordbyuser":
                case "/api/v2/customer/settings":
                case "/api/v2/userprofile":
                    return "Secure";
                default:
                    if (path != null && path.Contains("/api/v2/auth"))
                        return "Secure";

                    if (path != null && path.Contains("password"))
                        return "Secure";

                    break;
            }

            var fullUrl = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value}";

            var headers = new StringBuilder();
            foreach (var (key, value) in request.Headers)
            {
                var headerValue = value.ToString();
                // Authorization values are masked, keeping only a "Basic" marker when the value
                // contains basic. For example, "Basic <credentials>" logs as "Basic encrypted",
                // and any other scheme logs as "encrypted".
                if (key.ToLowerInvariantLocal() == "authorization" && headerValue.ToLowerInvariantLocal().Contains("basic"))
                {
                    headerValue = "Basic encrypted";
                }
                else if (key.ToLowerInvariantLocal() == "authorization")
                {
                    headerValue = "encrypted";
                }
                else if (key.ToLowerInvariantLocal() == "cookie")
                {
                    headerValue = "encrypted";
                }

                headers.Append($"{key}: {headerValue}\n");
            }

            var cookies = new StringBuilder();
            // Only cookie names are logged; every value is written as "encrypted".
            foreach (var (key, _) in request.Cookies)
            {
                cookies.Append($"{key}: encrypted\n");
            }

            var requestBody = request.Body;
            var body = string.Empty;

            var isUploadLocal = false;

            // Paths containing "upload" leave body empty rather than reading it.
            if (path != null && path.Contains("upload"))
            {
                isUploadLocal = true;
            }

            if (!isUploadLocal)
            {
                body = GetBody(request.ContentType, requestBody);
                if (body.Contains("Password") || body.Contains("password"))
                {
                    body = "Secure";
                }
            }

            return
                $"{request.Protocol} {request.Method} {fullUrl}\n\n{headers}{Environment.NewLine}cookies:{cookies};{Environment.NewLine}body:{body}{Environment.NewLine};";
        }

        /// <summary>
        /// Returns "file" for multipart bodies or bodies over 512 * 1000 = 512000 bytes. It returns
        /// "no-body N", with N the length, when the body is empty or the read did not finish
        /// synchronously, and the text otherwise.
        /// </summary>
        private static string GetBody(string contentType, Stream requestBody)
        {
            var result = $"no-body {requestBody.Length}";

            if (requestBody.Length > 512 * 1000 || (contentType != null && contentType.Contains("multipart")))
            {
                result = "file";
                return result;
            }

            if (requestBody.Length > 0)
            {
                using (var readStream = new StreamReader(requestBody, Encoding.UTF8, false, 2222, true))
                {
                    // Rewinds before reading and again after, so the stream is left at the start
                    // for any later reader.
                    requestBody.Position = 0;
                    var readToEndTask = readStream.ReadToEndAsync();
                    // The async read is not awaited; its result is used only if it has already
                    // finished successfully, otherwise the "no-body" text is kept.
                    if (readToEndTask.IsCompletedSuccessfully)
                        result = readToEndTask.Result;

                    requestBody.Position = 0;
                }
            }

            return result;
        }
    }
}
