using Storage.Server.Contracts;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Entity types written to EventNotifications."EntityType"; the numbers of EntityTypes, which
/// EventNotification.EntityType reads back.
/// </summary>
public enum EventMessageEntityType
{
    /// <summary> A calendar event (EntityTypes.Event) </summary>
    Event = (int)EntityTypes.Event
}
