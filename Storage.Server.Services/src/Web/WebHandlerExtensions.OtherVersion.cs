/*
 * Static helpers that each send one HTTP request with an optional JSON body and then either
 * discard the response or return it deserialized. Every call builds a fresh handler through
 * GetHttpClientHandler and a fresh HttpClient that is disposed when the call ends. The body comes
 * from GetStringContent, and a header named by the authorization parameter carries the token. The
 * whole response body is read as a string and passed through ProcessStatus. Typed variants then
 * throw ApiException on an empty body and otherwise deserialize it with Newtonsoft.Json. All
 * methods except PostAsync block the calling thread on .Result.
 */
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Storage.Server.Services.Helpers;

namespace Storage.Server.Services.Web
{
    public static class WebHandlerExtensions
    {

        /// <summary>
        /// Builds the handler that every request method uses, so TLS protocol and certificate rules
        /// are set in this one place. Client certificates are set to Manual, and none are added
        /// here.
        /// </summary>
        public static HttpClientHandler GetHttpClientHandler()
        {
            var handler = new HttpClientHandler()
            {
                SslProtocols = SslHelpers.GetSslProtocols(),
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                     (httpRequestMessage, cert, cetChain, policyErrors) =>
                     {
                         // The server certificate is accepted only when no SslPolicyErrors flag is
                         // set. Any chain error, name mismatch or missing certificate makes the
                         // connection fail.
                         return policyErrors == SslPolicyErrors.None;
                     }
            };


            return handler;
        }


        /// <summary>
        /// Media type that GetStringContent gives to every serialized request body.
        /// </summary>
        private static readonly string AppJson = "application/json";


        /// <summary>
        /// Synchronous POST of obj as JSON. The response body is deserialized into T.
        /// </summary>
        public static T Post<T>(string url, Object obj, string token = null, string authorization = "Authorization")
        {
            var handler = GetHttpClientHandler();
            StringContent content = GetStringContent(obj);

            // The HttpClient is disposed at the end of the call, and it disposes the handler it
            // was given, so no connection is reused across calls.
            using (var client = new HttpClient(handler))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Post,
                    Content = content
                };

                // The token becomes the entire header value. Any scheme prefix such as "Bearer "
                // must already be included by the caller. An empty string still adds the header.
                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }


                // Blocking on .Result wraps transport failures and timeouts in an
                // AggregateException instead of surfacing them directly.
                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;


                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var statusResult = httpResponseMessage.StatusCode;

                // ProcessStatus runs before the empty-body check, so the listed error statuses
                // throw with the response text in the message first.
                ProcessStatus(url, statusResult, httpResponseMessage, returnContent);
                // An empty body throws even when the status was 200. The message includes the
                // serialized request object.
                if (string.IsNullOrEmpty(returnContent))
                {
                    throw new ApiException(ApiStatusCode.BadRequest,
                        $"Can post {url} content {JsonConvert.SerializeObject(obj)}");
                }

