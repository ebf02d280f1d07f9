/*
 * Records which documents, directories and other entities a user has chosen to hide. Save and
 * Remove validate input, then check rights before writing. An access exclusion for the entity
 * always fails the check. Otherwise the user needs a non-Deny grant, either directly or through a
 * role, on the entity itself. If none exists, a grant on a parent directory also counts for
 * documents and directories. After each write both directory caches are emptied in full. Lookups
 * (IsEntityHidden, GetByIds) perform no rights check.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserHiddenEntities;

namespace Storage.Server.Services.Impl.UserHiddenEntities;

public sealed class UserHiddenEntitiesService : IUserHiddenEntitiesService
{
    private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;
    private readonly IUserAccessExcludesRepository _userAccessExcludesRepository;
    private readonly IUserAccessRightsRepository _userAccessRightsRepository;
    private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    /// <summary>
    /// Both caches are cleared wholesale after every Save and Remove, never per key.
    /// </summary>
    private readonly ICache<string, List<DocumentDirectory>> _cacheRoot;
    private readonly ICache<string, List<DocumentDirectoryDataModel>> _directoryCache;

    public UserHiddenEntitiesService(
        IUserHiddenEntitiesRepository userHiddenEntitiesRepository,
        IUserAccessExcludesRepository userAccessExcludesRepository,
        IUserAccessRightsRepository userAccessRightsRepository,
        IRoleAccessRightsRepository roleAccessRightsRepository,
        IDocumentRepository documentRepository,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        ICache<string, List<DocumentDirectory>> cacheRoot,
        ICache<string, List<DocumentDirectoryDataModel>> directoryCache)
    {
        _userHiddenEntitiesRepository = userHiddenEntitiesRepository;
        _userAccessExcludesRepository = userAccessExcludesRepository;
        _userAccessRightsRepository = userAccessRightsRepository;
        _roleAccessRightsRepository = roleAccessRightsRepository;
        _documentRepository = documentRepository;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _cacheRoot = cacheRoot;
        _directoryCache = directoryCache;
    }

    public void Save(long entityId, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Id 0 is accepted; only negative ids and Unknown are rejected.
        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
        }

        // Throws ApiException when the rights check fails, so nothing is saved and the caches stay
        // untouched.
        CheckRights(entityId, entityTypes, user);

        var entity = new Contracts.UserHiddenEntity.UserHiddenEntitiy
        {
            EntityId = entityId,
            EntityType = entityTypes,
            UserId = user.Id,
        };

        _userHiddenEntitiesRepository.Save(entity);
        _directoryCache.Clear();
        _cacheRoot.Clear();
    }

    /// <summary>
    /// Performs no rights check; it only tests whether a hidden record exists for this user, type
    /// and id.
    /// </summary>
    public bool IsEntityHidden(long entityId, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
        }

        var result = _userHiddenEntitiesRepository.GetByEntity(entityTypes, entityId, user.Id).FirstOrDefault();

        return result != null;
    }

    public List<long> GetByIds(List<long> entityIds, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Returns an empty list without a repository call for Unknown or an empty id list;
        // negative ids are not rejected here.
        if (entityTypes == EntityTypes.Unknown || entityIds.FastAny() == false)
        {
            return new List<long>(0);
        }

        return _userHiddenEntitiesRepository.GetIdsByEntityIds(entityIds, entityTypes, user.Id);
    }

    /// <summary>
    /// Runs the same validation and rights check as Save before deleting, then clears both caches.
    /// </summary>
    public void Remove(long entityId, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "EntityType or EntityId is incorrect");
        }

        CheckRights(entityId, entityTypes, user);

        _userHiddenEntitiesRepository.Remove(entityTypes, entityId, user.Id);
        _directoryCache.Clear();
        _cacheRoot.Clear();
    }

    /// <summary>
    /// Throws rather than returning a result. The exclusion check runs first, so an exclusion wins
    /// even over a direct grant.
    /// </summary>
    private void CheckRights(long entityId, EntityTypes entityTypes, User user)
    {
        var excludes = _userAccessExcludesRepository.Get(user.Id, entityTypes, new List<long> { entityId });
        if (excludes.FastAny())
        {
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                $"Entity {entityId} is excluded for user {user.Id}");
        }

        // A direct or role grant on the entity itself satisfies the check, so the parent lookups
        // below are skipped.
        var userRightEntity = HasAnyRights(new List<long> { entityId }, entityTypes, user);
        if (userRightEntity.FastAny() == false)
        {
            // Only documents and directories fall back to parent directories; any other type
            // without a direct grant fails.
            switch (entityTypes)
            {
                case EntityTypes.Document:
                    var document = _documentRepository.GetShort(entityId).FirstOrDefault();
                    // A missing document leaves the list empty, which leads to the rights
                    // exception below.
                    if (document is not null)
                    {
                        // The document's directory id is the starting point for the parent lookup,
                        // and rights on the returned ids are checked as Directory rights.
                        var ids = new List<long> { document.DirectoryId };
                        var parentIds = _directoryHierarchyRepository.GetParents(ids);
                        userRightEntity = HasAnyRights(parentIds, EntityTypes.Directory, user);
                    }

                    break;
                case EntityTypes.Directory:
                    var hierarchyIds = _directoryHierarchyRepository.GetParents(entityId);
                    userRightEntity = HasAnyRights(hierarchyIds, EntityTypes.Directory, user);
                    break;
            }
        }

        if (userRightEntity.FastAny() == false)
        {
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                $"User {user.Id} does not have rights to {entityTypes} {entityId}");
        }
    }

    /// <summary>
    /// Returns the distinct entity ids that have at least one non-Deny right for the user or any of
    /// the user's roles. For example, user rights {5: Read, 6: Deny} plus role rights {6: View}
    /// give {5, 6}, because a user Deny does not cancel a role grant.
    /// </summary>
    private List<long> HasAnyRights(List<long> entityIds, EntityTypes entityType, User user)
    {
        if (entityIds.FastAny() == false)
        {
            return new List<long>(0);
        }

        // A null Roles collection becomes an empty set, so the role query is skipped.
        var roleIds = user.Roles?.Select(role => role.Id).ToHashSet() ?? new HashSet<long>();
        var parsedIds = entityIds.Distinct().ToList();
        // The async repository calls are blocked on with GetAwaiter().GetResult(), so the method
        // stays synchronous.
        var hasUserRights = new HashSet<long>(
            _userAccessRightsRepository.GetAsync(user.Id, entityType, parsedIds).GetAwaiter().GetResult()
                .Where(right => right.Type != AccessType.Deny)
                .Select(right => right.EntityId));

        if (roleIds.Any())
        {
            var rightsByRoles = _roleAccessRightsRepository.GetAsync(roleIds, entityType, parsedIds).GetAwaiter().GetResult();
            hasUserRights.UnionWith(rightsByRoles.Where(right => right.Type != AccessType.Deny)
                .Select(right => right.EntityId));
        }

        return hasUserRights.ToList();
    }
}
