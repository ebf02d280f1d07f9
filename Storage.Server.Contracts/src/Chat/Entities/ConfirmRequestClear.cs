/*
 * Picks out a confirmation request to clear by user id and key name.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ConfirmRequestClear
    {
        public Int64 UserId { get; set; }

        public string NameKey { get; set; }
    }
}
