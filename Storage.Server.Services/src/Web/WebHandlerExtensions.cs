/*
 * Sends JSON requests over HTTP with POST, GET, PUT or DELETE and turns the responses into objects
 * or exceptions. Each public method builds a fresh handler, a new HttpClient that is disposed on
 * return, and a request whose body comes from GetStringContent. After sending, ProcessStatus
 * throws ApiException for a fixed set of status codes. The typed methods then reject an empty body
 * and deserialize the rest into T. MaskToken keeps the token out of exception messages.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Helpers;

// ReSharper disable PossiblyMistakenUseOfCancellationToken
// ReSharper disable UnusedMethodReturnValue.Global
namespace Storage.Server.Services.Web
{
    public static class WebHandlerExtensions
    {
        /// <summary>
        /// Used by GetStringContent; together with Encoding.UTF8 the header is sent as
        /// application/json; charset=utf-8.
        /// </summary>
        private static readonly string AppJson = "application/json";

        /// <summary>
        /// Builds a new handler on every call, with protocols taken from SslHelpers. Manual means
        /// client certificates come only from the handler's ClientCertificates collection, which
        /// nothing here fills.
        /// </summary>
        public static HttpClientHandler GetHttpClientHandler()
        {
            var httpClientHandler = new HttpClientHandler
            {
                SslProtocols = SslHelpers.GetSslProtocols(),
                ClientCertificateOptions = ClientCertificateOption.Manual
            };
            return httpClientHandler;
        }

        /// <summary>
        /// Blocking POST that returns the body deserialized into T. The order is send, read the
        /// body, check the status, reject an empty body, then deserialize; a body of null yields
        /// default(T). Because .Result is used, a failure in SendAsync arrives wrapped in
        /// AggregateException.
        /// </summary>
        public static T Post<T>(string url, object obj, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            // The client takes over the handler, so disposing the client at method end also
            // disposes the handler and its connections; nothing is reused across calls.
            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Post,
                Content = stringContent
            };
            // A null token adds no header. A non-null token is sent verbatim under the given
            // header name, so any scheme prefix must already be part of it.
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            var statusCode = httpResponseMessage.StatusCode;
            // This runs before the empty-body check, so a 404 with an empty body throws with
            // NotFound rather than with the BadRequest below.
            ProcessStatus(url, statusCode, httpResponseMessage, json);
            // Reached when ProcessStatus lets a status through with no body, e.g. 204. The message
            // holds the URL, *** in place of the token, and the request object serialized again.
            if (string.IsNullOrEmpty(json))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Can post {url} with token; {MaskToken(token)} content {JsonConvert.SerializeObject(obj)}");
            }

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// The body was read before this call so that it can be quoted in the exception message.
        /// </summary>
        private static void ProcessStatus(string url, System.Net.HttpStatusCode statusCode, HttpResponseMessage httpResponseMessage, string json)
        {
            // Only the six listed codes throw. Any other status, such as 201, 204, 502 or 503,
            // falls through, and the caller goes on to use the body.
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    break;
                case System.Net.HttpStatusCode.Forbidden:
                case System.Net.HttpStatusCode.NotFound:
                case System.Net.HttpStatusCode.Unauthorized:
                case System.Net.HttpStatusCode.BadRequest:
                case System.Net.HttpStatusCode.Conflict:
                case System.Net.HttpStatusCode.InternalServerError:
                    // The message has the form url:<url>;<reason phrase>;<body>, e.g.
                    // url:<url>;Not Found;{"error":"x"}; it never includes the token.
                    throw new ApiException(statusCode, $"url:{url};{httpResponseMessage.ReasonPhrase};{json}");
            }
        }

        /// <summary>
        /// Follows the same steps as Post&lt;T&gt; without blocking. ConfigureAwait(false) lets
        /// both continuations run off the caller's context, and exceptions surface unwrapped.
        /// </summary>
        public static async Task<T> PostAsync<T>(string url, object obj, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Post,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = await client.SendAsync(httpRequest).ConfigureAwait(false);
            var json = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
            if (string.IsNullOrEmpty(json))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Can post {url} with token; {MaskToken(token)} content {JsonConvert.SerializeObject(obj)}");
            }

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Reads the body only so that ProcessStatus can quote it; an empty body is accepted and
        /// nothing is returned.
        /// </summary>
        public static void Post(string url, object obj, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();

            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Post,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;
            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
        }

        /// <summary>
        /// Sends no body, and its only effect is the status check, so it throws only where
        /// ProcessStatus does.
        /// </summary>
        public static void Get(string url, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage { RequestUri = new(url), Method = HttpMethod.Get };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;
            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
        }

        /// <summary>
        /// Unlike the other typed methods, this one checks for an empty body before ProcessStatus
        /// runs.
        /// </summary>
        public static T Get<T>(string url, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage { RequestUri = new(url), Method = HttpMethod.Get };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            // Because of this order, a 401 with an empty body throws with BadRequest and a "Can
            // post" message. A 401 that has a body still throws with Unauthorized below.
            if (string.IsNullOrEmpty(json))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Can post " + url + " with token " + MaskToken(token));
            }

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// obj defaults to null, and then the PUT goes out with no body. Unlike Post&lt;T&gt;, the
        /// empty-body message leaves out the request object.
        /// </summary>
        public static T Put<T>(string url, object obj = null, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Put,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
            // As in Post<T>, a status that passes the check but has no body, such as 204, ends in
            // an exception here.
            if (string.IsNullOrEmpty(json))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Can post {url} with token {MaskToken(token)}");
            }

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Keeps only the status check; an empty response body is accepted.
        /// </summary>
        public static void Put(string url, object obj = null, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Put,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
        }

        /// <summary>
        /// A non-null obj is sent as a JSON body, which HttpRequestMessage allows on DELETE.
        /// </summary>
        public static T Delete<T>(string url, object obj = null, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Delete,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
            if (string.IsNullOrEmpty(json))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Can post " + url + " with token " + MaskToken(token));
            }

            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Only the status check runs here; an empty body is accepted.
        /// </summary>
        public static void Delete(string url, object obj = null, string token = null, string authorization = "Authorization")
        {
            var httpClientHandler = GetHttpClientHandler();
            var stringContent = GetStringContent(obj);

            using var client = new HttpClient(httpClientHandler);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new(url),
                Method = HttpMethod.Delete,
                Content = stringContent
            };
            if (token != null)
            {
                httpRequest.Headers.Add(authorization, token);
            }

            var httpResponseMessage = client.SendAsync(httpRequest).Result;
            var json = httpResponseMessage.Content.ReadAsStringAsync().Result;

            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, json);
        }

        /// <summary>
        /// A null obj gives null content, so the request has no body and no Content-Type. Otherwise
        /// the object is serialized with default Newtonsoft settings, e.g. new { id = 5 } becomes
        /// {"id":5}.
        /// </summary>
        private static StringContent GetStringContent(object obj)
        {
            StringContent stringContent = null;
            if (obj != null)
            {
                stringContent = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, AppJson);
            }
            return stringContent;
        }

        /// <summary>
        /// Null stays null and interpolates as nothing. Any non-null token becomes ***, so its
        /// value never reaches exception text.
        /// </summary>
        private static string MaskToken(string token)
        {
            return token == null ? null : "***";
        }
    }
}
