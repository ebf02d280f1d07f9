/*
 * Records bell notifications for a project sprint change by handing the new sprint, the acting
 * user and the previous sprint state to the bell notification service. A null message throws
 * ArgumentNullException before the service is called.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectSprintChangeBellNotificationHandler : IMessageHandler<ProjectSprintChangeMessage>
{
    private readonly IBellNotificationsService _bellNotificationsService;

    public ProjectSprintChangeBellNotificationHandler(IBellNotificationsService bellNotificationsService)
    {
        _bellNotificationsService = bellNotificationsService;
    }

    public void Handle(ProjectSprintChangeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // All three values are passed through unchanged, and any exception from the service
        // propagates to the caller.
        _bellNotificationsService.SaveProjectSprintNotifications(message.ProjectSprint, message.User, message.OldProjectSprint);
    }
}
