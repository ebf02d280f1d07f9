/*
 * Sends an email for each event in a SendEventNotificationMessage and records the outcome per
 * event. Events are handled one at a time in their own try block, so a failure is logged and
 * marked Error without stopping the remaining events. Sprint events are sent like the others but
 * never get a status update.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class SendEmailEventNotificationMessageHandler : IMessageHandler<SendEventNotificationMessage>
{
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly INotificationService _notificationService;
    private readonly ILogger _logger;

    public SendEmailEventNotificationMessageHandler(IEmailNotifyService emailNotifyService, ILoggerFactory loggerFactory, INotificationService notificationService)
    {
        _emailNotifyService = emailNotifyService;
        _logger = loggerFactory.CreateLogger<SendEmailEventNotificationMessageHandler>();
        _notificationService = notificationService;
    }

    public void Handle(SendEventNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // An event list with no items returns at once, without sending or updating anything.
        if (!message.Events.FastAny())
        {
            return;
        }

        foreach (EventNotification item in message.Events)
        {
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Start send notify: {ItemEntityId}, EntityType: {ItemEntityType} ", item.EntityId, item.EntityType);
                }
                
                // The send service reports the result for this event, and that status is stored
                // through the notification service.
                EventNotificationStatus status = _emailNotifyService.SendEventNotification(item, message.User);
                // Sprint events get no status update, both here on success and in the catch below.
                if (item.EntityType != EntityTypes.Sprint)
                {
                    _notificationService.UpdateEventStatus(item.Id, status);
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown: the event is marked Error, the failure is logged,
                // and the loop moves on to the next event.
                if (item.EntityType != EntityTypes.Sprint)
                {
                    _notificationService.UpdateEventStatus(item.Id, EventNotificationStatus.Error);
                }
                _logger.LogError(e, "Send email notify error for EntityId: {ItemEntityId}, EntityType: {ItemEntityType} ", item.EntityId, item.EntityType);
            }
        }
    }
}
