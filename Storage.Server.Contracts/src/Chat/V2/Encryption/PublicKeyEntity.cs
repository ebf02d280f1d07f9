/*
 * Holds a public key with its uuid and the device id.
 */
namespace Storage.Server.Contracts.Chat.V2.Encryption
{
    public class PublicKeyEntity
    {
        public string PublicKeyUuid { get; set; }
        public string PublicKey { get; set; }
        public string DeviceId { get; set; }
    }
}
