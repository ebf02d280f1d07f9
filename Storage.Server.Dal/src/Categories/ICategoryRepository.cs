/*
 * Declares category storage: saving, full or short reads by id list, filtering by optional type
 * and customer for a user, policy lookups, and removal.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Categories;

namespace Storage.Server.Dal.Categories;

public interface ICategoryRepository
{
    Category Save(Category item);
    List<Category> Get(List<long> ids);
    List<CategoryShort> GetShorts(List<long> ids);
    /// <summary>
    /// offset and size page the rows for one entity; directoryId may be null.
    /// </summary>
    List<CategoryEntityPageRow> GetByEntityPage(long entityId, EntityTypes entityType, long? directoryId, int offset,
        int size);
    List<Category> GetByType(CategoryType? type, long? customerId, User user);
    List<Category> GetForPolicies(long customerId);
    void UpdateAssignmentAvailability(long id, CategoryAssignmentAvailability availability);
    void Remove(List<long> ids);
}
