/*
 * After a null check, saves a bell notification about a role action, passing the affected user id,
 * the role id, the action type and the acting user to the bell notifications service.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class RoleBellNotificationMessageHandler(IBellNotificationsService bellNotifications) : IMessageHandler<RoleBellNotificationMessage>
{
    private readonly IBellNotificationsService _bellNotifications = bellNotifications;

    public void Handle(RoleBellNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _bellNotifications.SaveRolesNotification(message.UserId, message.RoleId, message.ActionType, message.ActionUser);
    }
}
