/*
 * Logs each HTTP request with its response at Information level, and tags each request with its
 * source. RequestLoggingMiddleware buffers the request body, skips download, upload and avatar
 * paths, and swaps the response stream for a MemoryStream before running the rest of the pipeline.
 * In finally it copies the captured bytes to the real stream, restores that stream and writes one
 * entry from GetDetails plus the response text. RequestSourceMiddleware reads a header and holds
 * the resulting source in IRequestSourceContext while the pipeline runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Services.McpAudit;
using System.Text;

namespace Storage.Server.Controllers.Common;

public class RequestLoggingMiddleware
{
  private readonly RequestDelegate _next;
  private readonly ILogger _logger;

  public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
  {
    _next = next;
    _logger = loggerFactory.CreateLogger<RequestLoggingMiddleware>();
  }

  public async Task Invoke(HttpContext context)
  {
    ArgumentNullException.ThrowIfNull(context);

    var contextRequest = context.Request;
    // Makes the request body seekable and re-readable, so GetDetails can still read it after the
    // controller has consumed it.
    contextRequest.EnableBuffering();

    MemoryStream newResponseBody = null;
    Stream originalResponseBody = null;

    // Logging is off entirely when Information is disabled; the path checks below only switch it
    // off, never back on.
    var isEnabled = _logger.IsEnabled(LogLevel.Information);
    try
    {
      // Exact lowercase paths that are never logged; for WebDAV only PUT is excluded, and other
      // methods on that path are still logged.
      switch (contextRequest.Path.Value?.ToLowerInvariantLocal() ?? string.Empty)
      {
        case @"/api/v1/project/attachment":
        case @"/api/v1/documents/download":
        case @"/api/v1/files/download":
        case @"/api/v1/usertask/download":
        case @"/api/v1/link":
        case @"/api/v1/link/ds":
        case @"/api/v2/profile/uploadavatar":
          isEnabled = false;
          break;

        case @"/api/v1/webdav":
          if (contextRequest.Method == "PUT")
          {
            isEnabled = false;
          }

          break;
      }

      var pathLower = contextRequest.Path.Value?.ToLowerInvariantLocal() ?? string.Empty;

      // Substring rules on top of the exact list: /api/v1/files/uploadcallback still logs, while
      // /api/v1/docs/upload, or any path containing download or getavatar, does not.
      if (pathLower.Contains("download"))
      {
        isEnabled = false;
      }

      else if (pathLower.Contains("getavatar"))
      {
        isEnabled = false;
      }

      else if (!pathLower.Contains("uploadcallback") &&
               pathLower.Contains("upload"))
      {
        isEnabled = false;
      }

      // Only logged requests get the buffer; otherwise originalResponseBody stays null, which the
      // final restore check relies on.
      if (isEnabled)
      {
        var currentResponse = context.Response;

        originalResponseBody = currentResponse.Body;
        newResponseBody = new MemoryStream ();

        currentResponse.Body = newResponseBody;
      }

      await _next(context).ConfigureAwait(false);
    }
    finally
    {
      try
      {
        // The copy back to the original stream happens here in finally, so the client still gets
        // the response when the next middleware throws; the original stream is put back for the
        // error answer that ErrorHandlingMiddleware writes then.
        if (isEnabled)
        {
          var responseBody = "file";
          // Multipart responses are copied through unread and logged as "file"; other responses
          // are read as text unless the buffer exceeds 524288 bytes, in which case only a
          // placeholder is logged.
          if (context.Response.ContentType == null || !context.Response.ContentType.Contains("multipart"))
          {
            if (newResponseBody.CanSeek)
            {
              newResponseBody.Seek(0, SeekOrigin.Begin);
            }

            if (newResponseBody.Length > 524288)
            {
              responseBody = "to big";
            }
            else
            {
              responseBody = await new StreamReader(context.Response.Body).ReadToEndAsync().ConfigureAwait(false);
            }

            if (newResponseBody.CanSeek)
            {
              // Rewinds again because reading moved the position to the end; without this, nothing
              // would be copied to the client.
              newResponseBody.Seek(0, SeekOrigin.Begin);
            }

            await newResponseBody.CopyToAsync(originalResponseBody).ConfigureAwait(false);
          }
          else
          {
            newResponseBody.Seek(0, SeekOrigin.Begin);
            await newResponseBody.CopyToAsync(originalResponseBody).ConfigureAwait(false);
          }

          context.Response.Body = originalResponseBody;

          var path = contextRequest?.Path.Value;

          // If the response contains Password or password, the whole text becomes "Secure" rather
          // than being masked in place.
          if (responseBody.Contains("Password") || responseBody.Contains("password"))
          {
            responseBody = "Secure";
          }

          var details = $"{GetDetails(context)};{Environment.NewLine}Response:{responseBody}";

          // Both branches log the same fields; details longer than 5000 characters first go
          // through StringHelper.GetSubstringMax with that limit.
          if (details.Length > 5000)
          {
            if (_logger.IsEnabled(LogLevel.Information))
            {
              _logger.LogInformation("Request {ContextRequestMethod} {PathValue} => {ResponseStatusCode}, Request:{GetSubstringMax}", contextRequest.Method, path, context.Response?.StatusCode, StringHelper.GetSubstringMax(details, 5000));
            }
          }
          else
          {
            if (_logger.IsEnabled(LogLevel.Information))
            {
              _logger.LogInformation("Request {ContextRequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}", contextRequest.Method, path, context.Response?.StatusCode, details);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Failures while copying or logging are logged here instead of propagating, so the caller
        // sees the pipeline's own result or exception.
        var path = contextRequest?.Path.Value;
        _logger.LogError(ex, "Request:{ContextRequestMethod} {PathValue};Message:{EMessage};StackTrace:{EStackTrace}", contextRequest.Method, path, ex.Message, ex.StackTrace);
      }

      // Restores the real stream even if the copy above failed before reaching its own restore;
      // this is skipped when logging was off.
      if (originalResponseBody != null)
      {
        context.Response.Body = originalResponseBody;
      }
    }
  }

  /// <summary>
  /// Builds the request part of the entry: the request line with the full URI, then headers, parsed
  /// cookies and body. Credential-related paths yield only "Secure", so nothing of those requests
  /// is logged.
  /// </summary>
  private static string GetDetails(HttpContext context)
  {
    var request = context.Request;
    var pathLower = request?.Path.Value?.ToLowerInvariantLocal();
    switch (pathLower)
    {
      case @"/api/v1/documents/uplaod":
      case @"/api/v1/emailserver/save":
      case @"/api/v1/files/uplaod":
      case @"/api/v2/auth/login":
      case @"/api/v2/auth/register":
      case @"/api/v1/email/saveuseremail":
      case @"/api/v1/email/saveemail":
      case @"/api/v1/email/checkexistsemail":
      case @"/api/v1/email/saveexistsuseremail":
      case @"/api/v1/email/changepassword":
      case @"/api/v1/email/linkusertoemail":
      case @"/api/v2/auth/checkcodewithsetpasswordbyuser":
      case @"/api/v2/customer/settings":
      case @"/api/v2/userprofile":
        return "Secure";

      default:
        // Beyond the exact list, any path under /api/v2/auth or containing password is hidden;
        // pathLower is null when the request or its path value is null.
        if (pathLower != null &&
            (pathLower.Contains("/api/v2/auth") || pathLower.Contains("password")))
        {
          return "Secure";
        }

        break;
    }
#pragma warning disable CA1307
    // Rebuilds the URI from scheme, host, path and raw query string; query values are logged as
    // sent.
    var uri = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value}";
#pragma warning restore CA1307

    var sb = new StringBuilder();
    foreach (var item in request.Headers)
    {
      var value = item.Value.ToString();
      var key = item.Key.ToLowerInvariantLocal();
      // Header names are compared lowercased, so Authorization and Cookie are matched in any
      // casing.
      if (key == "authorization")
      {
        value = RedactAuthorization(value);
      }
      else if (key == "cookie")
      {
        value = RedactCookieHeader(value);
      }

      sb.Append(CultureInfo.InvariantCulture, $"{item.Key}: {value}\n");
    }

    var cookieDetails = new StringBuilder();
    foreach (var cookie in request.Cookies)
    {
      var value = SensitiveCookies.Contains(cookie.Key) ? "***" : cookie.Value;
      cookieDetails.Append(CultureInfo.InvariantCulture, $"{cookie.Key}: {value}\n");
    }

    var requestBody = request.Body;
    var requestBodyText = string.Empty;

    var isUpload = false;
    // Bodies of any path containing upload are never read, so the body text stays empty.
    if (pathLower != null && pathLower.Contains("upload"))
    {
      isUpload = true;
    }

    if (!isUpload)
    {
      requestBodyText = GetBody(request.ContentType, requestBody);
      if (requestBodyText.Contains("Password") || requestBodyText.Contains("password"))
      {
        requestBodyText = "Secure";
      }
    }

    return $"{request.Protocol} {request.Method} {uri}\n\n{sb}{Environment.NewLine}" +
           $"cookies:{cookieDetails};{Environment.NewLine}" +
           $"body:{requestBodyText}{Environment.NewLine};";
  }

  /// <summary>
  /// Cookie names masked in both the Cookie header and the parsed cookie list, matched ignoring
  /// case.
  /// </summary>
  private static readonly HashSet<string> SensitiveCookies = new(StringComparer.OrdinalIgnoreCase)
  {
    "AuthToken", "evbera_auth_key", "AuthSchoolToken", "access_token", "session-cookie"
  };

  /// <summary>
  /// Masks the values of sensitive cookies while keeping order and spacing, e.g. "a=1;
  /// AuthToken=xyz" becomes "a=1; AuthToken=***". Segments with no name before '=' are kept as they
  /// are, and null or empty input is returned unchanged.
  /// </summary>
  private static string RedactCookieHeader(string cookieHeader)
  {
    if (string.IsNullOrEmpty(cookieHeader)) return cookieHeader;
    var parts = cookieHeader.Split(';');
    for (var i = 0; i < parts.Length; i++)
    {
      var eqIdx = parts[i].IndexOf('=');
      if (eqIdx <= 0) continue;
      var name = parts[i].Substring(0, eqIdx).Trim();
      if (SensitiveCookies.Contains(name))
      {
        parts[i] = parts[i].Substring(0, eqIdx + 1) + "***";
      }
    }
    return string.Join(";", parts);
  }

  /// <summary>
  /// Keeps only the scheme: "Bearer abc" becomes "Bearer ***", while a value with no space, or one
  /// starting with a space, becomes "***".
  /// </summary>
  private static string RedactAuthorization(string value)
  {
    if (string.IsNullOrEmpty(value)) return value;

    var sep = value.IndexOf(' ');
    if (sep <= 0) return "***";
    var scheme = sep > 0 ? value.Substring(0, sep) : value;
    return scheme + " ***";
  }

  private static string GetBody(string contentType, Stream requestBody)
  {
    if (requestBody is null || !requestBody.CanRead || !requestBody.CanSeek)
    {
      return "no-body (unavailable)";
    }

    try
    {
      return ReadBody(contentType, requestBody);
    }
    catch (ObjectDisposedException)
    {
      return "no-body (closed)";
    }
  }

  /// <summary>
  /// Defaults to "no-body &lt;length&gt;", e.g. "no-body 0" for an empty body; bodies over 512000
  /// bytes, or multipart ones, give "file".
  /// </summary>
  private static string ReadBody(string contentType, Stream requestBody)
  {
    var result = "no-body " + requestBody.Length;
    if (requestBody.Length > 512000 || (contentType != null && contentType.Contains("multipart")))
    {
      result = "file";
    }
    else
    {
      if (requestBody.Length > 0)
      {
        // The reader is opened with leaveOpen set, so disposing it does not close the request
        // stream.
        using (var reader = new StreamReader(requestBody, Encoding.UTF8, false, 2222, true))
        {
          requestBody.Position = 0;

          // The text is used only if the read task has already completed successfully when
          // checked; otherwise the length placeholder stays.
          var text = reader.ReadToEndAsync();
          if (text.IsCompletedSuccessfully)
          {
            result = text.Result;
          }

          requestBody.Position = 0;
        }
      }
    }

    return result;
  }
}

public sealed class RequestSourceMiddleware
{
  private readonly RequestDelegate _next;

  public RequestSourceMiddleware(RequestDelegate next)
  {
    _next = next;
  }

  public async Task Invoke(HttpContext context, IRequestSourceContext requestSourceContext)
  {
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(requestSourceContext);

    // The value returned by Use is disposed once the rest of the pipeline finishes or throws.
    using (requestSourceContext.Use(GetSource(context.Request)))
    {
      await _next(context).ConfigureAwait(false);
    }
  }

  private static RequestSource GetSource(HttpRequest request)
  {
    // Only the header value MCP, in any casing, gives Mcp; a missing or different value gives
    // Unknown.
    return request.Headers.TryGetValue("X-Request-Source", out var source) && string.Equals(source.ToString(), "MCP", StringComparison.OrdinalIgnoreCase)
      ? RequestSource.Mcp
      : RequestSource.Unknown;
  }
}
