/*
 * Storage access for notification delivery errors: errors can only be added, with no update or
 * delete, and are read by id, by their event, or in pages.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using System.Collections.Generic;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;

public interface ISubscribedEntityEventNotificationErrorsRepository
{
    SubscribedEntityEventNotificationErrorsModel AddNotificationError(SubscribedEntityEventNotificationErrorsModel errorModel);

    SubscribedEntityEventNotificationErrorsModel GetNotificationErrorById(long id);

    ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrorsByEventId(long subscribedEntityEventId);

    /// <summary>
    /// With the defaults this returns up to 10 errors from offset 0; an offset of 20 skips the
    /// first two pages of 10.
    /// </summary>
    ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrors(int count = 10, int offset = 0);
}
