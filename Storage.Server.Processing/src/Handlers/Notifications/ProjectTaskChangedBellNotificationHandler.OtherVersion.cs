/*
 * Records bell notifications for a changed project task by passing the activity, the new task, the
 * acting user and the old task to the bell notification service. The same message type is also
 * handled by ProjectTaskChangedMessageHandler in this document.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectTaskChangedBellNotificationHandler : IMessageHandler<ProjectTaskChangedMessage>
{
    private readonly IBellNotificationsService _bellNotificationsService;

    public ProjectTaskChangedBellNotificationHandler(IBellNotificationsService bellNotificationsService)
    {
        _bellNotificationsService = bellNotificationsService;
    }

    public void Handle(ProjectTaskChangedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // There is no catch here, so a failure in the service reaches the caller.
        _bellNotificationsService.SaveProjectTaskNotifications(message.ProjectTaskActivity, message.ProjectTask, message.User, message.OldProjectTask);
    }
}
