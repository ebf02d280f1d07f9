/*
 * Runs the notification service's event notification sending once per execution. Any exception is
 * logged with its message instead of escaping Execute, and nothing is retried within the run.
 */
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Impl.Notifications;

namespace Storage.Server.Processing.Commands;

public sealed class SendEventNotificationCommand : ICommand
{
    #region Injects

    private INotificationService _notificationService;
    private readonly ILogger _logger;

    #endregion

    public SendEventNotificationCommand(INotificationService notificationService, ILoggerFactory loggerFactory)
    {
        _notificationService = notificationService;
        _logger = loggerFactory.CreateLogger<SendEventNotificationCommand>();
    }

    #region ICommand Members

    public void Execute()
    {
        try
        {
            _notificationService.SendEventNotifications();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Send event notifications error, {ExMessage}", ex.Message);
        }
    }

    public void Dispose()
    {
    }

    #endregion
}
