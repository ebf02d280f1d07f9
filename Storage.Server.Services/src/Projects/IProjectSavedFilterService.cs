using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

/// <summary>
/// Сервис работы с сохраненными фильтрами библиотеки проекта.
/// </summary>
public interface IProjectSavedFilterService
{
    /// <summary>
    /// Возвращает сохраненные фильтры библиотеки проекта.
    /// </summary>
    List<ProjectSavedFilter> GetList(long? projectId, User user);

    /// <summary>
    /// Возвращает сохраненный фильтр библиотеки проекта.
    /// </summary>
    ProjectSavedFilter Get(long id, User user);

    /// <summary>
    /// Создает фильтр библиотеки проекта.
    /// </summary>
    ProjectSavedFilter Create(SaveProjectSavedFilterRequest request, User user);

    /// <summary>
    /// Обновляет фильтр библиотеки проекта.
    /// </summary>
    ProjectSavedFilter Update(long id, SaveProjectSavedFilterRequest request, User user);

    /// <summary>
    /// Удаляет фильтр библиотеки проекта.
    /// </summary>
    void Delete(long id, User user);
}
