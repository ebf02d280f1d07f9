using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Favorites;

/// <summary>
/// Favourites per user and entity type; ids refer to entries in Documents.
/// </summary>
public interface IUserFavoriteRepository
{
    /// <summary>
    /// Добавление объектов в избранное
    /// </summary>
    /// <param name="ids">Идентификаторы объекта в Documents</param>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="type">Тип избранной сущности (папка/документ)</param>
    void Add(long[] ids, long userId, EntityTypes type);

    /// <summary>
    /// Удаление объектов из избранного
    /// </summary>
    /// <param name="ids">Идентификаторы объекта в Documents</param>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="type">Тип избранной сущности (папка/документ)</param>
    void Remove(long[] ids, long userId, EntityTypes type);
    
    /// <summary>
    /// Удаление объектов из избранного
    /// </summary>
    /// <param name="ids">Идентификаторы объекта в Documents</param>
    /// <param name="type">Тип избранной сущности (папка/документ)</param>
    void Remove(List<long> ids, EntityTypes type);

    /// <summary>
    /// Удалить все объекты из избранного
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    void RemoveAll(long userId);

    /// <summary>
    /// Удалить все объекты из избранного
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="type">Тип избранной сущности (папка/документ)</param>
    void RemoveAll(long userId, EntityTypes type);

    /// <summary>
    /// Возвращает избранное по фильтру
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="type">Тип избранной сущности (папка/документ)</param>
    /// <returns>Список избранного</returns>
    List<UserFavorite> Get(long userId, EntityTypes type);
    
    /// <summary>
    /// Returns favorite items by filter.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <returns>Favorite item collection.</returns>
    List<UserFavorite> Get(long userId);
}
