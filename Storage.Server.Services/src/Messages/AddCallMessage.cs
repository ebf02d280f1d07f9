/*
 * Message describing a new call in group GroupUid. It holds the owner by jid and id, the type,
 * creation time, invite link, password, raw JSON, member jids, title and description.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Messages
{
    public sealed class AddCallMessage
    {
        public string GroupUid { get; set; }
        public string OwnerJid { get; set; }
        public string Type { get; set; }
        public long OwnerId { get; set; }
        public DateTime Created { get; set; }
        public string InviteLink { get; set; }
        public string Password { get; set; }
        public string Json { get; set; }
        public List<string> MemberJids { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
