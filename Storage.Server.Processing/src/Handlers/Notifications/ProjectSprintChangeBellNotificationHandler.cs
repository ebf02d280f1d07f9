/*
 * After rejecting a null message, passes a sprint change to the bell notifications service,
 * handing over the new sprint, the acting user and the previous sprint in that order.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ProjectSprintChangeBellNotificationHandler(IBellNotificationsService bellNotificationsService):IMessageHandler<ProjectSprintChangeMessage>
{
    private readonly IBellNotificationsService _bellNotificationsService = bellNotificationsService;

    public void Handle(ProjectSprintChangeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _bellNotificationsService.SaveProjectSprintNotifications(message.ProjectSprint, message.User, message.OldProjectSprint);
    }
}
