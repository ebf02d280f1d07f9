/*
 * Message with a user id and a token, asking for that user's info to be synchronized.
 */
using System;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2.Users;
namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class EtdSyncUserInfoMessage
    {
        public Int64 UserId { get; set; }

        public string Token { get; set; }
    }
}
