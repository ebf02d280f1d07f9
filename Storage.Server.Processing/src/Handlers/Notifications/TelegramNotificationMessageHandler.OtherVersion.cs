/*
 * Sends a Telegram notification for a customer and user by calling the async Telegram service and
 * blocking until it finishes. A null message, or one without a Notification, is ignored. Failures
 * are logged with the user id and do not reach the caller.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class TelegramNotificationMessageHandler : IMessageHandler<SendTelegramNotificationMessage>
{
    private readonly ITelegramNotificationService _telegramService;
    private readonly ILogger<TelegramNotificationMessageHandler> _logger;

    public TelegramNotificationMessageHandler(ITelegramNotificationService telegramService, ILoggerFactory loggerFactory)
    {
        _telegramService = telegramService;
        _logger = loggerFactory.CreateLogger<TelegramNotificationMessageHandler>();
    }

    public void Handle(SendTelegramNotificationMessage message)
    {
        // A null message or a null Notification returns without sending and without logging.
        if (message?.Notification is null)
        {
            return;
        }

        try
        {
            // GetAwaiter().GetResult() blocks this thread until the send completes and rethrows
            // the task's own exception rather than an AggregateException. CancellationToken.None
            // means the wait cannot be cancelled.
            _telegramService.SendNotification(message.CustomerId, message.UserId, message.Notification, message.Lang, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the handler returns normally after a
            // failed send.
            _logger.LogError(e, "Telegram notification failed for user {UserId}", message.UserId);
        }
    }
}
