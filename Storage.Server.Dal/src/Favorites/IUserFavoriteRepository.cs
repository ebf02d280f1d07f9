using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Favorites;

/// <summary>
/// Favourites stored per user and entity type. The ids are those of the favourited objects.
/// </summary>
public interface IUserFavoriteRepository
{
    /// <summary>
    /// Получить Id объектов, добавленных в избранное пользователем
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="type">Тип объектов</param>
    ICollection<long> GetIds(long userId, EntityTypes type);

    /// <summary>
    /// Добавить объекты в избранное
    /// </summary>
    /// <param name="ids">Id объектов</param>
    /// <param name="userId">Id пользователя</param>
    /// <param name="type">Тип объектов</param>
    void Add(long[] ids, long userId, EntityTypes type);

    /// <summary>
    /// Удалить объекты из избранного
    /// </summary>
    /// <param name="ids">Id объектов</param>
    /// <param name="userId">Id пользователя</param>
    /// <param name="type">Тип объектов</param>
    void Remove(long[] ids, long userId, EntityTypes type);

    /// <summary>
    /// Takes no userId, so it removes these ids from every user's favourites of the given type.
    /// </summary>
    void Remove(List<long> ids, EntityTypes type);

    /// <summary>
    /// Удалить из избранного все объекты пользователя
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    void RemoveAll(long userId);

    /// <summary>
    /// Удалить из избранного все объекты пользователя указанного типа
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="type">Тип избранного объекта</param>
    void RemoveAll(long userId, EntityTypes type);

    /// <summary>
    /// Возвращает объекты пользователя определенного типа
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="type">Тип объектов</param>
    List<UserFavorite> Get(long userId, EntityTypes type);

    /// <summary>
    /// Возвращает объекты пользователя
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    List<UserFavorite> Get(long userId);
}
