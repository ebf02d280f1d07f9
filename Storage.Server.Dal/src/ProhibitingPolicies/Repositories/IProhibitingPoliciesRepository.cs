/*
 * Contract for prohibiting policies, the members assigned to them and the rules they prohibit.
 * Policies are upserted and read by id, by customer or all together, and members and rules are
 * always addressed through a policy id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Repositories;

/// <summary>
/// Prohibiting policies, their members and their prohibitions.
/// </summary>
public interface IProhibitingPoliciesRepository
{
    ProhibitingPolicy UpsertPolicy(ProhibitingPolicy policy);

    ICollection<ProhibitingPolicy> GetAllPolicies();

    /// <summary>
    /// Whether another policy (not excludePolicyId) already has the name.
    /// </summary>
    bool IsPolicyNameTaken(string name, long excludePolicyId = 0L);

    ProhibitingPolicy GetPolicyById(long id);

    /// <summary>
    /// The parameter defaults to 0 when no customer is given.
    /// </summary>
    ICollection<ProhibitingPolicy> GetPolicies(long customerId = 0L);

    void DeletePolicy(long id);

    ICollection<ProhibitingPolicyMember> GetMembers(long policyId);

    void AddMembers(IEnumerable<ProhibitingPolicyMember> members);

    void DeleteMembers(long policyId);

    /// <summary>
    /// Removes only the members with the given entity ids of that one entity type.
    /// </summary>
    void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType);

    ICollection<ProhibitingPolicyRule> GetProhibitionsByPolicy(long policyId);

    ProhibitingPolicyRule UpsertProhibition(ProhibitingPolicyRule prohibition);

    ICollection<ProhibitingPolicyRule> UpsertProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions);

    ProhibitingPolicyRule DeleteProhibition(ProhibitingPolicyRule prohibition);

    ICollection<ProhibitingPolicyRule> DeleteProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions);

    /// <summary>
    /// Returns a collection of rules.
    /// </summary>
    ICollection<ProhibitingPolicyRule> DeleteAllPolicyProhibitions(long policyId);
}
