/*
 * One social network account: its type as text and the account name.
 */
using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class SocialNetworkAccount
    {
        public string Type { get; set; }
        public string Name { get; set; }
    }
}
