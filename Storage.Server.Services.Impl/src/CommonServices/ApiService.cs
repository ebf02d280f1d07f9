/*
 * Sends JSON POST and GET calls over HttpWebRequest and returns the response body, either as raw
 * text or deserialized with Json.NET. Both verbs build the URL the same way: host and path are
 * joined with a slash unless one side already supplies it. Each request gets a 20-second timeout
 * and the optional extra headers. The generic PostData wraps the string version and treats a body
 * containing an "Errors" property as a failure. Any exception during the call reaches the caller
 * as a base Exception that carries only the original message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Storage.Server.Contracts.CommonServices;

namespace Storage.Server.Services.Impl.CommonServices
{
    /// <summary>
    /// Service for API requests
    /// </summary>
    public sealed class ApiService : IApiService
    {
        /// <summary>
        /// Retrieves result from passed url
        /// </summary>
        /// <param name="host">Base host url</param>
        /// <param name="path">Path to method</param>
        /// <param name="data">Data for target call</param>
        public string PostData(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var result = string.Empty;
            var url = $"{host}/{path}";
            if (host.EndsWith("/") || path.StartsWith("/"))
            {
                url = $"{host}{path}";
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            // All three timeouts are in milliseconds, so each is 20 seconds.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.ContinueTimeout = 20000;
            if (headers != null && headers.Any())
            {
                headers.ForEach(x =>
                {
                    req.Headers.Add(x.Key, x.Value);
                });
            }

            // With null or empty data no request is sent at all, and the method returns an empty
            // string.
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    using (var streamWriter = new StreamWriter(req.GetRequestStream()))
                    {
                        streamWriter.Write(data);
                    }

                    var resp = req?.GetResponse()?.GetResponseStream();
                    if (resp != null)
                    {
                        using (var sr = new StreamReader(resp))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Callers receive a base Exception that has the original message, so they
                    // cannot catch WebException or other specific types here.
                    throw new Exception(ex.Message);
                }
            }

            return result;
        }


        public TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var response = PostData(host, path, data, headers);
            // Any response text that contains the quoted token "Errors" returns default(TValue)
            // without deserializing, e.g. null for a reference type.
            if (response.Contains("\"Errors\""))
            {
                return default;
            }

            return JsonConvert.DeserializeObject<TValue>(response);
        }

        /// <summary>
        /// Retrieve data by api
        /// </summary>
        /// <typeparam name="TValue">Type of expected value</typeparam>
        public TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var result = default(TValue);
            var url = string.IsNullOrEmpty(data) ? $"{host}/{path}" : $"{host}/{path}/{data}";
            if (host.EndsWith("/") || path.StartsWith("/"))
            {
                url = string.IsNullOrEmpty(data) ? $"{host}{path}" : $"{host}{path}/{data}";
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.ContinueTimeout = 20000;
            if (headers != null && headers.Any())
            {
                headers.ForEach(x =>
                {
                    req.Headers.Add(x.Key, x.Value);
                });
            }

            try
            {
                var resp = req?.GetResponse()?.GetResponseStream();
                if (resp != null)
                {
                    using (var sr = new StreamReader(resp))
                    {
                        result = JsonConvert.DeserializeObject<TValue>(sr.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return result;
        }
    }
}
