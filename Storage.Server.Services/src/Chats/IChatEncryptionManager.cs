/*
 * Contract for storing and reading public keys per jid and session keys tied to public key uuids.
 * GetPublicKeys is overloaded: an array of jids yields a map, while a single jid yields a list.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.V2.Encryption;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IChatEncryptionManager {
    SessionKeyItem? GetSymKey(SessionKeyRequest request);
    
    SessionKeyItem? GetActiveSymKey(SessionKeyRequest request);
    
    Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids);
    
    UuidEntity RegisterSymKeys(List<SymKeyEntity> items);
    
    string AddPublicKey(PublicKeyItem item);
    
    List<PublicKeyItem> GetPublicKeys(string jid);
    
    PublicKeyItem GetPublicKey(string jid, string publicKeyUuid);
    
    SessionKeyItem RegisterSymKey(SessionKeyItem item);
}
