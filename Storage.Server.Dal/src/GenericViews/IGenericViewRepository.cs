using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Dal.GenericViews;

/// <summary>
/// Saved views of a user.
/// </summary>
public interface IGenericViewRepository
{
    GenericView Save(GenericView item);

    /// <summary>
    /// Views of the owner, narrowed by entity type, entity ids and view type where given.
    /// </summary>
    List<GenericView> GetByOwner(long userId, EntityTypes? entityType = null, ICollection<long>? entityIds = null, string? type = null);
}
