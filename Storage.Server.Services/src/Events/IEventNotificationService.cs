/*
 * Sends event cancellation, invitation and reply notices. The methods take no arguments and return
 * nothing.
 */
namespace Storage.Server.Services.Events
{
    public interface IEventNotificationService
    {
        void SendCancellation();

        void SendInvitation();

        void SendReply();
    }
}
