/*
 * Manages access policies and their members through a repository, keeping three in-memory caches
 * in step with every write. Reads check a cache first and fill it on a miss. Writes go to the
 * repository first and then refresh or evict the affected entries, keyed by policy id for single
 * policies and member lists and by customer id for per-customer lists. Policy updates merge the
 * incoming fields into the stored record before validating and saving, and the overload with
 * members then replaces Role and User members separately. Validation failures surface as
 * ApiException with BadRequest status.
 */
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.AccessPolicies.Models;
using Storage.Server.Dal.AccessPolicies.Repositories;
using Storage.Server.Dal.AccessPolicies.Services;

namespace Storage.Server.Services.Impl.AccessPolicies;

public sealed class AccessPoliciesService : IAccessPoliciesService
{
    /// <summary>
    /// Passed as the lifetime to all three caches below, so every cache uses the same value of 300.
    /// </summary>
    private const int CacheLifetimeSeconds = 300;
    private readonly IAccessPoliciesRepository _accessPoliciesRepository;
    private readonly Cache<long, AccessPolicy> _policyCache;
    /// <summary>
    /// Keyed by customer id; writes evict it rather than update it, so the next
    /// GetPoliciesByCustomerId rebuilds the list from the repository.
    /// </summary>
    private readonly Cache<long, List<AccessPolicy>> _customerPoliciesCache;
    /// <summary>
    /// Keyed by policy id; every member write evicts the policy ids it touched.
    /// </summary>
    private readonly Cache<long, List<AccessPolicyMember>> _membersCache;

    public AccessPoliciesService(IAccessPoliciesRepository accessPoliciesRepository)
    {
        _accessPoliciesRepository = accessPoliciesRepository;
        _policyCache = new Cache<long, AccessPolicy>(CacheLifetimeSeconds);
        _customerPoliciesCache = new Cache<long, List<AccessPolicy>>(CacheLifetimeSeconds);
        _membersCache = new Cache<long, List<AccessPolicyMember>>(CacheLifetimeSeconds);
    }

    public AccessPolicy AddPolicy(AccessPolicy policy)
    {
        ValidatePolicy(policy);
        EnsureRulesJson(policy);

        var result = _accessPoliciesRepository.UpsertPolicy(policy);

        // The customer's list is evicted rather than patched, while the single-policy entry is
        // overwritten with the stored result returned by the upsert.
        _customerPoliciesCache.Delete(result.CustomerId);
        _policyCache.SetValue(result.Id, result);

        return result;
    }

    public AccessPolicy UpdatePolicy(AccessPolicy policy)
    {
        if (policy == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51027, "Policy must not be null.");
        }

        ValidatePolicyId(policy.Id);

