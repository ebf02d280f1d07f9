/*
 * Records bell notifications for a changed project task by passing the activity, the new task, the
 * acting user and the previous task to the bell notifications service. A null message throws
 * before any call is made.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectTaskChangedBellNotificationHandler(IBellNotificationsService bellNotificationsService):IMessageHandler<ProjectTaskChangedMessage>
{
    private readonly IBellNotificationsService _bellNotificationsService = bellNotificationsService;

    public void Handle(ProjectTaskChangedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _bellNotificationsService.SaveProjectTaskNotifications(message.ProjectTaskActivity, message.ProjectTask, message.User, message.OldProjectTask);
    }
}
