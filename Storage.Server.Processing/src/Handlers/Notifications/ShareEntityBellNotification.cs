/*
 * Saves a bell notification for a share request by passing the message's request to the bell
 * notifications service, after throwing on a null message.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Notifications;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ShareEntityBellNotification(IBellNotificationsService notificationService):
    IMessageHandler<ShareEntityMessage>
{
    private readonly IBellNotificationsService _notificationService = notificationService;

    public void Handle(ShareEntityMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        
        _notificationService.SaveShareNotification(message.Request);
    }
}
