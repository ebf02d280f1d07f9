/*
 * Message removing the listed member jids from group GroupUid on behalf of CurrentUserId.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Messages
{
    public sealed class DeleteChatMemberMessage 
    {
        public long CurrentUserId { get; set; }
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }
}
