/*
 * Contract for saving generic views and listing them either for a given user or by owner id. The
 * entity type, entity ids and type filters are optional and default to null.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Services.GenericViews;

public interface IGenericViewService
{
    GenericView Save(GenericView item, User user);
    List<GenericView> GetForUser(User user, EntityTypes? entityType = null, ICollection<long> entityIds = null, string type = null);
    List<GenericView> GetByOwner(long userId, EntityTypes? entityType = null, ICollection<long> entityIds = null, string type = null);
}
