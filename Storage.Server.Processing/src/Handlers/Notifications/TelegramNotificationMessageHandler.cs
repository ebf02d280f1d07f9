/*
 * Sends a Telegram notification for each incoming message by calling the notification service
 * synchronously, and logs any failure instead of rethrowing it.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class TelegramNotificationMessageHandler : IMessageHandler<SendTelegramNotificationMessage>
{
    private readonly ITelegramNotificationService _telegramService;
    private readonly Microsoft.Extensions.Logging.ILogger<TelegramNotificationMessageHandler> _logger;

    public TelegramNotificationMessageHandler(ITelegramNotificationService telegramService, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _telegramService = telegramService;
        _logger = loggerFactory.CreateLogger<TelegramNotificationMessageHandler>();
    }

    public void Handle(SendTelegramNotificationMessage message)
    {
        // A null message, or a message without a notification, is dropped silently and nothing is
        // logged.
        if (message?.Notification == null)
            return;
        try
        {
            // The asynchronous send is blocked on with GetAwaiter().GetResult(), so its exception
            // arrives unwrapped rather than as an AggregateException. The default value is passed
            // as the last argument.
            _telegramService.SendNotification(
                message.CustomerId,
                message.UserId,
                message.Notification,
                message.Lang,
                default).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telegram notification failed for user {UserId}", message.UserId);
        }
    }
}
