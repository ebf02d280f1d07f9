/*
 * Manages a user's favorites: adding, removing, listing and returning project-side items. Add and
 * remove with ids first run a per-type rights check, and return false without writing anything
 * when it fails. Listing loads every stored favorite of the user. It then asks the document and
 * directory services which document, attachment and directory ids are still readable, and drops
 * the rest, so favorites that became inaccessible disappear from results without being deleted.
 * Project and sprint favorites are handed to the projects helper, which attaches the project or
 * sprint data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Favorites;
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
    /// A failed rights check returns false, not an exception; only a null user throws.
    /// </summary>
    public bool CreateUserFavorites(long[] ids, EntityTypes entityType, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (!CheckRights(ids, entityType, user))
        {
            return false;
        }

        _favoriteRepository.Add(ids, user.Id, entityType);

        return true;
    }

    /// <summary>
    /// Passing no entityType loads favorites of every type; passing one narrows the repository
    /// query.
    /// </summary>
    public ICollection<UserFavoriteDataModel> GetUserFavorites(User user, EntityTypes? entityType = null)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Постфильтрация по отсутствию удалённых документов и каталогов среди избранных
        var allUserFavorites = (entityType is null
                ? _favoriteRepository.Get(user.Id)
                : _favoriteRepository.Get(user.Id, entityType.Value))
            .Select(DocumentsExtensions.Map).ToList();
        
        var documentFavorites = allUserFavorites.Where(x => 
            x.Type == (int) EntityTypes.Document ||
            x.Type == (int) EntityTypes.Attachment
        ).ToList();

        var directoryFavorites = allUserFavorites.Where(x => x.Type == (int) EntityTypes.Directory).ToList();
        
        // Each service is called once with the whole id list, even when that list is empty, and
        // the returned ids become a set for fast lookups in the filter below.
        var allowedDocumentIds =
            _documentService.HasRightsToDocuments(user, AccessType.Read, documentFavorites.Select(x => x.EntityId).ToList())
                .ToHashSet();
        
        var allowedDirectoryIds = _directoryService
            .HasRightsToDirectories(directoryFavorites.Select(x=>x.EntityId).ToList(), user, AccessType.Read)
            .ToHashSet();
        
        // Favorites of other types are kept as is. Documents, attachments and directories are kept
        // only when they are in the allowed sets. For example, Document 10 (allowed), Directory 20
        // (not allowed) and Project 30 leave Document 10 and Project 30.
        var userFavorites = allUserFavorites
            .Where(x =>
                  (x.Type != (int)EntityTypes.Document && x.Type != (int)EntityTypes.Attachment && x.Type != (int)EntityTypes.Directory) ||
                  ((x.Type == (int)EntityTypes.Document || x.Type == (int)EntityTypes.Attachment) && allowedDocumentIds.Contains(x.EntityId)) ||
                  (x.Type == (int)EntityTypes.Directory && allowedDirectoryIds.Contains(x.EntityId)))
            .ToList();

        return userFavorites;
    }

    public bool DeleteUserFavorites(long[] ids, EntityTypes entityType, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!CheckRights(ids, entityType, user))
        {
            return false;
        }

        _favoriteRepository.Remove(ids, user.Id, entityType);
        return true;
    }

    /// <summary>
    /// Clears every favorite of the given type for the user with no rights check; it returns true
    /// whatever the repository does without throwing.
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

    /// <summary>
    /// Unlike the other public methods, a null user raises ApiException with UnauthorizedOperation
    /// instead of ArgumentNullException.
    /// </summary>
    public ICollection<UserProjectsFavoritesDto> GetFavoriteProjectItems(User user)
    {
        if (user == null)
        {
            throw new ApiException(ApiStatusCode.UnauthorizedOperation, 51017, "User is null");
        }

        // Sorted newest first before mapping; the helper keeps input order, so the returned DTOs
        // stay newest first.
        var favoriteData = _favoriteRepository.Get(user.Id).Select(DocumentsExtensions.Map).Where(x =>
                x.Type == (int) EntityTypes.Project ||
                x.Type == (int) EntityTypes.Sprint)
            .OrderByDescending(x => x.Timestamp).ToList();
        var mappedData = _userFavoritesProjectsHelper.MapToFavoriteProjects(user, favoriteData);
        return mappedData;
    }
    /// <summary>
    /// Document and Attachment need read rights on every id. Project and Sprint are delegated to
    /// the projects helper. Directory and any other type fall through with true, so they pass
    /// unchecked.
    /// </summary>
    private bool CheckRights(long[] ids, EntityTypes entityType, User user)
    {
        bool hasRights = true;
        switch (entityType)
        {
            case EntityTypes.Document:
            case EntityTypes.Attachment:
                {
                    var hasRightsDocuments =
                        _documentService.HasRightsToDocuments(user, AccessType.Read, ids
                            .ToList());

                    // For ids [5, 6, 7] where only [5, 7] come back as readable, 2 differs from 3
                    // and the whole add or remove is refused.
                    if (hasRightsDocuments.Count != ids.Length)
                    {
                        // 1 нет прав -> запрет добавления
                        hasRights = false;
                    }
                    break;
                }
            case EntityTypes.Project:
            case EntityTypes.Sprint:
                {
                    hasRights = _userFavoritesProjectsHelper.CheckRights(ids, entityType, user);
                        
                    break;
                }
        }

        return hasRights;
    }
}