        var existed = _accessPoliciesRepository.GetPolicyById(policy.Id);
        if (existed == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51001, $"Access policy with id \"{policy.Id}\" not found.");
        }

        // Merge rules: a blank name, a CustomerId of 0, and a null description or null rules keep
        // the stored values. For example, sending Name "" and CustomerId 0 with a new Description
        // changes only the description. A negative CustomerId is not 0, so it is copied and then
        // rejected by ValidatePolicy.
        existed.Name = string.IsNullOrWhiteSpace(policy.Name) ? existed.Name : policy.Name;
        existed.CustomerId = policy.CustomerId == 0 ? existed.CustomerId : policy.CustomerId;
        existed.Description = policy.Description ?? existed.Description;
        existed.AccessPolicyRules = policy.AccessPolicyRules ?? existed.AccessPolicyRules;

        // Validation runs on the merged record, so a partial request passes as long as the stored
        // values it keeps are valid.
        ValidatePolicy(existed);
        EnsureRulesJson(existed);

        var result = _accessPoliciesRepository.UpsertPolicy(existed);

        _customerPoliciesCache.Delete(result.CustomerId);
        _policyCache.SetValue(result.Id, result);

        return result;
    }

    /// <summary>
    /// Member replacement is per entity type. Role or User members are replaced only when the
    /// request contains at least one of that type, and the other type is left untouched.
    /// </summary>
    public AccessPolicy UpdatePolicy(AccessPolicy policy, ICollection<AccessPolicyMember> members)
    {
        // A null policy throws inside this call, before policy.Id is read below.
        var result = UpdatePolicy(policy);

        // Null or empty members leave membership unchanged, so only the policy fields are updated.
        if (members != null && members.Count != 0)
        {
            // All members are checked before any deletion, so one invalid member stops the call
            // before any member is written.
            ValidateMembers(members);
            // Role runs first and evicts the members cache, so the User pass reads a fresh list
            // from the repository.
            UpdateMembersByType(policy.Id, members, EntityTypes.Role);
            UpdateMembersByType(policy.Id, members, EntityTypes.User);
        }

        return result;
    }

    public ICollection<AccessPolicy> GetAllPolicies()
    {
        // A null repository result becomes an empty list. Only the single-policy cache is filled
        // here; the per-customer cache is left as it is.
        var policies = _accessPoliciesRepository.GetAllPolicies()?.ToList() ?? [];

        foreach (var policy in policies)
        {
            _policyCache.SetValue(policy.Id, policy);
        }

        return policies;
    }

    public AccessPolicy GetPolicyById(long id)
    {
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Policy id must be filled.");
        }

        // A cached null counts as a miss and falls through to the repository.
        if (_policyCache.TryGetValue(id, out var cachedPolicy) && cachedPolicy != null)
        {
            return cachedPolicy;
        }

        var policy = _accessPoliciesRepository.GetPolicyById(id);
        if (policy == null)
        {
            // A missing id yields NotFound here, while UpdatePolicy and DeletePolicy report
            // BadRequest with the same code 51001.
            throw new ApiException(ApiStatusCode.NotFound, 51001, $"Access policy with id \"{id}\" not found.");
        }

        _policyCache.SetValue(id, policy);
        return policy;
    }

    public ICollection<AccessPolicy> GetPoliciesByCustomerId(long customerId)
    {
        if (customerId < 1)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51027, "Param \"customerId\" can not be be less then 1.");
        }

        if (_customerPoliciesCache.TryGetValue(customerId, out var cachedPolicies) && cachedPolicies != null)
        {
            return cachedPolicies;
        }

        var policies = _accessPoliciesRepository.GetPoliciesByCustomerId(customerId)?.ToList() ?? [];

        // Empty lists are cached too. An empty list is not null, so later calls return it from the
        // cache without reading the repository.
        _customerPoliciesCache.SetValue(customerId, policies);

        foreach (var policy in policies)
        {
            _policyCache.SetValue(policy.Id, policy);
        }

        return policies;
    }

    public void DeletePolicy(long id)
    {
        ValidatePolicyId(id);

        // The policy is loaded first because its CustomerId is needed to evict that customer's
        // cached list after deletion.
        var policy = _accessPoliciesRepository.GetPolicyById(id);
        if (policy == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51001);
        }

        _accessPoliciesRepository.DeletePolicy(id);
        _policyCache.Delete(policy.Id);
        _customerPoliciesCache.Delete(policy.CustomerId);
    }

    public void AddMembers(IEnumerable<AccessPolicyMember> members)
    {
        var memberList = members?.ToList();
        if (memberList == null || memberList.Count == 0)
        {
            return;
        }

        ValidateMembers(memberList);
        _accessPoliciesRepository.AddMembers(memberList);

        // Grouping by PolicyId yields each distinct policy id once. For example, members for
        // policies 5, 5 and 7 evict 5 and 7.
        var policyIds = memberList
            .GroupBy(member => member.PolicyId)
            .Select(policy => policy.Key);

        foreach (var policyId in policyIds)
        {
            _membersCache.Delete(policyId);
        }
    }

    public ICollection<AccessPolicyMember> GetMembers(long policyId)
    {
        ValidatePolicyId(policyId);

        if (_membersCache.TryGetValue(policyId, out var cachedMembers) && cachedMembers != null)
        {
            return cachedMembers;
        }

        var members = _accessPoliciesRepository.GetMembers(policyId)?.ToList() ?? [];

        _membersCache.SetValue(policyId, members);

        return members;
    }

    public void DeleteMembers(long policyId)
    {
        ValidatePolicyId(policyId);

        _accessPoliciesRepository.DeleteMembers(policyId);
        _membersCache.Delete(policyId);
    }

    public void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType)
    {
        ValidatePolicyId(policyId);
        // A null id list becomes empty and is then rejected by the check below.
        entityIds = entityIds?.ToList() ?? new List<long>();
        var entityIdList = entityIds.ToList();
        if (entityIdList.Count == 0 || entityType == EntityTypes.None)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "EntityIds and EntityType must be filled.");
        }

        _accessPoliciesRepository.DeleteMembers(policyId, entityIdList, entityType);
        _membersCache.Delete(policyId);
    }

    private static void ValidatePolicy(AccessPolicy policy)
    {
        if (policy== null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012);
        }

        if (string.IsNullOrWhiteSpace(policy.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Policy name must be filled.");
        }

        if (policy.CustomerId < 1)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Policy customerId can not be less than 1.");
        }
    }

    private static void ValidatePolicyId(long id)
    {
        if (id < 1)
        {
            throw new ApiException(ApiStatusCode.BadRequest, 51012, "Policy id must be filled.");
        }
    }

    private static void ValidateMembers(IEnumerable<AccessPolicyMember> members)
    {
        foreach (var member in members)
        {
            // Ids must be at least 1 and the type must not be None. The first member that fails
            // any of these tests throws.
            if (member.PolicyId < 1 || member.EntityId < 1 || member.EntityType == EntityTypes.None)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "Member fields must be filled.");
            }
        }
    }

    private static void EnsureRulesJson(AccessPolicy policy)
    {
        // The rules are replaced with a new AccessPolicyRules instance only when the JSON text is
        // blank; otherwise the policy is left as given.
        if (string.IsNullOrWhiteSpace(policy.AccessPolicyRulesJson))
        {
            policy.AccessPolicyRules = new AccessPolicyRules();
        }
    }

    private void UpdateMembersByType(long policyId, ICollection<AccessPolicyMember> newMembers, EntityTypes entityType) 
    {
        var requestedMembers = newMembers.Where(member => member.EntityType == entityType).ToList();
        if (!requestedMembers.FastAny())
        {
            return;
        }

        // The existing ids come from a deferred query over the list GetMembers returns, and that
        // list may come from the members cache.
        var existingMembers = GetMembers(policyId).Where(member => member.EntityType == entityType).Select(member => member.EntityId);
        
        _accessPoliciesRepository.DeleteMembers(policyId, existingMembers, entityType);
        _accessPoliciesRepository.AddMembers(requestedMembers);
        // Eviction follows the writes because GetMembers above may have cached the list as it was
        // before the replacement.
        _membersCache.Delete(policyId);
    }
}
