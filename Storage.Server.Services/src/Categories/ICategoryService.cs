using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Categories;

/// <summary>
/// Сервис бизнес-логики Категорий
/// </summary>
public interface ICategoryService
{
    /// <summary>
    /// Создает или сохраняет существующую категорию
    /// </summary>
    /// <param name="item"></param>
    /// <param name="user"></param>
    Category Save(Category item, User user);

    /// <summary>
    /// Получает категорию по идентификатору
    /// </summary>
    /// <param name="id"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    Category Get(long id, User user);

    /// <summary>
    /// Получает список доступных категорий. Строится на основании прав текущего пользователя.
    /// Далее, дополнительно можно отфильтровать по типам объектов методом <see cref="GetByType"/>
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    List<Category> GetAvailable(User user);

    /// <summary>
    /// Фильтрует категории по списку, доступных текущему пользователю, по типу объектов.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    List<Category> GetByType(CategoryType type, User user);
    /// <summary>
    /// Takes only a customer id and no user, so results are not limited by one user's rights.
    /// </summary>
    List<Category> GetForPolicies(long customerId);

    /// <summary>
    /// Возвращает все привязанные к объекту категории
    /// </summary>
    /// <param name="entityId"></param>
    /// <param name="entityType"></param>
    /// <param name="user"></param>
    /// <param name="size"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    EntityCategoryWebModel GetByEntity(long entityId, EntityTypes entityType, User user, int size = 100, int offset = 0);

    /// <summary>
    /// Копирует связки с категориями из одного документа - в другой
    /// </summary>
    /// <param name="fromEntityId"></param>
    /// <param name="toEntityId"></param>
    /// <param name="entityType"></param>
    /// <param name="user"></param>
    void CopyCategories(long fromEntityId, long toEntityId, EntityTypes entityType, User user);

    /// <summary>
    /// Удаляет категории из списка
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="user"></param>
    void Remove(List<long> ids, User user);

    /// <summary>
    /// Возвращает доступы для категории
    /// </summary>
    /// <param name="id"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    CategoryRights GetRights(long id, User user);

    /// <summary>
    /// Сохраняет доступы для категории с учетом переданного режима гибридной модели.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="request"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    CategoryRights SaveRights(long id, SaveCategoryRightsRequest request, User user);
}
