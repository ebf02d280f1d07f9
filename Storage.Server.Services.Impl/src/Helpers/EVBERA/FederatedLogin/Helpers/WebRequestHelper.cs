/*
 * Sends one synchronous HTTP request through WebRequest and returns the response body read as
 * text. Optional headers, content type and timeout are applied before any body is written. A
 * failure whose response carries a textual body is turned into an InvalidOperationException
 * holding that body.
 */
namespace Storage.Server.Services.Impl.Helpers.EVBERA.FederatedLogin.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

public static class WebRequestHelper
{
    public static string PerformRequest(string uri, string contentType = "", string method = "GET", string body = "", Dictionary<string, string> headers = null, int timeout = 300000)
    {
        if (string.IsNullOrEmpty(uri))
        {
            throw new ArgumentNullException(nameof(uri));
        }

        var request = WebRequest.Create(uri);
        request.Method = method;
        // WebRequest.Timeout is in milliseconds, so the default 300000 is 300 seconds.
        request.Timeout = timeout;
        byte[] data;
        if (headers != null)
        {
            foreach (var key in headers.Keys)
            {
                request.Headers.Add(key, headers[key]);
            }
        }

        if (!string.IsNullOrEmpty(contentType))
        {
            request.ContentType = contentType;
        }

        // A null body counts as empty, and the body is sent only when the method is not exactly
        // "GET" (a case-sensitive comparison) and encodes to at least one UTF-8 byte.
        data = Encoding.UTF8.GetBytes(body ?? "");
        if (request.Method != "GET" && data.Length > 0)
        {
            request.ContentLength = data.Length;

            using var stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
        }

        try
        {
            using var response = request.GetResponse();
            using var stream = response.GetResponseStream();

            if (stream == null)
            {
                return null;
            }

            using var readStream = new StreamReader(stream);
            var str = readStream.ReadToEnd();

            return str;
        }
        catch (WebException e)
        {
            // For an error response with a json, text, xml or html content type, the server's body
            // becomes the exception message, so a 400 with application/json surfaces its JSON.
            // Other failures abort the request and rethrow the original exception.
            var resp = e.Response;
            if (resp != null)
            {
                contentType = resp.ContentType;
                if (contentType.Contains("json") || contentType.Contains("text") || contentType.Contains("xml") || contentType.Contains("html"))
                {
                    using var readStream = new StreamReader(resp.GetResponseStream());
                    throw new InvalidOperationException(readStream.ReadToEnd(), e);
                }
            }

            request.Abort();
            throw;
        }
    }
}
