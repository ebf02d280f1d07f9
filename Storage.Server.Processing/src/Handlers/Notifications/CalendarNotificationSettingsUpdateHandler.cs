/*
 * Reacts to a change of a user's notification settings for one calendar by paging through that
 * calendar's events for the user and publishing one batch message per page to the bus. Handle
 * resolves the user, opens one data session that lives for the whole loop, and reads events in
 * pages of BATCH_SIZE. For each page it loads the user's customizations and keeps the events whose
 * default notifications may be refreshed. Each page then goes out as a
 * CreateNotificationsForEventsBatchMessage carrying the user id, so the notification work itself
 * happens in whatever consumes that message.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Events;
using Storage.Server.Services.Users;
using System.Text.Json;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileStorage.Core.Helpers;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class CalendarNotificationSettingsUpdateHandler:IMessageHandler<StartProcessingMassEventNotificationsMessage>
    {
        private readonly IEventRepository _eventRepository;
        private readonly IEventService _eventService;
        private readonly IUserService _userService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ISessionProvider _sessionProvider;
        private readonly IUserEventNotificationsRepository _eventNotificationsRepository;
        private readonly ICalendarService _calendarService;
        private readonly ILogger _logger;

        /// <summary>
        /// Page size for event reads; it is both the offset step and the stop test, so a page
        /// shorter than this ends the loop.
        /// </summary>
        private readonly int BATCH_SIZE = 100;

        public CalendarNotificationSettingsUpdateHandler(IEventRepository eventRepository, 
            IEventService eventService, 
            IUserService userService, 
            ISingleRmqBus singleRmqBus, 
            ISessionProvider sessionProvider,
            IUserEventNotificationsRepository eventNotificationsRepository,
            ICalendarService calendarService,
            ILoggerFactory loggerFactory)
        {
            _eventRepository = eventRepository;
            _eventService = eventService;
            _userService = userService;
            _singleRmqBus = singleRmqBus;
            _sessionProvider = sessionProvider;
            _eventNotificationsRepository = eventNotificationsRepository;
            _calendarService = calendarService;
            _logger = loggerFactory.CreateLogger<CalendarNotificationSettingsUpdateHandler>();
        }   

        public void Handle(StartProcessingMassEventNotificationsMessage message)
        {
            // A null message is dropped silently, while an unknown user below throws, so that
            // exception propagates to the caller of Handle.
            if (message is null)
            {
                return;
            }

            var user = _userService.Get(message.UserId, false);

            if (user is null)
            {
                throw new ArgumentException("Unable to find user");
            }
            
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger
                    .LogInformation("Handling settings update for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
            }
            
            var i = 0;

            var noDefaultForUser = message.PreviouseNotifications.IsNullOrEmpty() && !message.CurrentNotifications.IsNullOrEmpty();
            
            // One session is shared by every page read and is disposed when Handle returns,
            // including after an exception.
            using var session = _sessionProvider.Get();

            List<EventDetailShortInfo> notFilteredEvents;

            do
            {
                List<EventDetailShortInfo> toCreate = new();
                List<EventDetailShortInfo> toUpdate = new();

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger
                        .LogInformation("Finding events for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
                }

                // The offset is BATCH_SIZE * i: with 250 events the reads start at offsets 0, 100
                // and 200 and return 100, 100 and 50 rows, and the short last page ends the
                // do-while.
                notFilteredEvents =
                    _eventRepository.GetShortEventDetails(message.CalendarId, user.Id, BATCH_SIZE * i, BATCH_SIZE,
                        session);

                // An empty page breaks before anything is published. That happens when there are
                // no events, or when the total is an exact multiple of BATCH_SIZE (with 200 events
                // the third read at offset 200 returns nothing), so no empty batch is sent.
                if (!notFilteredEvents.FastAny())
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger
                            .LogInformation("No events for {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
                    }
                    
                    break;
                }
                
                var eventIds = notFilteredEvents.Select(d => d.Id).ToList();

                var eventCustomizations = _eventRepository.GetCustomizations(eventIds, user.Id);

                foreach (var detailShortInfo in notFilteredEvents)
                {
                    var customization =
                        eventCustomizations.FirstOrDefault(e => e.EventId == detailShortInfo.Id);

                    // An event is refreshed when the user has no customization for it or the
                    // customization allows default notifications to be updated; events whose
                    // customization opts out are left out of the batch.
                    if (customization is null || customization.UpdateDefaultNotifications)
                    {
                        toUpdate.Add(detailShortInfo);
                    }
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger
                        .LogInformation("Sending batch for user {UserId} for calendar {MessageCalendarId}", user.Id, message.CalendarId);
                }
                
                var outputMessage = new CreateNotificationsForEventsBatchMessage()
                {
                    CreateForEvents = toCreate,
                    UpdateForEvents = toUpdate,
                    UserId = user.Id,
                };

                // Indented JSON serialization runs only inside the IsEnabled check, so its cost is
                // paid only when Information logging is on.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger
                        .LogInformation("Message:\n{0}",
                            JsonSerializer.Serialize(outputMessage, new JsonSerializerOptions() {WriteIndented = true}));
                }
                
                // One message is published per page before the next page is read, so a failure
                // partway through leaves earlier batches already published.
                _singleRmqBus.Publish(outputMessage);

                i++;
            } while (notFilteredEvents.Count >= BATCH_SIZE);
        }
    }
}
