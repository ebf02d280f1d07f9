/*
 * Links an entity of a given type to an access policy.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.AccessPolicies.Models
{
    public sealed class AccessPolicyMember
    {
        public long PolicyId { get; set; }

        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        /// <summary>
        /// Two members are equal when policy id, entity id and type all match, so hashed sets drop
        /// duplicates; don't change a member while it sits in such a set.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is not AccessPolicyMember other) return false;

            return PolicyId == other.PolicyId
                   && EntityId == other.EntityId
                   && EntityType == other.EntityType;
        }

        public override int GetHashCode() => HashCode.Combine(PolicyId, EntityId, EntityType);
    }
}
