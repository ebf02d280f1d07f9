using System.Collections.Generic;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

/// <summary>
/// Event categories per user. Reads by id and deletes take the owning userId alongside the category
/// id.
/// </summary>
public interface IEventCategoryRepository
{
    /// <summary>
    /// Добавляет запись в таблицу категорий
    /// </summary>
    /// <param name="data">Данные для вставки</param>
    /// <returns>Вставленная запись</returns>
    EventCategory Save(EventCategory data);

    /// <summary>
    /// Получить категории событий пользователя
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    List<EventCategory> Get(long userId);

    /// <summary>
    /// Получить категорию
    /// </summary>
    /// <param name="id">Id категории</param>
    /// <param name="userId">пользователя</param>
    EventCategory Get(long id, long userId);

    /// <summary>
    /// Удаляет категорию события
    /// </summary>
    /// <param name="categoryId">Категория</param>
    /// <param name="userId">Пользователь которому принадлежит категория</param>
    void Delete(long categoryId, long userId);

    /// <summary>
    /// Создает дефолтные категории событий
    /// </summary>
    void Copy(Storage.Server.Contracts.Models.User user);
}
