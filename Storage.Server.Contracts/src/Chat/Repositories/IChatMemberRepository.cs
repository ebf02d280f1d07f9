/*
 * Chat membership store keyed by group uid, where members are addressed either by numeric user id
 * or by jid string.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatMemberRepository
    {
        void Save(List<ChatMember> items);
        void SaveWithUpdate(List<ChatMember> items);

        /// <summary>
        /// Paged listing; the paging argument is optional and defaults to null.
        /// </summary>
        EnumerablePaging<ChatMember> Get(string groupUid, QueryPaging paging = null);

        EnumerablePaging<ChatMember> Get(IEnumerable<string> groupUid, QueryPaging paging = null);

        bool IsMember(string groupUid, long userId);

        /// <summary>
        /// DeleteMember has overloads by user id, by one jid and by a collection of jids, while
        /// Delete takes only the group uid.
        /// </summary>
        void DeleteMember(string groupUid, long userId);

        void Delete(string groupUid);

        void DeleteMember(string groupUid, string jid);

        void DeleteMember(string groupUid, IEnumerable<string> membersJid);

        IEnumerable<ChatMember> GetByJid(string userJid);

        IEnumerable<ChatMember> GetById(long userId);

        ChatMember Get(string groupUid, long userId);

        bool IsAdmin(string groupUid, long userId);

        void UpdateRole(List<ChatMemberRole> items);

        void UpdateProfile(ChatMemberUpdateProfile request);

        /// <summary>
        /// Takes the member object itself instead of a group uid and user id, with a
        /// ChatMemberStates value such as Invited or ApprovedByUser.
        /// </summary>
        void UpdateState(ChatMember member, ChatMemberStates state);

        ChatMember Get(string groupUid, string jid);

        IEnumerable<ChatMember> Get(string groupUid, List<string> jids);

        /// <summary>
        /// Sets one until date for several members of a group in a single call.
        /// </summary>
        void SetUntilDate(string groupUid, IEnumerable<string> jids, System.DateTime untilDate);
    }
}
