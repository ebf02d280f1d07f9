using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;

namespace Storage.Server.Dal.Categories;

/// <summary>
/// Links categories to entities; a link is identified by category, entity id and entity type.
/// </summary>
public interface ICategoryEntityLinkRepository
{
    CategoryEntityLink Get(long categoryId, long entityId, EntityTypes entityType);
    List<CategoryEntityLink> GetByEntities(List<long> entityIds, EntityTypes entityType);
    CategoryEntityLink Save(CategoryEntityLink item);
    void RemoveById(List<long> ids);
    /// <summary>
    /// With categoryType null, links of every category type are removed for the entity; with ownerId,
    /// only links to categories that user owns.
    /// </summary>
    void RemoveByEntity(long entityId, EntityTypes entityType, CategoryType? categoryType = null, long? ownerId = null);
    void Remove(long categoryId, long entityId, EntityTypes entityType);
}
