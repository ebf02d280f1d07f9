/*
 * Removes stored favorites for a batch of project ids or a batch of sprint ids; each method
 * returns early when FastAny reports no items, and otherwise makes one repository removal call
 * tagged with the entity type, passing no user id.
 */
using Storage.Server.Dal.Favorites;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.UserFavorites;

public sealed class UserFavoritesCleanupHelper(IUserFavoriteRepository userFavoriteRepository) : IUserFavoritesCleanupHelper
{
    public void RemoveProjectsFromFavorites(List<long> projectIds)
    {
        if (projectIds.FastAny() == false)
        {
            return;
        }

        userFavoriteRepository.Remove(projectIds, EntityTypes.Project);
    }

    public void RemoveSprintsFromFavorites(List<long> sprintIds)
    {
        if (sprintIds.FastAny() == false)
        {
            return;
        }

        userFavoriteRepository.Remove(sprintIds, EntityTypes.Sprint);
    }
}
