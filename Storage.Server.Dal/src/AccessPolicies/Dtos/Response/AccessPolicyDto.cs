/*
 * Maps stored access policies into response objects that carry the deserialized rules.
 */
using Storage.Server.Dal.AccessPolicies.Models;

namespace Storage.Server.Dal.AccessPolicies.Dtos.Response
{
    public sealed class AccessPolicyDto
    {
        public long Id { get; set; }

        public string Name { get; set; } = null!;

        public string Description { get; set; } = null!;

        public long CustomerId { get; set; }

        public AccessPolicyRules AccessPolicyRules { get; set; } = null!;

        /// <summary>
        /// A null policy gives null; the ! only hides the nullable warning, so null rules JSON
        /// still yields null AccessPolicyRules.
        /// </summary>
        public static AccessPolicyDto? Map(AccessPolicy policy)
            => (policy is null) ? null : new AccessPolicyDto
            {
                Id = policy.Id,
                Name = policy.Name,
                Description = policy.Description,
                CustomerId = policy.CustomerId,
                AccessPolicyRules = policy.AccessPolicyRules!,
            };

        /// <summary>
        /// A null sequence gives an empty list; a null element becomes a null entry.
        /// </summary>
        public static List<AccessPolicyDto> MapList(IEnumerable<AccessPolicy>? policies)
            => policies?.Select(Map).ToList() ?? [];
    }
}
