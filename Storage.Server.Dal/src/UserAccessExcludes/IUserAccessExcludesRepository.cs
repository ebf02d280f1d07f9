using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.UserAccessExcludes;

/// <summary>
/// Exclusions are keyed by user, entity type and entity id.
/// </summary>
public interface IUserAccessExcludesRepository
{
    /// <summary>
    /// Сохранить сущности исключения по переданному списку ID.
    /// </summary>
    List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user);

    /// <summary>
    /// Получить сущности исключения по идентификаторам пользователя и типу сущности.
    /// </summary>
    List<long> Get(long userId, EntityTypes type, List<long> entityIds);

    /// <summary>
    /// Удалить сущности исключения по переданному списку ID.
    /// </summary>
    void RemoveByIds(List<long> ids);

    /// <summary>
    /// Удалить сущности исключения по идентификаторам пользователя и типу сущности.
    /// </summary>
    void Remove(long userId, EntityTypes type, List<long> entityIds);
}