                // Bodies from 400 and 401 responses also reach this line and are deserialized as
                // T. Callers must tell those apart from success using the fields of T.
                return JsonConvert.DeserializeObject<T>(returnContent);
            }
        }

        /// <summary>
        /// Maps status codes to exceptions. 200, 400 and 401 return normally. 403, 404, 409 and 500
        /// throw ApiException with the original status. Every other code falls through silently: a
        /// 503 is not thrown here, and a 204 with an empty body reaches the caller's empty-body
        /// check and becomes an ApiException with BadRequest instead.
        /// </summary>
        private static void ProcessStatus(string url, HttpStatusCode statusCode, HttpResponseMessage httpResponseMessage, string json)
        {
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    return;
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.InternalServerError:
                    throw new ApiException(statusCode, $"url:{url};{httpResponseMessage.ReasonPhrase};{json}");
            }
        }

        /// <summary>
        /// Asynchronous version of Post&lt;T&gt; with the same status and empty-body rules.
        /// ConfigureAwait(false) stops continuations from resuming on a captured context, and
        /// exceptions propagate unwrapped instead of inside an AggregateException.
        /// </summary>
        public static async Task<T> PostAsync<T>(string url, Object obj, string token = null, string authorization = "Authorization")
        {
            var handler = GetHttpClientHandler();
            StringContent content = GetStringContent(obj);

            // The using declaration disposes the client and its handler only after
            // deserialization, when the method returns.
            using var client = new HttpClient(handler);

            var httpRequestMessage = new HttpRequestMessage()
            {
                RequestUri = new Uri(url),
                Method = HttpMethod.Post,
                Content = content
            };

            if (token != null)
            {
                httpRequestMessage.Headers.Add(authorization, token);
            }

            var httpResponseMessage = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);
            var returnContent = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var statusCode = httpResponseMessage.StatusCode;
            ProcessStatus(url, statusCode, httpResponseMessage, returnContent);

            if (string.IsNullOrEmpty(returnContent))
            {
                throw new ApiException(ApiStatusCode.BadRequest,
                    $"Can post {url} content {JsonConvert.SerializeObject(obj)}");
            }

            return JsonConvert.DeserializeObject<T>(returnContent);
        }

        /// <summary>
        /// POST that returns nothing. Only ProcessStatus can raise an ApiException, so an empty or
        /// unreadable body does not fail here.
        /// </summary>
        public static void Post(string url, Object obj, string token = null, string authorization = "Authorization")
        {
            StringContent content = GetStringContent(obj);

            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Post,
                    Content = content
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }


                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                // The body is still read so that ProcessStatus can include it in its exception
                // message.
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;
                ProcessStatus(url, status, httpResponseMessage, returnContent);
            }
        }

        /// <summary>
        /// GET with no request content whose response is discarded after the status check.
        /// </summary>
        public static void Get(string url, string token = null, string authorization = "Authorization")
        {
            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Get
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }


                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;

                ProcessStatus(url, status, httpResponseMessage, returnContent);

            }
        }

        /// <summary>
        /// GET whose body is deserialized into T. An empty body throws even when the status is 200.
        /// </summary>
        public static T Get<T>(string url, string token = null, string authorization = "Authorization")
        {
            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Get
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }

                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;

                ProcessStatus(url, status, httpResponseMessage, returnContent);
                if (string.IsNullOrEmpty(returnContent))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Empty response from {url} ({(int)httpResponseMessage.StatusCode} {httpResponseMessage.ReasonPhrase})");
                }

                return JsonConvert.DeserializeObject<T>(returnContent);
            }
        }

        /// <summary>
        /// PUT with an optional body. The response body must be non-empty and is deserialized into
        /// T.
        /// </summary>
        public static T Put<T>(string url, Object obj = null, string token = null, string authorization = "Authorization")
        {
            // A null obj yields null content, so the PUT is sent with no body and no Content-Type.
            StringContent content = GetStringContent(obj);

            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Put,
                    Content = content
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }

                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;


                ProcessStatus(url, status, httpResponseMessage, returnContent);



                if (string.IsNullOrEmpty(returnContent))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Empty response from {url} ({(int)httpResponseMessage.StatusCode} {httpResponseMessage.ReasonPhrase})");
                }

                return JsonConvert.DeserializeObject<T>(returnContent);

            }
        }

        /// <summary>
        /// PUT whose response is only checked by ProcessStatus and never deserialized.
        /// </summary>
        public static void Put(string url, Object obj = null, string token = null, string authorization = "Authorization")
        {
            var handler = GetHttpClientHandler();

            StringContent content = GetStringContent(obj);

            using (var client = new HttpClient(handler))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Put,
                    Content = content
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }

                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;


                ProcessStatus(url, status, httpResponseMessage, returnContent);


            }
        }


        /// <summary>
        /// DELETE that may carry a JSON body when obj is given. The response is deserialized into T
        /// under the same empty-body rule as Get&lt;T&gt;.
        /// </summary>
        public static T Delete<T>(string url, Object obj = null, string token = null, string authorization = "Authorization")
        {

            StringContent content = GetStringContent(obj);

            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Delete,
                    Content = content
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }

                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;

                ProcessStatus(url, status, httpResponseMessage, returnContent);

                if (string.IsNullOrEmpty(returnContent))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Empty response from {url} ({(int)httpResponseMessage.StatusCode} {httpResponseMessage.ReasonPhrase})");
                }

                return JsonConvert.DeserializeObject<T>(returnContent);

            }
        }

        /// <summary>
        /// DELETE whose response is only checked by ProcessStatus.
        /// </summary>
        public static void Delete(string url, Object obj = null, string token = null, string authorization = "Authorization")
        {
            StringContent content = GetStringContent(obj);

            using (var client = new HttpClient(GetHttpClientHandler()))
            {
                var httpRequestMessage = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Delete,
                    Content = content
                };

                if (token != null)
                {
                    httpRequestMessage.Headers.Add(authorization, token);
                }
                
                var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;
                var returnContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                var status = httpResponseMessage.StatusCode;

                ProcessStatus(url, status, httpResponseMessage, returnContent);

            }
        }

        /// <summary>
        /// Serializes obj with the default Newtonsoft.Json settings into UTF-8 text labelled
        /// application/json. Returns null when obj is null, and each caller puts that null directly
        /// into the request's Content.
        /// </summary>
        private static StringContent GetStringContent(object obj)
        {
            StringContent content = null;
            if (obj != null)
            {
                content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, AppJson);
            }

            return content;
        }


    }
}
