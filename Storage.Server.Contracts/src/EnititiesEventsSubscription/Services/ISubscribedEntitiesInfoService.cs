/*
 * Contract that turns a collection of subscribed entity references into info DTOs in one call.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Services;

public interface ISubscribedEntitiesInfoService
{
    ICollection<SubscribedEntityInfoDto> GetEntitiesInfo(ICollection<SubscribedEntityDto> entities);
}
