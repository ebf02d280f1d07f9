/*
 * Manages a user's favorites. It adds and removes them by entity type and id, lists them filtered
 * by the user's current view rights, and returns favorite projects and sprints through the
 * projects helper. Adding and removing by id first go through CheckRights, which asks the document
 * service or the projects helper; a failed check returns false and writes nothing. Listing reads
 * the repository, maps each record, and keeps a document, version or directory only while the
 * matching service still grants View. The remove-all overloads skip the rights check.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Favorites;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserFavorites.Dto;
using Storage.Server.Services.UserFavorites.Entities;
using Storage.Server.Services.UserFavorites.Helpers;
using Storage.Server.Services.UserFavorites.Services;

namespace Storage.Server.Services.Impl.UserFavorites;

public class UserFavoritesService : IUserFavoritesService
{
    private readonly IUserFavoritesProjectsHelper _userFavoritesProjectsHelper;
    private readonly IDocumentService _documentService;
    private readonly IDirectoryService _directoryService;
    private readonly IUserFavoriteRepository _favoriteRepository;

    public UserFavoritesService(
        IUserFavoritesProjectsHelper userFavoritesProjectsHelper,
        IDocumentService documentService,
        IDirectoryService directoryService,
        IUserFavoriteRepository favoriteRepository)
    {
        _documentService = documentService;
        _directoryService = directoryService;
        _favoriteRepository = favoriteRepository;
        _userFavoritesProjectsHelper = userFavoritesProjectsHelper;
    }

    /// <summary>
    /// Returns false without touching the repository unless the user may view every given id;
    /// otherwise adds them all and returns true.
    /// </summary>
    public bool CreateUserFavorites(long[] ids, EntityTypes entityType, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (CheckRights(ids, entityType, user) == false)
        {
            return false;
        }

        _favoriteRepository.Add(ids, user.Id, entityType);
        return true;
    }

    public ICollection<UserFavoriteDataModel> GetUserFavorites(User user, EntityTypes? entityType = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Without a type, every favorite of the user is read; with one, only favorites of that
        // type are read.
        var favoritePaginated = (entityType == null
                ? _favoriteRepository.Get(user.Id)
                : _favoriteRepository.Get(user.Id, entityType.Value)).Select(x => x.Map())
            .ToList();

        var favoriteDocuments = favoritePaginated
            .Where(x => x.Type is EntityTypes.Document or EntityTypes.DocumentVersion).ToList();

        var favoriteDirectories = favoritePaginated.Where(x => x.Type is EntityTypes.Directory).ToList();

        // Versions are checked together with documents by entity id, so each service gets one
        // batched call for the whole list rather than one call per favorite.
        var allowedDocumentIds = _documentService
            .HasRightsToDocuments(user, AccessType.View, favoriteDocuments.Select(x => x.EntityId).ToList())
            .ToHashSet();
        var allowedDirectoryIds = _directoryService.HasRightsToDirectories(
                favoriteDirectories
                    .Select(x => x.EntityId)
                    .ToList(),
                user,
                AccessType.View)
            .ToHashSet();
        
        // Types other than documents, versions and directories come back without any rights check.
        // For example, favorites of document 5 and directory 7, where only 7 is still viewable,
        // yield just the directory.
        return favoritePaginated.Where(x => 
                (x.Type is not (EntityTypes.Document or EntityTypes.DocumentVersion or EntityTypes.Directory)
                       || (x.Type is (EntityTypes.Document or EntityTypes.DocumentVersion) && allowedDocumentIds.Contains(x.EntityId))
                       || (x.Type == EntityTypes.Directory && allowedDirectoryIds.Contains(x.EntityId))))
            .ToList();
    }

    /// <summary>
    /// Uses the same rights check as adding, so a favorite whose entity the user can no longer view
    /// cannot be removed by id.
    /// </summary>
    public bool DeleteUserFavorites(long[] ids, EntityTypes entityType, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (CheckRights(ids, entityType, user) == false)
        {
            return false;
        }

        _favoriteRepository.Remove(ids, user.Id, entityType);
        return true;
    }

    /// <summary>
    /// Removes every favorite of the type without a rights check and always returns true.
    /// </summary>
    public bool DeleteUserFavorites(User user, EntityTypes entityType)
    {
        ArgumentNullException.ThrowIfNull(user);
        _favoriteRepository.RemoveAll(user.Id, entityType);
        return true;
    }

    public bool DeleteUserFavorites(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        _favoriteRepository.RemoveAll(user.Id);
        return true;
    }

    public ICollection<UserProjectsFavoritesDto> GetFavoriteProjectItems(User user)
    {
        if (user == null)
        {
            // A missing user is reported as Unauthorized with code 51017, where the other methods
            // throw ArgumentNullException.
            throw new ApiException(ApiStatusCode.Unauthorized, 51017, "User is null");
        }

        // Project and sprint favorites are ordered newest first by Timestamp, and the helper
        // receives them in that order.
        var favorites = _favoriteRepository.Get(user.Id)
            .Select(x => x.Map())
            .Where(x => x.Type is EntityTypes.Project or EntityTypes.ProjectSprint)
            .OrderByDescending(x => x.Timestamp)
            .ToList();

        return _userFavoritesProjectsHelper.MapToFavoriteProjects(user, favorites);
    }

    /// <summary>
    /// Document and version ids pass only when HasRightsToDocuments returns as many ids as were
    /// asked for; asking for 3 and getting 2 back fails the whole set. Projects and sprints are
    /// left to the helper, and any other type, directories included, passes.
    /// </summary>
    private bool CheckRights(long[] ids, EntityTypes entityType, User user)
    {
        var hasRights = true;
        switch (entityType)
        {
            case EntityTypes.Document:
            case EntityTypes.DocumentVersion:
                var allDocument = _documentService.HasRightsToDocuments(user, AccessType.View, ids.ToList());
                if (allDocument.Count != ids.Length)
                {
                    hasRights = false;
                }

                break;
            case EntityTypes.Project:
            case EntityTypes.ProjectSprint:
                hasRights = _userFavoritesProjectsHelper.CheckRights(ids, entityType, user);
                break;
        }

        return hasRights;
    }
}
