/*
 * Room store: saves ChatRoomInfo and retrieves rooms by group uid, numeric id, invite link, member
 * jid or user id, paging some queries.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatRoomRepository
    {
        void Save(ChatRoomInfo room);

        ChatRoomInfo GetByLink(string inviteLink);

        ChatRoomInfo Get(string groupUid);

        List<ChatRoomInfo> Get(IEnumerable<string> groupUid);

        ChatRoomInfo Get(long id);

        List<ChatRoomInfo> GetByUserJid(string jid);

        List<ChatRoomInfo> GetByUserJid(IEnumerable<string> jid, ChatRoomInfoTypesEnum type);

        /// <summary>
        /// Paged results come back as EnumerablePaging.
        /// </summary>
        EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request);

        EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest jids);

        /// <summary>
        /// Delete needs an owner id besides the group uid.
        /// </summary>
        void Delete(string groupUid, long ownerId);

        bool IsMember(string groupUid, long userId);

        /// <summary>
        /// Updates last activity for several rooms in one call; see ChatRoomInfo.LastActivityDate.
        /// </summary>
        void UpdateLastActivity(List<string> groupUids);

        string GenerateLink(string groupUid);
    }
}
