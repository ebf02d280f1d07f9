/*
 * Carries the id and entity type that together name one member of an access policy.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.AccessPolicies.Dtos.Requests
{
    public sealed class AccessPolicyMemberRequest
    {
        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }
    }
}
