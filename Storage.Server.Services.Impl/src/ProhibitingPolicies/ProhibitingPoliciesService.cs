/*
 * Keeps prohibiting policies, their prohibition rules and their members in a repository, checking
 * every input before writing and serving reads from three in-memory caches. Reads look in a cache
 * first and, on a miss, load from the repository and store the result. Listing a customer's
 * policies also puts each policy into the per-id cache. Each write goes to the repository first
 * and then clears or refreshes the cache entries it may have made stale: the policy by id, the
 * customer's policy list, or the policy's member list. Validation always runs before the write, so
 * a rejected request leaves stored data unchanged.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Storage.Server.Dal.ProhibitingPolicies.Repositories;
using Storage.Server.Dal.ProhibitingPolicies.Services;

namespace Storage.Server.Services.Impl.ProhibitingPolicies
{
    /// <summary>
    /// Disposable because it owns the three caches, which are released in Dispose.
    /// </summary>
    public sealed class ProhibitingPoliciesService : IProhibitingPoliciesService, IDisposable
    {
        /// <summary>
        /// Passed as the lifetime of all three caches, so a cached entry that no write clears can
        /// be up to this old.
        /// </summary>
        private const int CacheLifetimeSeconds = 300;

        /// <summary>
        /// Static catalog of what can be prohibited, by module and then by action code. For each
        /// action it lists the entity types the action applies to and the parameters each type
        /// accepts.
        /// </summary>
        public static List<ProhibitingPolicyModule> Prohibitions = new List<ProhibitingPolicyModule>
{
    new ProhibitingPolicyModule
    {
        Module = Modules.Disk,
        Actions = new List<ModuleAction>
        {
            new ModuleAction
            {
                // Reading file content applies only to files and takes two checklist parameters.
                // The first allows only the Download access type. The second allows three
                // directory types.
                ActionCode = FileActions.GetFileContent,
                Entities = new List<ModuleActionEntity>
                {
                    new ModuleActionEntity
                    {
                        EntityType = EntityTypes.File,
                        Params = new List<ModuleActionEntityParam>
                        {
                            new ModuleActionEntityParam
                            {
                                ParamType = ProhibitionParamTypes.Types,
                                InputType = ProhibitingParamInputTypes.Checklist,
                                Value = new List<AccessType>
                                {
                                    AccessType.Download
                                }
                            },
                            new ModuleActionEntityParam
                            {
                                ParamType = ProhibitionParamTypes.FileType,
                                InputType = ProhibitingParamInputTypes.Checklist,
                                Value = new List<DirectoryType>
                                {
                                    DirectoryType.Documents,
                                    DirectoryType.Photo,
                                    DirectoryType.VideoMessages
                                }
                            }
                        }
                    }
                }
            },
            new ModuleAction
            {
                ActionCode = FileActions.UpdateFileContent,
                Entities = new List<ModuleActionEntity>
                {
                    new ModuleActionEntity
                    {
                        // Updating content applies to both directories and files, with no
                        // parameters on either.
                        EntityType = EntityTypes.Directory,
                        Params = new List<ModuleActionEntityParam>()
                    },
                    new ModuleActionEntity
                    {
                        EntityType = EntityTypes.File,
                        Params = new List<ModuleActionEntityParam>()
                    }
                }
            },
            new ModuleAction
            {
                ActionCode = FileActions.MoveFileOrFolder,
                Entities = new List<ModuleActionEntity>
                {
                    new ModuleActionEntity
                    {
                        // Moving is listed for directories only, with no parameters.
                        EntityType = EntityTypes.Directory,
                        Params = new List<ModuleActionEntityParam>()
                    }
                }
            },
            new ModuleAction
            {
                ActionCode = FileActions.GetFileStructure,
                Entities = new List<ModuleActionEntity>
                {
                    new ModuleActionEntity
                    {
                        // Reading the file structure applies to directories and files, with no
                        // parameters.
                        EntityType = EntityTypes.Directory,
                        Params = new List<ModuleActionEntityParam>()
                    },
                    new ModuleActionEntity
                    {
                        EntityType = EntityTypes.File,
                        Params = new List<ModuleActionEntityParam>()
                    }
                }
            }
        }
    }
};

        private readonly IProhibitingPoliciesRepository _prohibitingPoliciesRepository;
        private readonly IProhibitingPolicyValidationService _prohibitingPolicyValidationService;
        private readonly ICategoryRepository _categoryRepository;
        /// <summary>
        /// Keyed by policy id.
        /// </summary>
        private readonly Cache<long, ProhibitingPolicy> _policyCache;
        /// <summary>
        /// Keyed by customer id. Key 0 holds the list that GetPolicies loads when it gets no
        /// customer filter.
        /// </summary>
        private readonly Cache<long, List<ProhibitingPolicy>> _customerPoliciesCache;
        /// <summary>
        /// Keyed by policy id and holds that policy's full member list.
        /// </summary>
        private readonly Cache<long, List<ProhibitingPolicyMember>> _membersCache;

        public ProhibitingPoliciesService(
            IProhibitingPoliciesRepository prohibitingPoliciesRepository,
            IProhibitingPolicyValidationService prohibitingPolicyValidationService,
            ICategoryRepository categoryRepository)
        {
            _prohibitingPoliciesRepository = prohibitingPoliciesRepository;
            _prohibitingPolicyValidationService = prohibitingPolicyValidationService;
            _categoryRepository = categoryRepository;
            _policyCache = new Cache<long, ProhibitingPolicy>(CacheLifetimeSeconds);
            _customerPoliciesCache = new Cache<long, List<ProhibitingPolicy>>(CacheLifetimeSeconds);
            _membersCache = new Cache<long, List<ProhibitingPolicyMember>>(CacheLifetimeSeconds);
        }

        public ProhibitingPolicy AddPolicy(ProhibitingPolicy policy)
        {
            // Name uniqueness is checked only after ValidatePolicy, which has already thrown on a
            // null policy or a blank name.
            ValidatePolicy(policy);
            ValidatePolicyNameIsUnique(policy);
            ValidateProhibitions(policy.Prohibitions);
            var result = _prohibitingPoliciesRepository.UpsertPolicy(policy);
            // The customer's cached list would miss the new policy, so it is dropped. The stored
            // result goes straight into the per-id cache, so a GetPolicyById that follows needs no
            // repository call.
            _customerPoliciesCache.Delete(result.CustomerId);
            _policyCache.SetValue(result.Id, result);
            return result;
        }

        public ProhibitingPolicy UpdatePolicy(ProhibitingPolicy policy)
        {
            // Checked here before policy.Id is read below. ValidatePolicy only runs later, on the
            // merged policy.
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Policy must not be null.");

            ValidatePolicyId(policy.Id);
            // Only the request's rules are validated here. If Prohibitions is null, the stored
            // rules are kept below without being checked again.
            ValidateProhibitions(policy.Prohibitions);

            // Read from the repository, not the cache, so the merge starts from the stored state.
            var currentPolicy = _prohibitingPoliciesRepository.GetPolicyById(policy.Id);

            if (currentPolicy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.AccessPolicyNotFound,
                    $"Access policy with id \"{policy.Id}\" not found.");

            // Partial-update merge: an empty value in the request keeps the stored value. "Empty"
            // means blank for Name and 0 for CustomerId. ExcludeForSelectedMembers falls back to
            // the stored value and then to false. NetworkScope falls back to the stored value or
            // its default. Description and Prohibitions fall back only on null, so an empty string
            // or an empty list does replace the stored value.
            currentPolicy.Name = string.IsNullOrWhiteSpace(policy.Name) ? currentPolicy.Name : policy.Name;
            currentPolicy.CustomerId = policy.CustomerId == 0 ? currentPolicy.CustomerId : policy.CustomerId;
            currentPolicy.ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers ?? currentPolicy.ExcludeForSelectedMembers ?? false;
            currentPolicy.NetworkScope = policy.NetworkScope ?? currentPolicy.NetworkScope.GetValueOrDefault();
            currentPolicy.Description = policy.Description ?? currentPolicy.Description;
            currentPolicy.Prohibitions = policy.Prohibitions ?? currentPolicy.Prohibitions;

            // Validated again after the merge, because the stored values may now fill gaps the
            // request left. The name check uses the merged name.
            ValidatePolicy(currentPolicy);
            ValidatePolicyNameIsUnique(currentPolicy);

            var upsertResult = _prohibitingPoliciesRepository.UpsertPolicy(currentPolicy);
            // Only the customer id in the result has its list cleared.
            _customerPoliciesCache.Delete(upsertResult.CustomerId);
            _policyCache.SetValue(upsertResult.Id, upsertResult);
            return upsertResult;
        }

        /// <summary>
        /// This validates the members, runs the policy update and then replaces the members for
        /// each type. Only the entity types that appear in members are replaced, so an update that
        /// lists only users leaves groups and categories as they are.
        /// </summary>
        public ProhibitingPolicy UpdatePolicy(ProhibitingPolicy policy, ICollection<ProhibitingPolicyMember> members)
        {
            // The members are validated before the policy is written, so a bad member leaves the
            // stored policy as it was. Category ownership is checked against the customer the
            // policy has after the update (the request's, else the stored one).
            if (members != null && members.Any())
            {
                ValidateMembers(members);
                // If neither the request nor the stored policy yields a customer, 0 is used. An
                // Admin category always has a different customer than 0, so it then fails the
                // ownership check. For example, with policy id 99 not found and an Admin category
                // of customer 5, validation reports "belongs to another customer".
                ValidateCategoryMembers(members, policy?.CustomerId is null or 0
                    ? _prohibitingPoliciesRepository.GetPolicyById(policy?.Id ?? 0)?.CustomerId ?? 0
                    : policy.CustomerId);
            }

            // Throws on a null or unknown policy before any member is touched.
            var upsertResult = UpdatePolicy(policy);

            if (members != null && members.Any())
            {
                // Only Role, User and Category members are written here. Members of any other
                // entity type in the list are validated but never stored.
                UpdateMembersByType(policy.Id, members, EntityTypes.Role);
                UpdateMembersByType(policy.Id, members, EntityTypes.User);
                UpdateMembersByType(policy.Id, members, EntityTypes.Category);
                // Cleared after all three types are written, because UpdateMembersByType reads the
                // current members through this cache.
                _membersCache.Delete(policy.Id);
            }

            return upsertResult;
        }

        public ICollection<ProhibitingPolicy> GetPolicies(long customerId = 0, long module = 0, long action = 0)
        {
            List<ProhibitingPolicy> policies;

            // A non-zero customer id goes through GetPoliciesByCustomerId, so a negative one
            // throws there.
            if (customerId != 0)
                policies = GetPoliciesByCustomerId(customerId).ToList();
            else
            {
                var cached = _customerPoliciesCache.TryGetValue(customerId, out var customerPolicies);
                if (cached)
                    policies = customerPolicies;
                else
                {
                    // With no customer filter, the repository is asked with 0, and the list is
                    // cached under key 0 like any customer's list.
                    policies = _prohibitingPoliciesRepository.GetPolicies(0).ToList();
                    _customerPoliciesCache.SetValue(customerId, policies);
                    foreach (var policy in policies)
                        _policyCache.SetValue(policy.Id, policy);
                }
            }

            // The module and action filters are applied one after the other, and each is skipped
            // when its value is 0 or less. Each only needs some rule of the policy to match, and
            // the two matches may be different rules. For example, with module 1 and action 5, a
            // policy with one rule for module 1 and another rule with action type 5 is kept.
            if (module > 0)
                policies = policies.Where(policy => policy.Prohibitions.FastAny(rule => (long)rule.Module == module)).ToList();

            if (action > 0)
                policies = policies.Where(policy => policy.Prohibitions.FastAny(rule => rule.ActionType == action)).ToList();

            return policies;
        }

        public ProhibitingPolicy GetPolicyById(long id)
        {
            if (id < 1)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"Policy id must be filled.");

            // A cached null is treated as a miss.
            var result = _policyCache.TryGetValue(id, out var cachedPolicy);
            if (result && cachedPolicy != null)
                return cachedPolicy;

            var policy = _prohibitingPoliciesRepository.GetPolicyById(id);
            // A missing policy gives NotFound here. UpdatePolicy and DeletePolicy report the same
            // case as BadRequest.
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.NotFound,
                    (int)ServiceErrorCode.AccessPolicyNotFound,
                    $"Access policy with id \"{id}\" not found.");

            _policyCache.SetValue(id, policy);
            return policy;
        }

        public ICollection<ProhibitingPolicy> GetPoliciesByCustomerId(long customerId)
        {
            if (customerId < 1)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Param \"customerId\" can not be be less then 1.");

            var result = _customerPoliciesCache.TryGetValue(customerId, out var customerPolicies);
            if (result && customerPolicies != null)
                return customerPolicies;

            // A null repository result becomes an empty list, and that empty list is cached too.
            // Until the entry expires or is cleared, a customer with no policies does not hit the
            // repository again.
            var policies = _prohibitingPoliciesRepository.GetPolicies(customerId)?.ToList() ?? new();
            _customerPoliciesCache.SetValue(customerId, policies);
            foreach (var policy in policies)
                _policyCache.SetValue(policy.Id, policy);
            return policies;
        }

        public ICollection<ProhibitingPolicyWithMembers> GetPoliciesByCustomerIdWithMembers(long customerId)
        {
            if (customerId < 1)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    $"Param \"customerId\" can not be be less then 1.");

            // A new list is built on each call, but the policies in it and the member lists both
            // come from the caches where they are present.
            var result = new List<ProhibitingPolicyWithMembers>();

            var cached = _customerPoliciesCache.TryGetValue(customerId, out var customerPolicies);
            if (cached && customerPolicies != null)
            {
                foreach (var policy in customerPolicies)
                {
                    // GetMembers uses the members cache, so a cache hit on the policy list does
                    // not mean current members are read.
                    var members = GetMembers(policy.Id).ToList();
                    result.Add(ProhibitingPolicyWithMembers.Map(policy, members));
                }

                return result;
            }

            var policies = _prohibitingPoliciesRepository.GetPolicies(customerId)?.ToList() ?? new();
            _customerPoliciesCache.SetValue(customerId, policies);
            foreach (var policy in policies)
            {
                _policyCache.SetValue(policy.Id, policy);
                var members = GetMembers(policy.Id).ToList();
                result.Add(ProhibitingPolicyWithMembers.Map(policy, members));
            }

            return result;
        }

        public void DeletePolicy(long id)
        {
            ValidatePolicyId(id);

            // The policy is loaded before deleting it, only to learn which customer's cached list
            // to drop afterwards.
            var policy = _prohibitingPoliciesRepository.GetPolicyById(id);
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.AccessPolicyNotFound);

            // The repository delete comes first. The policy and customer caches are cleared only
            // after it succeeds.
            _prohibitingPoliciesRepository.DeletePolicy(id);
            _policyCache.Delete(policy.Id);
            _customerPoliciesCache.Delete(policy.CustomerId);
        }

        public void AddMembers(IEnumerable<ProhibitingPolicyMember> members)
        {
            // Materialized once, because the members are enumerated several times below.
            var memberList = members?.ToList();

            if (memberList == null || memberList.Count == 0)
                return;

            // All field checks run before any policy is looked up. A bad member anywhere in the
            // batch rejects it before anything is read or written.
            ValidateMembers(memberList);
            foreach (var memberGroup in memberList.GroupBy(member => member.PolicyId))
            {
                // Each group's category members are checked against the customer of that group's
                // own policy, so one batch can span policies of different customers. A missing
                // policy rejects the whole batch before the write.
                var policyForValidation = _prohibitingPoliciesRepository.GetPolicyById(memberGroup.Key);
                if (policyForValidation == null)
                    throw new ApiException(
                        ApiStatusCode.BadRequest,
                        (int)ServiceErrorCode.AccessPolicyNotFound,
                        $"Access policy with id \"{memberGroup.Key}\" not found.");

                ValidateCategoryMembers(memberGroup.ToList(), policyForValidation.CustomerId);
            }

            _prohibitingPoliciesRepository.AddMembers(memberList);

            // The cache is cleared once for each distinct policy id in the batch.
            foreach (var policyId in memberList.GroupBy(member => member.PolicyId).Select(policy => policy.Key))
                _membersCache.Delete(policyId);
        }

        public ICollection<ProhibitingPolicyMember> GetMembers(long policyId)
        {
            ValidatePolicyId(policyId);

            var result = _membersCache.TryGetValue(policyId, out var members);
            if (result && members != null)
                return members;

            // As with customer lists, an empty result is cached, and callers receive an empty list
            // instead of null.
            var items = _prohibitingPoliciesRepository.GetMembers(policyId)?.ToList() ?? new();
            _membersCache.SetValue(policyId, items);
            return items;
        }

        public void DeleteMembers(long policyId)
        {
            ValidatePolicyId(policyId);
            _prohibitingPoliciesRepository.DeleteMembers(policyId);
            _membersCache.Delete(policyId);
        }

        public void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType)
        {
            ValidatePolicyId(policyId);

            var ids = entityIds?.ToList() ?? new List<long>();
            // Both the ids and the type are required, so this overload never clears every member
            // of a policy. The one-argument DeleteMembers does that.
            if (ids.Count == 0 || entityType == default)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"EntityIds and EntityType must be filled.");

            _prohibitingPoliciesRepository.DeleteMembers(policyId, ids, entityType);
            _membersCache.Delete(policyId);
        }

        public ICollection<ProhibitingPolicyRule> GetProhibitionsByPolicy(long policyId)
        {
            ValidatePolicyId(policyId);
            // Not cached: each call reads the rules from the repository.
            var result = _prohibitingPoliciesRepository.GetProhibitionsByPolicy(policyId)?.ToList() ?? new();
            return result;
        }

        public void AddProhibitions(IEnumerable<ProhibitingPolicyRule> prohibitations)
        {
            var prohibitationList = prohibitations?.ToList();

            if (prohibitationList == null || prohibitationList.Count == 0)
                return;

            // Every rule is checked before the upsert, so one invalid rule stops the whole
            // collection from being written.
            ValidateProhibitions(prohibitationList);
            _prohibitingPoliciesRepository.UpsertProhibitionsCollection(prohibitationList);

            var impactedPolicyIds = prohibitationList
                .Select(prohibition => prohibition.PolicyId)
                .Distinct();

            // The policies are cached with their rules, so each affected policy and its customer's
            // list are cleared.
            InvalidatePolicyCaches(impactedPolicyIds);
        }

        public void DeleteAllPolicyProhibitions(long policyId)
        {
            ValidatePolicyId(policyId);
            _prohibitingPoliciesRepository.DeleteAllPolicyProhibitions(policyId);
            InvalidatePolicyCaches(new[] { policyId });
        }

        public void DeleteProhibition(ProhibitingPolicyRule prohibition)
        {
            if (prohibition == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"Prohibition must be filled.");

            ValidatePolicyId(prohibition.PolicyId);
            // The policy id is only checked to be positive. Whether the rule exists is not checked
            // before the delete.
            _prohibitingPoliciesRepository.DeleteProhibition(prohibition);
            InvalidatePolicyCaches(new[] { prohibition.PolicyId });
        }

        /// <summary>
        /// Checks only fields the service needs to store a policy: it must be non-null, the name
        /// must not be blank and the customer id must be at least 1.
        /// </summary>
        private static void ValidatePolicy(ProhibitingPolicy policy)
        {
            if (policy == null)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired);

            if (string.IsNullOrWhiteSpace(policy.Name))
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"Policy name must be filled.");

            if (policy.CustomerId < 1)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"Policy customerId can not be less than 1.");
        }

        private void ValidatePolicyNameIsUnique(ProhibitingPolicy policy)
        {
            // The policy's own id is passed along with the name. The result comes from the
            // repository, not the cached lists.
            if (!_prohibitingPoliciesRepository.IsPolicyNameTaken(policy.Name, policy.Id))
                return;

            // Reported with the Forbidden409 status code. The message quotes the policy name.
            throw new ApiException(
                ApiStatusCode.Forbidden409,
                (int)ServiceErrorCode.AccessPolicyWithThisNameAlreadyExists,
                $"Политика ограничения с названием \"{policy.Name}\" уже существует.");
        }

        /// <summary>
        /// A null collection passes. Otherwise checking stops at the first invalid rule, and only
        /// that rule's messages are returned, joined by newlines.
        /// </summary>
        private void ValidateProhibitions(IEnumerable<ProhibitingPolicyRule> prohibitions)
        {
            if (prohibitions == null)
                return;

            foreach (var prohibition in prohibitions)
            {
                var validationResult = _prohibitingPolicyValidationService.ValidateProhibition(prohibition);

                if (validationResult.IsValid)
                    continue;

                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    string.Join("\n", validationResult.ErrorMessages));
            }
        }

        private static void ValidatePolicyId(long id)
        {
            if (id < 1)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ServiceErrorCode.SomeFieldRequired,
                    $"Policy id must be filled.");
        }

        private static void ValidateMembers(IEnumerable<ProhibitingPolicyMember> members)
        {
            foreach (var member in members)
            {
                // The first member with a missing policy id, entity id or entity type stops the
                // check. For example, a member with EntityId 0 is rejected even if its type is
                // set.
                if (member.PolicyId < 1 || member.EntityId < 1 || member.EntityType == default)
                    throw new ApiException(
                        ApiStatusCode.BadRequest,
                        (int)ServiceErrorCode.SomeFieldRequired,
                        $"Member fields must be filled.");
            }
        }

        /// <summary>
        /// Unlike the other checks, this one collects every problem before throwing. The caller
        /// then gets all bad category ids in one newline-separated message. Members that are not
        /// categories are ignored.
        /// </summary>
        private void ValidateCategoryMembers(ICollection<ProhibitingPolicyMember> members, long customerId)
        {
            var categoryIds = members
                .Where(member => member.EntityType == EntityTypes.Category)
                .Select(member => member.EntityId)
                .Distinct()
                .ToList();

            if (categoryIds.Count == 0)
                return;

            // All categories are fetched in one call. An id the repository does not return is
            // reported as not found.
            var categories = _categoryRepository.Get(categoryIds);
            var errors = new List<string>();

            foreach (var categoryId in categoryIds)
            {
                var category = categories?.FirstOrDefault(item => item.Id == categoryId);
                if (category == null)
                {
                    errors.Add($"Category {categoryId} not found");
                    continue;
                }

                // User categories are refused outright. Admin categories must belong to the
                // policy's customer. Any other category type passes. For example, ids 7 (missing)
                // and 9 (a User category) give two lines in one exception.
                if (category.Type == CategoryType.User)
                {
                    errors.Add($"Category {categoryId} is a user category and can not be used in policies");
                    continue;
                }

                if (category.Type == CategoryType.Admin && category.CustomerId != customerId)
                {
                    errors.Add($"Category {categoryId} belongs to another customer");
                }
            }

            if (errors.Count > 0)
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    51027,
                    string.Join("\n", errors));
        }

        /// <summary>
        /// Each distinct id costs one repository read, because the customer id is needed to find
        /// the list to clear. If the policy is no longer found, only its per-id entry is dropped,
        /// and the customer's cached list is left as it is.
        /// </summary>
        private void InvalidatePolicyCaches(IEnumerable<long> policyIds)
        {
            foreach (var policyId in policyIds.Distinct())
            {
                _policyCache.Delete(policyId);
                var policy = _prohibitingPoliciesRepository.GetPolicyById(policyId);
                if (policy != null)
                    _customerPoliciesCache.Delete(policy.CustomerId);
            }
        }

        private void UpdateMembersByType(long policyId, ICollection<ProhibitingPolicyMember> newMembers,
            EntityTypes entityType)
        {
            // Types with no new members return here, which keeps their existing members untouched.
            var membersByType = newMembers.Where(member => member.EntityType == entityType).ToList();
            if (!membersByType.FastAny())
                return;

            // The current ids come through GetMembers, so they may be the cached list rather than
            // a fresh read. Only ids of the given type are deleted, and then the new members of
            // that type are added.
            var currentMembersByType = GetMembers(policyId)
                .Where(member => member.EntityType == entityType)
                .Select(member => member.EntityId);

            _prohibitingPoliciesRepository.DeleteMembers(policyId, currentMembersByType, entityType);
            _prohibitingPoliciesRepository.AddMembers(membersByType);
        }

        public void Dispose()
        {
            // The null-conditional calls keep Dispose from throwing if a cache field is null.
            _policyCache?.Dispose();
            _customerPoliciesCache?.Dispose();
            _membersCache?.Dispose();
        }
    }
}
