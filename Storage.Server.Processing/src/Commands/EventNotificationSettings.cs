/*
 * Configuration shape for event notifications: a list of items, each holding a name, an integer
 * interval and a message-settings key, exposed through the interface.
 */
using System.Collections.Generic;

namespace Storage.Server.Processing.Commands;

public interface IEventNotificationSettings
{
    public List<EventNotificationItem> Items { get; set; }
}

public sealed class EventNotificationSettings : IEventNotificationSettings
{
    public List<EventNotificationItem> Items { get; set; }
}

public sealed class EventNotificationItem
{
    public int Interval { get; set; }
    public string Name { get; set; }
    public string MessageSettingsKey { get; set; }
}
