/*
 * Sends a text message to a phone number in one call.
 */
namespace Storage.Server.Processing.Services
{
    public interface ISmsSender
    {
        void Send(string phoneNumber, string textMessage);
    }
}
