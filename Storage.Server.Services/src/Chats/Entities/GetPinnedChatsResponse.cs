/*
 * Returns a user's pinned chats as a list of member strings.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Chats.Entities
{
    public class GetPinnedChatsResponse
    {
        public List<string> Members { get; set; }
    }
}
