/*
 * Wraps a remote document API over HTTP for the sync code. Login posts credentials and returns the
 * response body, and the other calls send GET requests with a caller-supplied token to the
 * directory and document endpoints. Each call builds its own handler and client, waits on the send
 * and the read, and returns the raw response without checking or parsing it. Upload and delete are
 * not implemented and throw.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Common;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Storage.Server.Services.Impl.Sync
{
    public sealed class ApiDiskService : IApiDiskService
    {
        /// <summary>
        /// Posts {login, password} as UTF-8 JSON to the v2 auth endpoint and returns the body as a
        /// string; pulling a token out of it is left to the caller.
        /// </summary>
        public string Login(string userName, string password, string apiUrl)
        {
            var handler = GetHttpClientHandler();

            var requestUrl = StringHelper.UrlCombine(apiUrl, "api/v2/auth/login");

            using (var httpClient = new HttpClient(handler))
            {
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestUrl),
                    Method = HttpMethod.Post,
                    Content = new StringContent(JsonConvert.SerializeObject(new { login = userName, password }), Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");

                // Blocks the calling thread until the response arrives, and the body is read and
                // returned even when the status code signals an error.
                var response = httpClient.SendAsync(request).Result;
                var value = response.Content.ReadAsStringAsync().Result;

                return value;
            }
        }

        /// <summary>
        /// Queries the v1 directory endpoint; a null id is interpolated as an empty string, so the
        /// URL ends in "Id=".
        /// </summary>
        public string GetDirectoryTree(long? id, string token, string apiUrl)
        {
            var handler = GetHttpClientHandler();

            var requestUrl = StringHelper.UrlCombine(apiUrl, $"api/v1/DocumentDirectory?Id={id}");

            using (var httpClient = new HttpClient(handler))
            {
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestUrl),
                    Method = HttpMethod.Get
                };

                request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
                // The token is sent verbatim as the whole Authorization value, so any scheme
                // prefix such as "Bearer " must already be part of it.
                request.Headers.Add("Authorization", token);

                var response = httpClient.SendAsync(request).Result;
                var value = response.Content.ReadAsStringAsync().Result;

                return value;
            }
        }

        /// <summary>
        /// Returns the body of the v1 documents endpoint as a stream, meant for file content rather
        /// than JSON text.
        /// </summary>
        public Stream GetFileStream(long? id, string token, string apiUrl)
        {
            var handler = GetHttpClientHandler();

            var requestUrl = StringHelper.UrlCombine(apiUrl, $"api/v1/Documents?Id={id}");

            using (var httpClient = new HttpClient(handler))
            {
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestUrl),
                    Method = HttpMethod.Get
                };
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
                request.Headers.Add("Authorization", token);

                var response = httpClient.SendAsync(request).Result;
                var value = response.Content.ReadAsStreamAsync().Result;

                return value;
            }
        }

        /// <summary>
        /// A fresh handler is made for every request and is disposed with the HttpClient that wraps
        /// it. Allowed protocols are limited to TLS 1.0 through 1.2, and Manual means no client
        /// certificate is chosen automatically.
        /// </summary>
        private static HttpClientHandler GetHttpClientHandler() =>
            new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                ClientCertificateOptions = ClientCertificateOption.Manual,
            };

        /// <summary>
        /// Sends the same request as GetDirectoryTree, to the same directory endpoint and query, so
        /// both return the same body for a given id.
        /// </summary>
        public string GetFileInfo(long? id, string token, string apiUrl)
        {
            var handler = GetHttpClientHandler();

            var requestUrl = StringHelper.UrlCombine(apiUrl, $"api/v1/DocumentDirectory?Id={id}");

            using (var httpClient = new HttpClient(handler))
            {
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestUrl),
                    Method = HttpMethod.Get
                };

                request.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
                request.Headers.Add("Authorization", token);

                var response = httpClient.SendAsync(request).Result;
                var value = response.Content.ReadAsStringAsync().Result;

                return value;
            }
        }

        /// <summary>
        /// Always throws NotSupportedException, so uploads cannot go through this service.
        /// </summary>
        public void UploadFile(long? id, Stream stream, string token, string apiUrl)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException, so deletions cannot go through this service.
        /// </summary>
        public void DeleteFile(long? id, string token, string apiUrl)
        {
            throw new NotSupportedException();
        }
    }
}
