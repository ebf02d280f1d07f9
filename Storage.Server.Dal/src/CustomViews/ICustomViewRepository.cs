/*
 * Declares saved custom views per user and entity: saving, JSON value updates, reordering, lookups
 * by owner or entity ids, short and default forms, and removal by id or entity.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Dal.CustomViews;

public interface ICustomViewRepository
{
    CustomView Save(CustomView item);
    void UpdateValue(long id, string json);
    void ChangeOrder(long id, long order, long userId);
    CustomView Get(long id, long userId);
    /// <summary>
    /// Only userId is required; every other filter defaults to null.
    /// </summary>
    List<CustomView> GetByOwner(long userId, EntityTypes? entityType = null, List<long> entityIds = null, string type = null);
    List<ShortCustomView> GetShortItems(List<long> entityIds, EntityTypes entityType, long userId);
    List<CustomView> GetByEntityIds(List<long> entityIds, EntityTypes entityType, long userId);
    List<CustomView> GetDefaultItems(EntityTypes entityType, string[] types = null);
    void Remove(long id);
    void RemoveByEntity(long entityId, EntityTypes type);
}
