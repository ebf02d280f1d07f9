/*
 * Key store for encrypted chats, holding per-jid public keys and symmetric session keys, both
 * referenced by uuid strings.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Encryption;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatEncryptionRepository
    {
        Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jid);

        UuidEntity RegisterSymKeys(List<SymKeyEntity> items);

        /// <summary>
        /// Finds a symmetric key by its own uuid paired with a public key uuid; GetActiveSymKey
        /// instead selects by jid.
        /// </summary>
        SessionKeyItem GetSymKey(string symKeyUuid, string publicKeyUuid);

        SessionKeyItem GetActiveSymKey(string jid, string publicKeyUuid);

        string GetPublicKeyUuid(PublicKeyItem item);

        void AddPublicKey(PublicKeyItem item);

        PublicKeyItem GetPublicKey(string jid, string publicKeyUuid);

        List<PublicKeyItem> GetPublicKeys(string jid);

        SessionKeyItem AddSymKey(SessionKeyItem item);
    }
}
