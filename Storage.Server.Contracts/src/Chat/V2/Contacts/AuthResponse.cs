/*
 * Result of an authentication: the issued tokens, a state string, a short user record and a list
 * of module names granted to that user.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using System.Collections.Generic;
using User = Storage.Server.Contracts.Models.User;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class AuthResponse
    {
       
        public AuthTokenEntity Tokens { get; set; }
        public string State { get; set; }
        public ChatUserShort User { get; set; }
        public List<string> ModulesAccess { get; set; }
    }
}
