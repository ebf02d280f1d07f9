/*
 * Contract for recording notification errors and reading them by id, by subscribed entity event or
 * page by page.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface ISubscribedEntityEventNotificationErrorsRepository
{
    SubscribedEntityEventNotificationErrorsModel AddNotificationError(SubscribedEntityEventNotificationErrorsModel errorModel);

    SubscribedEntityEventNotificationErrorsModel GetNotificationErrorById(long id);

    ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrorsByEventId(long subscribedEntityEventId);

    /// <summary>
    /// With the defaults, reads the first 10 rows from offset 0.
    /// </summary>
    ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrors(int count = 10, int offset = 0);
}
