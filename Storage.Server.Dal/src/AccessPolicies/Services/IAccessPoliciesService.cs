/*
 * Declares the service operations on access policies and their members. Unlike the repository's
 * single upsert, it splits writes into AddPolicy and two UpdatePolicy overloads, and one overload
 * also takes the policy's members.
 */
using Storage.Server.Contracts;
using Storage.Server.Dal.AccessPolicies.Models;
using System.Collections.Generic;

namespace Storage.Server.Dal.AccessPolicies.Services
{
    public interface IAccessPoliciesService
    {
        AccessPolicy AddPolicy(AccessPolicy policy);

        AccessPolicy UpdatePolicy(AccessPolicy policy);

        /// <summary>
        /// This overload receives the member list together with the policy in one call.
        /// </summary>
        AccessPolicy UpdatePolicy(AccessPolicy policy, ICollection<AccessPolicyMember> members);

        ICollection<AccessPolicy> GetAllPolicies();

        AccessPolicy GetPolicyById(long id);

        ICollection<AccessPolicy> GetPoliciesByCustomerId(long customerId);

        void DeletePolicy(long id);

        ICollection<AccessPolicyMember> GetMembers(long policyId);

        void AddMembers(IEnumerable<AccessPolicyMember> members);

        void DeleteMembers(long policyId);

        void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType);
    }
}
