/*
 * Room record that IChatRoomRepository saves and returns, identified both by a numeric Id and by a
 * string GroupUid, with its kind, display data, owner, invite settings and members.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatRoomInfo
    {
        public long Id { get; set; }

        /// <summary>
        /// String key that IChatRoomRepository and IChatMemberRepository take as groupUid.
        /// </summary>
        public string GroupUid { get; set; }

        public ChatRoomInfoTypesEnum Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Photo { get; set; }

        /// <summary>
        /// Matched by IChatRoomRepository.GetByLink.
        /// </summary>
        public string InviteLink { get; set; }

        public string PinnedMessage { get; set; }

        public long OwnerId { get; set; }

        public DateTime Created { get; set; }

        public string Password { get; set; }

        public bool IsEnabled { get; set; }

        public string OwnerJid { get; set; }

        public List<ChatMember> Members { get; set; }

        /// <summary>
        /// Nullable, so a room can have no recorded activity;
        /// IChatRoomRepository.UpdateLastActivity touches it for several group uids at once.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }

        public string Json { get; set; }

        /// <summary>
        /// A flags value: EnableLink, AllowInviteAllMembers and OnlyAdminCanDeleteMessages combine
        /// bitwise, None is zero.
        /// </summary>
        public ChatSettings ChatSetting { get; set; }

        public bool IsCanInvite { get; set; }

        public bool IsEnableLink { get; set; }
    }
}
