/*
 * Holds an access policy whose rules are stored as JSON text.
 */
using Newtonsoft.Json;

namespace Storage.Server.Dal.AccessPolicies.Models
{
    public sealed class AccessPolicy
    {
        public long Id { get; set; }

        public string Name { get; set; } = null!;

        public string Description { get; set; } = string.Empty;

        public long CustomerId { get; set; }

        public string? AccessPolicyRulesJson { get; set; }

        /// <summary>
        /// Each get deserializes a fresh copy, so edits to it are lost unless assigned back;
        /// setting null stores the text "null", which reads back as null.
        /// </summary>
        public AccessPolicyRules? AccessPolicyRules
        {
            get => AccessPolicyRulesJson == null ? null : JsonConvert.DeserializeObject<AccessPolicyRules>(AccessPolicyRulesJson);
            set => AccessPolicyRulesJson = JsonConvert.SerializeObject(value);
        }
    }
}
