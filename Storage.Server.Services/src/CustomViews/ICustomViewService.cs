/*
 * Contract for saved views owned by a user, tied to entity types and optional entity ids. Views
 * can be saved, have their value or order updated, be read by owner, entity or defaults, and be
 * removed singly or per entity.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Services.CustomViews;

/// <summary>
/// Сервис сохраненных представлений
/// </summary>
public interface ICustomViewService
{
    CustomView Save(CustomView item, User user);
    void UpdateValue(long id, object value, User user);
    void ChangeOrder(long id, long order, User user);
    CustomView Get(User user, long id);
    /// <summary>
    /// entityType, entityIds and type are optional filters defaulting to null.
    /// </summary>
    List<CustomView> GetByOwner(User user, EntityTypes? entityType = null, List<long> entityIds = null,
        string type = null);
    List<ShortCustomView> GetShortItems(User user, EntityTypes entityType, List<long> entityIds = null);
    /// <summary>
    /// Takes no user; types defaults to null.
    /// </summary>
    List<CustomView> GetDefaultItems(EntityTypes entityType, string[] types = null);
    List<CustomView> GetByEntityIds(User user, EntityTypes entityType, List<long> entityIds);
    void Remove(long id, User user);

    /// <summary>
    /// Удаляет представление по идентификатору и
    /// </summary>
    /// <param name="entityId"></param>
    /// <param name="type"></param>
    /// <param name="user"></param>
    void RemoveByEntity(long entityId, EntityTypes type, User user);
}
