using System.Collections.Generic;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Settings are kept per project id.
    /// </summary>
    public interface IProjectSettingsService
    {
        /// <summary>
        /// Получить настройки проекта
        /// </summary>
        Dictionary<long, ProjectSettingsModel> Get(IEnumerable<long> projectIds);

        /// <summary>
        /// Сохранить настройки проекта
        /// </summary>
        void Save(long projectId, ProjectSettingsModel settings);

        /// <summary>
        /// Удалить настройки проекта
        /// </summary>
        void Delete(long projectId);

        /// <summary>
        /// Проверить что фича включена в настройках проекта
        /// </summary>
        bool IsEnabledFeature(long projectId, ProjectFeatures feature);
    }
}
