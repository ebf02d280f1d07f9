using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Categories;

/// <summary>
/// Сервис работы с категориями и привязками объектов к ним
/// </summary>
public interface ICategoryLinkService
{
    /// <summary>
    /// Связка категории к объекту
    /// </summary>
    /// <param name="categoryId"></param>
    /// <param name="entityId"></param>
    /// <param name="entityType"></param>
    /// <param name="user"></param>
    void AssignCategory(long categoryId, long entityId, EntityTypes entityType, User user);

    /// <summary>
    /// Удаляет связь объекта со всеми категориями
    /// </summary>
    /// <param name="entityId"></param>
    /// <param name="entityType"></param>
    /// <param name="user"></param>
    void RemoveLinkByEntity(long entityId, EntityTypes entityType, User user);

    /// <summary>
    /// Удаляет связь объекта со категорией
    /// </summary>
    /// <param name="categoryId"></param>
    /// <param name="entityId"></param>
    /// <param name="entityType"></param>
    /// <param name="user"></param>
    void RemoveLink(long categoryId, long entityId, EntityTypes entityType, User user);
}
