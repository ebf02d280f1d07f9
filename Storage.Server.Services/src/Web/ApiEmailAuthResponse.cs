/*
 * Maps the "authToken" JSON field of a response onto AuthToken.
 */
using Newtonsoft.Json;

namespace Storage.Server.Services.Web
{
    public sealed class ApiEmailAuthResponse
    {
        [JsonProperty("authToken")]
        public string AuthToken { get; set; }
    }
}
