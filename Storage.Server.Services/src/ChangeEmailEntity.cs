/*
 * Carries a user id, an old and a new email, a server name, an integer type and three flags as
 * plain properties. Each is read from and written to JSON under the camelCase name in its
 * JsonProperty attribute, and the class has no logic of its own.
 */
using Newtonsoft.Json;

namespace Storage.Server.Services
{
    /// <summary>
    /// Change email request
    /// </summary>
    public sealed class ChangeEmailEntity
    {
        [JsonProperty("userId")]
        public long UserId { get; set; }

        [JsonProperty("oldEmail")]
        public string OldEmail { get; set; }

        [JsonProperty("newEmail")]
        public string NewEmail { get; set; }

        [JsonProperty("urlServerName")]
        public string UrlServerName { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("checkConfirmRequests")]
        public bool CheckConfirmRequests { get; set; }

        [JsonProperty("skipCheckExists")]
        public bool SkipCheckExists { get; set; }

        [JsonProperty("isAdmin")]
        public bool IsAdmin { get; set; }
    }
}
