using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.CommonServices
{
    /// <summary>
    /// Service for working with external APIs (GET / POST)
    /// </summary>
    public interface IApiService
    {
        /// <summary>
        /// POST data to the external API
        /// </summary>
        /// <param name="host">The host that should handle the request</param>
        /// <param name="path">The path that should handle the request</param>
        /// <param name="data">Body payload</param>
        /// <param name="headers">Additional headers</param>
        /// <returns>Returned response</returns>
        string PostData(string host, string path, string data, List<KeyValuePair<String, String>> headers = null);

        /// <summary>
        /// POST data to the external API
        /// </summary>
        /// <param name="host">The host that should handle the request</param>
        /// <param name="path">The path that should handle the request</param>
        /// <param name="data">Body payload</param>
        /// <param name="headers">Additional headers</param>
        /// <returns>Returned response</returns>
        TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<String, String>> headers = null);

        /// <summary>
        /// GET data to the external API
        /// </summary>
        /// <param name="host">The host that should handle the request</param>
        /// <param name="path">The path that should handle the request</param>
        /// <param name="data">Body payload</param>
        /// <param name="headers">Additional headers</param>
        /// <returns>Returned response</returns>
        TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<String, String>> headers = null);
    }
}
