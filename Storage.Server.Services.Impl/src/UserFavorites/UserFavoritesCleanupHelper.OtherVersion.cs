/*
 * Removes favourite entries for lists of project or sprint ids, passing the ids to the favourites
 * repository tagged with the matching entity type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Favorites;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.UserFavorites;

public sealed class UserFavoritesCleanupHelper : IUserFavoritesCleanupHelper
{
    private readonly IUserFavoriteRepository _userFavoriteRepository;

    public UserFavoritesCleanupHelper(IUserFavoriteRepository userFavoriteRepository)
    {
        _userFavoriteRepository = userFavoriteRepository;
    }

    public void RemoveProjectsFromFavorites(List<long> projectIds)
    {
        // Skips the repository call when the list has no items, so an empty list never reaches
        // Remove.
        if (!projectIds.FastAny())
        {
            return;
        }
        _userFavoriteRepository.Remove(projectIds, EntityTypes.Project);
    }

    public void RemoveSprintsFromFavorites(List<long> sprintIds)
    {
        if (!sprintIds.FastAny())
        {
            return;
        }
        _userFavoriteRepository.Remove(sprintIds, EntityTypes.ProjectSprint);
    }
}
