/*
 * Pairs a device with the type of client application on it.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.Push
{
    public class PushDevice
    {
        public Device Device { get; set; }
        public ClientApplicationType ClientApplicationType { get; set; }
    }

}
