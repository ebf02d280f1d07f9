/*
 * Holds a device's numeric Id, its string DeviceId and a password hash.
 */
namespace Storage.Server.Contracts.V2
{
    public class DeviceShortInfo
    {
        public long Id { get; set; }

        public string DeviceId { get; set; }

        public string PasswordHash { get; set; }        
    }
}
