/*
 * Emails each event notification in a message on behalf of the message's user and records the
 * resulting status for each one. Every notification runs in its own try block, so a failure is
 * logged and marked as Error without stopping the rest of the batch. Notifications whose entity
 * type is EMailOutbox or EMailOutboxSMTPSettings are sent but never get a status update.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class SendEmailEventNotificationMessageHandler(IEmailNotifyService emailNotifyService, ILoggerFactory loggerFactory, INotificationService notificationService)
    : IMessageHandler<SendEventNotificationMessage>
{
    private readonly IEmailNotifyService _emailNotifyService = emailNotifyService;
    private readonly ILogger _logger = loggerFactory.CreateLogger<SendEmailEventNotificationMessageHandler>();
    private readonly INotificationService _notificationService = notificationService;

    public void Handle(SendEventNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Returns early when FastAny finds no events, so nothing is logged or sent.
        if (!message.Events.FastAny())
        {
            return;
        }

        foreach (EventNotification? notification in message.Events)
        {
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Start send notify: {ItemEntityId}, EntityType: {ItemEntityType} ",
                        notification.EntityId, notification.EntityType);
                }
                // When SendEventNotification throws, the status update below is skipped and the
                // catch block records Error instead.
                EventNotificationStatus status = _emailNotifyService.SendEventNotification(notification, message.User);

                if (notification.EntityType != EntityTypes.EMailOutbox &&
                    notification.EntityType != EntityTypes.EMailOutboxSMTPSettings)
                {
                    _notificationService.UpdateEventStatus(notification.Id, status);
                }
            }
            catch (Exception ex)
            {
                // The Error update runs inside the catch, so if UpdateEventStatus throws here, the
                // exception leaves the loop and the remaining notifications are not processed.
                if (notification.EntityType != EntityTypes.EMailOutbox && 
                    notification.EntityType != EntityTypes.EMailOutboxSMTPSettings)
                {
                    _notificationService.UpdateEventStatus(notification.Id, EventNotificationStatus.Error);
                }
                _logger.LogError(ex, "Send email notify error for EntityId: {ItemEntityId}, EntityType: {ItemEntityType} ",
                    notification.EntityId, notification.EntityType);
            }
        }
    }
}
