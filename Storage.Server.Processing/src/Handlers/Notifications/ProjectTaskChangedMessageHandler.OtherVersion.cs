/*
 * Forwards a ProjectTaskChangedMessage to the project notification service, bracketed by start and
 * end log entries that carry the task id. A null message throws ArgumentNullException before
 * anything is logged. The same message type is also handled by
 * ProjectTaskChangedBellNotificationHandler.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Projects;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectTaskChangedMessageHandler : IMessageHandler<ProjectTaskChangedMessage>
{
    private readonly IProjectNotificationsService _projectNotificationsService;
    private readonly ILogger _logger;

    public ProjectTaskChangedMessageHandler(IProjectNotificationsService projectNotificationsService, ILoggerFactory factory)
    {
        _logger = factory.CreateLogger<ProjectTaskChangedMessageHandler>();
        _projectNotificationsService = projectNotificationsService;
    }
    
    public void Handle(ProjectTaskChangedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The IsEnabled check skips the log call entirely when Information logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start Handle taskId:{ProjectTaskId}", message.ProjectTask.Id);
        }
        // The task activity, new task, acting user and old task are passed through unchanged.
        _projectNotificationsService.Notify(message.ProjectTaskActivity, message.ProjectTask, message.User, message.OldProjectTask);
        
        // The end entry is written only when Notify returns. An exception from Notify propagates,
        // because nothing here catches it.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("End Handle taskId:{ProjectTaskId}", message.ProjectTask.Id);
        }
    }
}
