/*
 * Runs two independent notification jobs on each execution: first the ongoing user event
 * notifications, then calendar event reminder reports inside a session taken from the session
 * provider. Each job has its own try/catch, so a failure in the first still lets the second run.
 * Errors are logged and never rethrown to the caller.
 */
using System;
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Events;
using Storage.Server.Dal;

namespace Storage.Server.Processing.Commands;

public sealed class NotificationsAlertCommand : ICommand
{
    #region fields

    private readonly IUserEventNotificationsService _notificationsService;
    private readonly ILogger _logger;
    private readonly ICalendarEventNotificationDispatcher _dispatcher;
    private readonly ISessionProvider _sessionProvider;

    #endregion



    #region .cctor

    public NotificationsAlertCommand(IUserEventNotificationsService notificationsService, 
        ILoggerFactory loggerFactory, ICalendarEventNotificationDispatcher dispatcher, ISessionProvider sessionProvider)
    {
        _notificationsService = notificationsService;
        _dispatcher = dispatcher;
        _sessionProvider = sessionProvider;
        _logger = loggerFactory.CreateLogger<NotificationsAlertCommand>();
    }

    #endregion



    #region public functions

    public void Execute()
    {
        try
        {
            _notificationsService.Notify();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Process ongoing notifications error, {EMessage}", ex.Message);
        }

        try
        {
            // The session is disposed when this block ends, right after the reminder reports are
            // processed, including when they throw.
            using var sessionContext = _sessionProvider.Get();
            _dispatcher.ProcessReminderReports(sessionContext);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Process event reminders error");
        }
    }
    #endregion
    #region IDispose implementation

    public void Dispose()
    {
    }

    #endregion
}
