/*
 * Records a bell notification about a role action by passing the target user id, role id, action
 * type and acting user to the bell notification service. A null message throws
 * ArgumentNullException before the service is called.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <inheritdoc cref="IMessageHandler{T}"/>
public sealed class RoleBellNotificationMessageHandler : IMessageHandler<RoleBellNotificationMessage>
{
    private readonly IBellNotificationsService _bellNotifications;

    public RoleBellNotificationMessageHandler(IBellNotificationsService bellNotifications)
    {
        _bellNotifications = bellNotifications;
    }

    public void Handle(RoleBellNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Any exception from the service propagates to the caller.
        _bellNotifications.SaveRolesNotification(message.UserId, message.RoleId, message.ActionType, message.ActionUser);
    }
}
