/*
 * Creates reminder notifications for events that start within the next 24 hours. For each event
 * that has a start date, and for each configured notification item, it builds a cache key from an
 * entity hash and the start time. When that key is not cached, it stores a Created notification
 * dated Interval minutes before the start through the notification service, then caches the key so
 * later runs skip it. The settings are fixed in the constructor, and any exception ends the run
 * with a log entry.
 */
#nullable enable
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Notifications;
using System;
using System.Collections.Generic;

namespace Storage.Server.Processing.Commands;

public sealed class EventNotificationCommand : ICommand, IDisposable
{
    private readonly ICache<string, EventNotification> _cacheEventNotification;
    private readonly IEventService _eventService;
    private readonly IEventNotificationSettings _notificationSettings;
    private readonly INotificationService _notificationService;
    private readonly ILogger _logger;

    private static string GetKey(string hash, DateTime date)
    {
        // Format "s" writes the sortable date-time with seconds and no zone, so an event moved to
        // another start time gets a new key and a new notification.
        return $"{hash}_{date:s}";
    }

    public EventNotificationCommand(IEventService eventService, INotificationService notificationService, ILoggerFactory loggerFactory
        , ICache<string, EventNotification> cacheEventNotification)
    {
        this._eventService = eventService;
        this._logger = loggerFactory.CreateLogger<EventNotificationCommand>();
        // Hard-coded to a single item with a 60-minute interval, so the inner loop runs once per
        // event.
        this._notificationSettings = new EventNotificationSettings
        {
            Items = new List<EventNotificationItem>
            {
                new()
                {
                    Name = "OneHour"
                    , Interval = 60
                    , MessageSettingsKey = "Email.OneHour"
                }
            }
        };
        this._notificationService = notificationService;
        this._cacheEventNotification = cacheEventNotification;
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        try
        {
            // The lookup window runs from now to 24 hours ahead, in UTC.
            var events = this._eventService.GetEvents(new EventDataRequest { StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow.AddHours(24) }, false);
            foreach (var e in events)
            {
                foreach (var item in this._notificationSettings.Items)
                {
                    // Both the cache key and the notification date derive from StartDate, so
                    // events without one are skipped.
                    if (e.StartDate.HasValue)
                    {
                        var hash = e.Id.GetEntityHash(EntityTypes.Event, item.MessageSettingsKey);
                        var key = GetKey(hash, e.StartDate.Value);
                        // This cache check is the only de-duplication here. The 86400-second
                        // lifetime set below equals the 24-hour lookup window.
                        if (!this._cacheEventNotification.IsExists(key))
                        {
                            var message = new EventNotification
                            {
                                Date = e.StartDate.Value.AddMinutes(-item.Interval),
                                EntityId = e.Id,
                                EntityType = EntityTypes.Event,
                                Hash = hash,
                                Key = item.MessageSettingsKey,
                                Status = EventNotificationStatus.Created
                            };
                            this._notificationService.AddEventNotifications(new List<EventNotification> { message });
                            // The cache is set only after the notification is added. If
                            // AddEventNotifications throws, nothing is cached and the next run
                            // tries again.
                            this._cacheEventNotification.SetValue(key, message, 86400);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // One failure stops every remaining event and item for this run.
            this._logger.LogError(ex, "Create event notifications error, {Exception} ", ex);
        }
    }
}
