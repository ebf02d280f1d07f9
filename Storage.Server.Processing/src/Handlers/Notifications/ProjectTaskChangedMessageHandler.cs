/*
 * Sends project notifications for a changed task by delegating to the project notifications
 * service, with start and end log entries that carry the task id.
 * ProjectTaskChangedBellNotificationHandler consumes the same message type for bell notifications;
 * this handler covers the project notifications path.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Projects;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectTaskChangedMessageHandler(IProjectNotificationsService projectNotificationsService, 
    ILoggerFactory factory) : IMessageHandler<ProjectTaskChangedMessage>
{
    private readonly ILogger _logger = factory.CreateLogger<ProjectTaskChangedMessageHandler>();
    private readonly IProjectNotificationsService _projectNotificationsService = projectNotificationsService;

    public void Handle(ProjectTaskChangedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start Handle taskId:{ProjectTaskId}", message.ProjectTask.Id);
        }

        // If Notify throws, the end entry is not written, so a start entry with no matching end
        // marks a failed task.
        _projectNotificationsService.Notify(message.ProjectTaskActivity, message.ProjectTask, message.User,
            message.OldProjectTask);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("End Handle taskId:{ProjectTaskId}", message.ProjectTask.Id);
        }
    }
}
