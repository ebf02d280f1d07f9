/*
 * Records and removes a user's access exclusions for directories and other entity types through
 * the exclusions repository. For directories, both Save and Remove first widen the id list with
 * the children returned by the hierarchy repository, and Save also rejects any directory that has
 * a pattern. Once a save stores something, the user's own category links are dropped from the
 * excluded entities. HasExcludes reports whether a single entity has an exclusion for the user.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Models;
using Bsa.Msa.Common.Helpers;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserAccessExcludes;
using JetBrains.Annotations;

namespace Storage.Server.Services.Impl.UserAccessExcludes;

/// <inheritdoc cref="IUserAccessExcludesService"/>
[UsedImplicitly]
public sealed class UserAccessExcludesService : IUserAccessExcludesService
{
    #region Fields

    /// <summary>
    /// Репозиторий исключений доступа по директориям/документам.
    /// </summary>
    private readonly IUserAccessExcludesRepository _userAccessExcludesRepository;

    /// <summary>
    /// Сервис директорий.
    /// </summary>
    private readonly IDirectoryService _directoryService;

    /// <summary>
    /// Репозиторий иерархии директорий.
    /// </summary>
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;

    /// <summary>
    /// Репозиторий привязок сущностей к категориям.
    /// </summary>
    private readonly ICategoryEntityLinkRepository _categoryEntityLinkRepository;

    #endregion Fields

    /// <inheritdoc />
    public UserAccessExcludesService(IUserAccessExcludesRepository userAccessExcludesRepository,
        IDirectoryService directoryService,
        IDirectoryHierarchyRepository directoryHierarchyRepository,
        ICategoryEntityLinkRepository categoryEntityLinkRepository)
    {
        _userAccessExcludesRepository = userAccessExcludesRepository;
        _directoryService = directoryService;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _categoryEntityLinkRepository = categoryEntityLinkRepository;
    }

    #region Public methods

    /// <inheritdoc />
    public List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // An undefined type or an empty id list is rejected as UnprocessableContent before any
        // repository call.
        if (entityTypes == EntityTypes.Undefined || !entityIds.FastAny())
            throw new ApiException(ApiStatusCode.UnprocessableContent, "EntityType or EntityId is incorrect");

        if (entityTypes == EntityTypes.Directory)
        {
            // The loop walks a copy because children are appended to entityIds inside it, and
            // enumerating the list itself would throw once it changes. Appended children are not
            // expanded again here, and the caller's list is extended in place, duplicates
            // included.
            foreach (var entityId in entityIds.ToList())
            {
                // A directory with a PatternId stops the whole call with an exception before
                // anything is saved. Ids already added for earlier directories stay in the
                // caller's list.
                if (_directoryService.GetLocalDir(entityId).PatternId is not null)
                    throw new ApiException(ApiStatusCode.UnprocessableContent, $"User can not set a directory {entityId} as excluded");

                if (_directoryHierarchyRepository.GetChildren(entityId) is { } childrenIds and { Count: > 0 })
                    entityIds.AddRange(childrenIds);
            }
        }

        var succeeded = _userAccessExcludesRepository.Save(entityIds, entityTypes, user);
        // Category links are removed only when the repository reports at least one saved id. They
        // are then removed for every id in the widened list, not only the ids that were returned.
        if (succeeded.FastAny())
        {
            foreach (var entityId in entityIds)
            {
                // Пользовательские категории снимаются с исключенных сущностей.
                _categoryEntityLinkRepository.RemoveByEntity(entityId, entityTypes, CategoryType.User, user.Id);
            }
        }

        return succeeded;
    }

    /// <inheritdoc />
    public void Remove(List<long> entityIds, EntityTypes entityTypes, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (entityTypes == EntityTypes.Undefined || !entityIds.FastAny())
            throw new ApiException(ApiStatusCode.UnprocessableContent, "EntityType or EntityIds is incorrect");

        if (entityTypes == EntityTypes.Directory)
        {
            // Removal widens directories the same way as Save but has no PatternId check.
            foreach (var entityId in entityIds.ToList())
            {
                if (_directoryHierarchyRepository.GetChildren(entityId) is { } childrenIds and { Count: > 0 })
                    entityIds.AddRange(childrenIds);
            }
        }

        _userAccessExcludesRepository.Remove(user.Id, entityTypes, entityIds);
    }

    /// <inheritdoc />
    public bool HasExcludes(long entityId, EntityTypes type, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Returns true when the repository has any exclusion for this one id and user.
        return _userAccessExcludesRepository.Get(user.Id, type, [entityId]).FastAny();
    }

    #endregion Public methods
}
