/*
 * Decides whether an action in a request is prohibited for a customer. It loads that customer's
 * policies with their members, keeps those that apply to the requesting user, the network and the
 * entities' categories, and passes the request to a checker chosen by module. CheckAccessAction
 * and IsAccessActionAllowed store the kept policies on request.ProhibitingPolicies before the
 * checker runs, so the checker reads them from the request. GetHiddenCategoryIds instead returns
 * the category ids of policies that forbid EntityReadByIdAction for the subject and network. The
 * network and category lookups are wrapped in Lazy, so the services and repositories are called
 * only if a condition needs them.
 */
using Autofac.Features.Indexed;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.Auth;

namespace Storage.Server.Services.Impl.ProhibitingPolicies;

public sealed class ProhibitingPolicyCheckAccessService : IProhibitingPolicyCheckAccessService
{
  /// <summary>
  /// Compared with a rule's ActionType. For this action, only policies that have categories are
  /// kept, and GetHiddenCategoryIds uses it to choose its policies.
  /// </summary>
  private const int EntityReadByIdAction = 100004;

  private readonly IProhibitingPoliciesService _prohibitingPoliciesService;
  /// <summary>
  /// Checkers are keyed by Modules. GetValidator throws NotImplementedException for a module that
  /// has no registered checker.
  /// </summary>
  private readonly IIndex<Modules, IProhibitingPolicyModuleCheckAccessService> _checkers;
  private readonly ICategoryEntityLinkRepository _categoryEntityLinkRepository;
  private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
  private readonly IDocumentRepository _documentRepository;
  private readonly ILocalNetworkService _localNetworkService;

  public ProhibitingPolicyCheckAccessService(
    IProhibitingPoliciesService prohibitingPoliciesService,
    IIndex<Modules, IProhibitingPolicyModuleCheckAccessService> checkers,
    ICategoryEntityLinkRepository categoryEntityLinkRepository,
    IDirectoryHierarchyRepository directoryHierarchyRepository,
    IDocumentRepository documentRepository,
    ILocalNetworkService localNetworkService)
  {
    _prohibitingPoliciesService = prohibitingPoliciesService;
    _checkers = checkers;
    _categoryEntityLinkRepository = categoryEntityLinkRepository;
    _directoryHierarchyRepository = directoryHierarchyRepository;
    _documentRepository = documentRepository;
    _localNetworkService = localNetworkService;
  }

  private IProhibitingPolicyModuleCheckAccessService GetValidator(Modules module)
  {
    if (_checkers.TryGetValue(module, out var checker))
      return checker;
    throw new NotImplementedException($"No validator implemented for module: {module}");
  }

  public void CheckAccessAction(CheckAccessActionRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);
    // GetCustomerId throws ArgumentException before any policy is loaded if no customer id can be
    // found. The module checker is called even when no policy applies.
    var policies = _prohibitingPoliciesService.GetPoliciesByCustomerIdWithMembers(GetCustomerId(request));

