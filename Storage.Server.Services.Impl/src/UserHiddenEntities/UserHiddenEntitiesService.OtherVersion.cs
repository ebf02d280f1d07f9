/*
 * Lets a user hide or unhide a document, directory or other entity for themselves, and tells
 * whether one is hidden. Save and Remove validate the arguments and run CheckRights. They then
 * change the repository row keyed by entity, type and user, and empty both directory caches.
 * IsEntityHidden only validates and reads. CheckRights asks the access-rights service directly,
 * bypassing its cache, and for documents and directories falls back to rights on parent
 * directories before throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.UserHiddenEntity;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserHiddenEntities;

namespace Storage.Server.Services.Impl.UserHiddenEntities;

public sealed class UserHiddenEntitiesService : IUserHiddenEntitiesService
{
    private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;
    private readonly IAccessRightsService _accessRightsService;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

    /// <summary>
    /// Both caches are emptied whole, not per user, after every successful Save or Remove.
    /// </summary>
    private readonly ICache<string, List<Dal.Files.Entities.DocumentDirectory>> _cacheRoot;
    private readonly ICache<string, List<DocumentDirectoryDataModel>> _directoryCache;
    public UserHiddenEntitiesService(IUserHiddenEntitiesRepository userHiddenEntitiesRepository, IAccessRightsService accessRightsService,
        IDocumentRepository documentRepository, IDirectoryHierarchyRepository directoryHierarchyRepository, ICache<string, List<Dal.Files.Entities.DocumentDirectory>> cacheRoot, ICache<string, List<DocumentDirectoryDataModel>> directoryCache)
    {
        _userHiddenEntitiesRepository = userHiddenEntitiesRepository;
        _accessRightsService = accessRightsService;
        _documentRepository = documentRepository;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _cacheRoot = cacheRoot;
        _directoryCache = directoryCache;
    }
    public void Save(long entityId, EntityTypes entityTypes, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // An entityId of 0 passes; only negative ids and the Unknown type are rejected.
        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.InvalidObject, message:"EntityType or EntityId is incorrect");
        }
        // Runs before the write and throws on failure, so a user without rights changes nothing
        // and the caches are kept.
        CheckRights(entityId, entityTypes, user);
        var hiddenEntities = new UserHiddenEntitiy() { EntityId = entityId, EntityType = entityTypes, UserId = user.Id, };
        _userHiddenEntitiesRepository.Save(hiddenEntities);
        _directoryCache.Clear();
        _cacheRoot.Clear();
    }
    /// <summary>
    /// There is no rights check here: the lookup is scoped by user.Id, and any matching row means
    /// hidden.
    /// </summary>
    public bool IsEntityHidden(long entityId, EntityTypes entityTypes, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.InvalidObject, message:"EntityType or EntityId is incorrect");
        }
        return _userHiddenEntitiesRepository.GetByEntity(entityTypes, entityId, user.Id).FirstOrDefault() != null;
    }

    public void Remove(long entityId, EntityTypes entityTypes, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (entityTypes == EntityTypes.Unknown || entityId < 0)
        {
            throw new ApiException(ApiStatusCode.InvalidObject, message: "EntityType or EntityId is incorrect");
        }
        CheckRights(entityId, entityTypes, user);
        _userHiddenEntitiesRepository.Remove(entityTypes, entityId, user.Id);
        _directoryCache.Clear();
        _cacheRoot.Clear();
    }

    /// <summary>
    /// hasRights is a collection, and any item in it grants access. The first check covers the
    /// entity itself. Only when it comes back empty does Document look up its directory and
    /// Directory use its own id, and the ids GetParents returns are then checked as directories.
    /// Other types get no fallback.
    /// </summary>
    private void CheckRights(long entityId, EntityTypes entityTypes, Contracts.Models.User user)
    {
        var hasRights = _accessRightsService.HasRights(new CheckRightsRequest
        {
            Ids = new List<long> { entityId }, User = user, EntityType = entityTypes,
            DoNotUserCache = true
        });
        if (!hasRights.FastAny())
        {
            //если у пользователя нет прав на документ/каталог, то нужно проверить права на родительский каталог
            switch (entityTypes)
            {
                case EntityTypes.Document:
                    // Takes the first short record for the id, and its DirectoryId is the start
                    // for the parent lookup.
                    var documentShort = _documentRepository.GetShort(entityId).FirstOrDefault();
                    var dirIds = new List<long> {documentShort.DirectoryId};
                    var parents = _directoryHierarchyRepository.GetParents(dirIds);
                    
                    // Rights on any one returned parent directory are enough to pass.
                    hasRights = _accessRightsService.HasRights(new CheckRightsRequest
                    {
                        Ids = parents, User = user, EntityType = EntityTypes.Directory,
                        DoNotUserCache = true
                    });
                    break;
                case EntityTypes.Directory:
                {
                    var parents = _directoryHierarchyRepository.GetParents(entityId);

                    hasRights = _accessRightsService.HasRights(new CheckRightsRequest
                    {
                        Ids = parents, User = user, EntityType = EntityTypes.Directory,
                        DoNotUserCache = true
                    });
                    break;
                }
            }
        }
        // Reached with an empty collection when neither the entity nor any parent grants rights;
        // the ApiException carries the user id, type and entity id.
        if (!hasRights.FastAny())
        {
            throw new ApiException(ApiStatusCode.InvalidObject, message: $"User {user.Id} does not have rights to {entityTypes} {entityId}");
        }
    }
}
