using System.Collections.Generic;

namespace Storage.Server.Services.UserFavorites.Helpers
{
    /// <summary>
    /// Сервис для очистки избранного при удалении проектов и спринтов
    /// </summary>
    public interface IUserFavoritesCleanupHelper
    {
        /// <summary>
        /// Удаляет проекты из избранного всех пользователей (используется при удалении проекта)
        /// </summary>
        /// <param name="projectIds">Идентификаторы удаляемых проектов</param>
        void RemoveProjectsFromFavorites(List<long> projectIds);

        /// <summary>
        /// Удаляет спринты из избранного всех пользователей (используется при удалении спринта)
        /// </summary>
        /// <param name="sprintIds">Идентификаторы удаляемых спринтов</param>
        void RemoveSprintsFromFavorites(List<long> sprintIds);
    }
}
