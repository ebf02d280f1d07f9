/*
 * Runs one round of event notifications through the notification service.
 */
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Impl.Notifications;

namespace Storage.Server.Processing.Commands;

// ReSharper disable once UnusedType.Global - it is used via assembly
public sealed class SendEventNotificationCommand : ICommand
{
    private INotificationService _notificationService;
    private readonly ILogger _logger;

    public SendEventNotificationCommand(INotificationService notificationService, ILoggerFactory loggerFactory)
    {
        _notificationService = notificationService;
        _logger = loggerFactory.CreateLogger<SendEventNotificationCommand>();
    }

    public void Execute()
    {
        try
        {
            // Any exception is logged with its message and swallowed, so Execute returns normally
            // after a failure and the caller never sees it.
            _notificationService.SendEventNotifications();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Send event notifications error, {ExMessage}", exception.Message);
        }
    }

    public void Dispose()
    {
    }
}
