/*
 * Sends one synchronous HTTP request through WebRequest and returns the response body as a string.
 * Optional headers, a content type and a UTF-8 body are applied before sending. Error responses
 * with a textual content type are turned into an InvalidOperationException that carries the
 * server's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Storage.Server.Services.Impl.Helpers.EVBERA.FederatedLogin.Helpers
{
    public class RequestHelper
    {
        /// <summary>
        /// timeout is in milliseconds, so the default of 300 * 1000 allows five minutes.
        /// </summary>
        public static string PerformRequest(string uri, string contentType = "", string method = "GET", string body = "", Dictionary<string, string> headers = null, int timeout = 300 * 1000)
        {
            if (string.IsNullOrEmpty(uri))
            {
                // An empty string is rejected here too, with the same exception type as null.
                throw new ArgumentNullException("uri");
            }

            var httpRequest = WebRequest.Create(uri);
            httpRequest.Method = method;
            httpRequest.Timeout = timeout;

            if (headers != null)
            {
                foreach (var h in headers.Keys)
                {
                    httpRequest.Headers.Add(h, headers[h]);
                }
            }

            if (!string.IsNullOrEmpty(contentType))
            {
                httpRequest.ContentType = contentType;
            }

            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            // The body is written only for non-GET methods with non-empty text. ContentLength must
            // be set before GetRequestStream opens the upload.
            if ((httpRequest.Method != "GET" && bytes.Length != 0))
            {
                httpRequest.ContentLength = bytes.Length;
                using (var s = httpRequest.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
            }

            try
            {
                using (var response = httpRequest.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            // A missing response stream yields null rather than an empty string.
                            return null;
                        }

                        using (var reader = new StreamReader(responseStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                var resp = e?.Response;
                if (resp != null)
                {
                    contentType = resp.ContentType;

                    var error = "";
                    // Only JSON, text, XML or HTML error bodies are read. For example, a 400 with
                    // application/json surfaces its body as the exception message, with the
                    // WebException kept as the inner exception.
                    if (contentType.Contains("json") ||
                        contentType.Contains("text") ||
                        contentType.Contains("xml") ||
                        contentType.Contains("html"))
                    {
                        using (var reader = new StreamReader(resp.GetResponseStream()))
                        {
                            error = reader.ReadToEnd();
                        }

                        throw new InvalidOperationException(error, e);
                    }
                }

                // Other failures, including binary error bodies or no response at all, abort the
                // request and rethrow the original WebException.
                httpRequest.Abort();
                throw;
            }
        }
    }
}