    FillAppliedPolicies(request, policies);
    GetValidator(request.Module).CheckAccessModuleActionRule(request);
  }

  public bool IsAccessActionAllowed(CheckAccessActionRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);
    var policies = _prohibitingPoliciesService.GetPoliciesByCustomerIdWithMembers(GetCustomerId(request));

    // Shortcut: when no policy has a rule for this action, the action is allowed without filtering
    // and without calling the checker. In that case request.ProhibitingPolicies is left untouched.
    if (!policies.Any(policy =>
          policy.ProhibitingPolicyRules?.Any(rule => rule.ActionType == request.Action) == true))
    {
      return true;
    }

    FillAppliedPolicies(request, policies);
    return GetValidator(request.Module).IsAccessModuleActionAllowed(request);
  }

  public IReadOnlyCollection<long> GetHiddenCategoryIds(CheckAccessActionRequest request)
  {
    ArgumentNullException.ThrowIfNull(request);
    // Only policies that have categories and a read-by-id rule can hide categories, so the rest
    // are dropped before the subject and network are checked.
    var policies = _prohibitingPoliciesService.GetPoliciesByCustomerIdWithMembers(GetCustomerId(request))
      .Where(policy =>
        policy.Categories?.Count > 0 &&
        policy.ProhibitingPolicyRules?.Any(rule => rule.ActionType == EntityReadByIdAction) == true)
      .ToList();

    if (policies.Count == 0)
      return [];

    var subject = GetSubject(request);
    var isLocalNetwork = GetIsLocalNetwork(request);
    // Category conditions are not evaluated here because the categories are the result. ToHashSet
    // merges ids that several policies share.
    return policies
      .Where(policy => ProhibitingPolicyConditions.IsAppliedToSubjectAndNetwork(policy, subject, isLocalNetwork))
      .SelectMany(policy => policy.Categories.Select(member => member.EntityId))
      .ToHashSet();
  }

  private static ProhibitingPolicySubject GetSubject(CheckAccessActionRequest request)
  {
    // A missing user or missing roles gives an empty role set and user id 0. The subject counts as
    // anonymous if the flag is set or there is no user.
    var roleIds = new HashSet<long>(request.User?.Roles?.Select(role => role.Id) ?? Enumerable.Empty<long>());
    return new ProhibitingPolicySubject(request.User?.Id ?? 0, roleIds,
      request.IsAnonymous || request.User == null);
  }

  private Lazy<bool> GetIsLocalNetwork(CheckAccessActionRequest request)
  {
    // The request's Ip takes precedence over the user's API context Ip. The network service is
    // called only when a policy with an Internal or External scope forces the value.
    return new Lazy<bool>(() => _localNetworkService.IsLocalNetwork(GetCustomerId(request),
      request.Ip ?? request.User?.ApiContext?.Ip));
  }

  private void FillAppliedPolicies(CheckAccessActionRequest request, ICollection<ProhibitingPolicyWithMembers> policies)
  {
    var roleIds = new HashSet<long>(request.User?.Roles?.Select(role => role.Id) ?? Enumerable.Empty<long>());
    var subject = new ProhibitingPolicySubject(request.User?.Id ?? 0, roleIds,
      request.IsAnonymous || request.User == null);
    var isLocalNetwork = new Lazy<bool>(() => _localNetworkService.IsLocalNetwork(GetCustomerId(request),
      request.Ip ?? request.User?.ApiContext?.Ip));
    // The category links and directory hierarchy are loaded only when the first policy with
    // categories is checked. After that, every later policy reuses the same set.
    var entityCategoryIds = new Lazy<HashSet<long>>(() => GetEntityCategoryIds(request));

    // For EntityReadByIdAction, policies without categories are removed before the conditions run,
    // while other actions keep all policies. The result replaces request.ProhibitingPolicies.
    request.ProhibitingPolicies = policies
      .Where(policy =>
        request.Action != EntityReadByIdAction || policy.Categories?.Count > 0)
      .Where(policy => ProhibitingPolicyConditions.IsApplied(policy, subject, isLocalNetwork, entityCategoryIds))
      .Select(ProhibitingPolicyWithMembers.Map)
      .ToList();
  }

  private static int GetCustomerId(CheckAccessActionRequest request)
  {
    // The request's CustomerId takes precedence over the user's. For example, null and 5 gives 5,
    // and null and null gives 0, which throws.
    var customerId = request.CustomerId ?? request.User?.CustomerId ?? 0;
    if (customerId < 1)
      throw new ArgumentException("Customer of the checked action is not defined.", nameof(request));

    return customerId;
  }

  private HashSet<long> GetEntityCategoryIds(CheckAccessActionRequest request)
  {
    if (request.EntityIds == null || request.EntityIds.Count == 0)
      return [];

    // Links of the entities themselves are combined with links of their ancestor directories, so a
    // category on a directory also covers what it contains. The ?? [] gives a list that AddRange
    // can extend.
    var links = _categoryEntityLinkRepository.GetByEntities(request.EntityIds, request.EntityType)
                ?? [];
    var directoryAncestorIds = GetAncestorDirectoryIds(request.EntityIds, request.EntityType);
    if (directoryAncestorIds.Count > 0)
    {
      links.AddRange(_categoryEntityLinkRepository
                       .GetByEntities(directoryAncestorIds, EntityTypes.Directory) ??
                     []);
    }

    // Only category ids matter, and duplicate ids collapse into one.
    return new HashSet<long>(links.Select(link => link.CategoryId));
  }

  private List<long> GetAncestorDirectoryIds(List<long> entityIds, EntityTypes entityType)
  {
    if (entityType == EntityTypes.Document)
    {
      // A document is represented by its directory plus whatever GetParents returns for it. For
      // example, a document in directory 7 whose parents are 3 and 1 gives [7, 3, 1].
      var directoryIds = _documentRepository.GetShort(entityIds)
        ?.Select(document => document.DirectoryId)
        .Distinct()
        .ToList() ??
        [];
      return directoryIds.Count == 0
        ? directoryIds
        : directoryIds.Concat(_directoryHierarchyRepository.GetParents(directoryIds)).Distinct().ToList();
    }

    // Directory entities are already linked through the first lookup, so only their parents are
    // added here. Any other entity type has no ancestors.
    return entityType == EntityTypes.Directory
      ? _directoryHierarchyRepository.GetParents(entityIds)
      : [];
  }
}
