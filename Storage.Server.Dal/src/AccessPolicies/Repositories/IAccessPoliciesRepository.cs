/*
 * Declares storage for access policies and their members, with a single upsert for writes, lookups
 * by id, customer or all, and deletes.
 */
using Storage.Server.Contracts;
using Storage.Server.Dal.AccessPolicies.Models;
using System.Collections.Generic;

namespace Storage.Server.Dal.AccessPolicies.Repositories
{
    public interface IAccessPoliciesRepository
    {
        AccessPolicy UpsertPolicy(AccessPolicy policy);

        ICollection<AccessPolicy> GetAllPolicies();

        AccessPolicy GetPolicyById(long id);

        ICollection<AccessPolicy> GetPoliciesByCustomerId(long customerId);

        void DeletePolicy(long id);

        ICollection<AccessPolicyMember> GetMembers(long policyId);

        void AddMembers(IEnumerable<AccessPolicyMember> members);

        void DeleteMembers(long policyId);

        /// <summary>
        /// Removes only the given entity ids of one entity type from the policy, unlike the
        /// overload above.
        /// </summary>
        void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType);
    }
}
