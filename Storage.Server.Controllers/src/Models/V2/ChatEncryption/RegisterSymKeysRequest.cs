/*
 * Pairs a Jid string with a list of SymKeyEntity items; both properties are freely settable and
 * may be null.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Encryption;

namespace Storage.Server.Controllers.Models.V2.ChatEncryption
{
    public class RegisterSymKeysRequest
    {
        public string Jid { get; set; }

        public List<SymKeyEntity> SymKeys { get; set; }
    }
}
