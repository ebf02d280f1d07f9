using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Per-user event categories; every lookup and delete is scoped by the owner id.
/// </summary>
public interface IEventCategoryRepository
{
    /// <summary>
    /// Сохранение категории события.
    /// </summary>
    /// <param name="data">Категория события.</param>
    /// <returns>Категория события.</returns>
    EventCategory Save(EventCategory data);

    /// <summary>
    /// Получение информации о категориях событий пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <returns>Информация о категориях событий пользователя.</returns>
    List<EventCategory> Get(long userId);

    /// <summary>
    /// Получение категории по идентификатору.
    /// </summary>
    /// <param name="id">Идентификатор</param>
    /// <param name="userId">Ид владельца</param>
    /// <returns>Категория</returns>
    EventCategory Get(long id, long userId);

    /// <summary>
    /// Удаление категории события.
    /// </summary>
    /// <param name="categoryId">Идентификатор категории.</param>
    /// <param name="userId">Владелец категории</param>
    void Delete(long categoryId, long userId);

    /// <summary>
    /// Копирует категории события первого календаря пользователя
    /// </summary>
    /// <param name="user">Пользователь</param>
    void Copy(User user);
}
