/*
 * Holds a symmetric key value for a jid, tied to a public key uuid.
 */
namespace Storage.Server.Contracts.Chat.V2.Encryption
{
    public class SymKeyEntity
    {
        public string Jid { get; set; }
        public string PublicKeyUuid { get; set; }
        public string SymKeyValue { get; set; }
    }
}
