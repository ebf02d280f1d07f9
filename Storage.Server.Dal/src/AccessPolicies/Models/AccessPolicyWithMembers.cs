/*
 * Combines an access policy with its members, split by entity type into roles and users.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.AccessPolicies.Models
{
    public sealed class AccessPolicyWithMembers
    {
        public long Id { get; set; }

        public string Name { get; set; } = null!;

        public string Description { get; set; } = null!;

        public long CustomerId { get; set; }

        public AccessPolicyRules AccessPolicyRules { get; set; } = null!;

        public List<AccessPolicyMember> Roles { get; set; } = null!;

        public List<AccessPolicyMember> Users { get; set; } = null!;

        /// <summary>
        /// A null policy gives null, and members must be a non-null list. Each member goes into
        /// Roles or Users by EntityType alone, ignoring PolicyId, and members of other types are
        /// dropped: [Role 5, User 7, User 9] gives one role and two users.
        /// </summary>
        public static AccessPolicyWithMembers? Map(AccessPolicy policy, List<AccessPolicyMember> members)
            => (policy is null) ? null : new AccessPolicyWithMembers
            {
                Id = policy.Id,
                Name = policy.Name,
                Description = policy.Description,
                CustomerId = policy.CustomerId,
                AccessPolicyRules = policy.AccessPolicyRules!,
                Roles = members.Where(member => member.EntityType == EntityTypes.Role).ToList(),
                Users = members.Where(member => member.EntityType == EntityTypes.User).ToList(),
            };
    }
}
