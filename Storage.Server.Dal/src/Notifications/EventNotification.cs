/*
 * Describes one entity's event notification: key, hash, date, status and string parameters as an
 * ordered pair list that allows duplicate names.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Notifications;

public sealed class EventNotification
{
    public long Id { get; set; }
    public long EntityId { get; set; }
    public EntityTypes EntityType { get; set; }
    public string Key { get; set; }
    public string Hash { get; set; }
    public DateTime Date { get; set; }
    public EventNotificationStatus Status { get; set; }
    public List<KeyValuePair<string, string>> Params { get; set; }
}
