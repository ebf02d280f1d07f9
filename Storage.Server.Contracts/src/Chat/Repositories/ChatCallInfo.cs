/*
 * Sealed record of a chat call, with group uid, call type, the user involved, the target jid and
 * start time.
 */
using Storage.Server.Contracts.Models;
using System;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public sealed class ChatCallInfo
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public User User { get; set; }
        public string JidTo { get; set; }
        public DateTime StartDate { get; set; }
    }
}
