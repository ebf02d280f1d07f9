using System.Collections.Generic;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// Saved filters, scoped by customer and owner.
/// </summary>
public interface IProjectSavedFilterRepository
{
    /// <summary>
    /// Получить сохранённый фильтр по id
    /// </summary>
    ProjectSavedFilterEntity? Get(long id, int customerId);

    /// <summary>
    /// Список фильтров, доступных текущему пользователю: свои + shared.
    /// Если  projectId = null — возвращает только текстовые фильтры
    /// </summary>
    List<ProjectSavedFilterEntity> GetAvailable(int customerId, long ownerId, long? projectId);

    /// <summary>
    /// Количество фильтров владельца (для лимита)
    /// </summary>
    int CountByOwner(long ownerId);

    /// <summary>
    /// Проверка существования фильтра с таким именем у владельца.
    /// </summary>
    bool ExistsByName(long ownerId, string name, long excludeId);

    /// <summary>
    /// Создать фильтр. Возвращает id
    /// </summary>
    long Insert(ProjectSavedFilterEntity item);

    /// <summary>
    /// Обновить фильтр
    /// </summary>
    void Update(ProjectSavedFilterEntity item);

    /// <summary>
    /// Удалить фильтр
    /// </summary>
    void Delete(long id);
}
