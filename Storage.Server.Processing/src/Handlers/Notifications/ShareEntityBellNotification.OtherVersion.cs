/*
 * Saves a bell notification for a share request by passing the request to the bell notification
 * service. A null message throws ArgumentNullException. ShareEntityMessageHandler handles the same
 * message type by email.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ShareEntityBellNotification : IMessageHandler<ShareEntityMessage>
{
    private readonly IBellNotificationsService _notificationService;

    public ShareEntityBellNotification(IBellNotificationsService notificationService)
    {
        _notificationService = notificationService;
    }

    public void Handle(ShareEntityMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Only the Request is passed on, and any exception from the service propagates to the
        // caller.
        _notificationService.SaveShareNotification(message.Request);
    }
}
