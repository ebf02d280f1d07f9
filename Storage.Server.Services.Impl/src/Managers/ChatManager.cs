/*
 * Serves chat rooms to users and manages their invite links. Room reads, whether the list for a
 * user or one room found by link, pass through RoomMap, which sets the avatar address and calls
 * FileRoom for the requesting user. A new room gets a unique short invite link before its first
 * save. Registry turns a valid link into a membership invitation through the member manager,
 * attributed to the room owner.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;

namespace Storage.Server.Services.Impl.Managers
{
    public class ChatManager : IChatManager
    {
        private readonly IChatRepository _chatRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IChatMemberRepository _chatMemberRepository;

        /// <summary>
        /// Lock object held while a new room's invite link is generated and saved. As an instance
        /// field, it only serializes callers that share this ChatManager.
        /// </summary>
        readonly object _obj = new();

        public ChatManager(
            IChatRepository chatRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager,
            IMessageSettingsService messageSettingsService,
            IChatMemberRepository chatMemberRepository
            )
        {
            _chatRepository = chatRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _messageSettingsService = messageSettingsService;
            _chatMemberRepository = chatMemberRepository;
        }

        /// <summary>
        /// Passes the optional group type filter to the repository unchanged, then maps each
        /// returned room in place.
        /// </summary>
        public ChatRoomData Get(long userId, List<string> groupType = null)
        {
            var result = _chatRepository.GetChatMembers(userId, groupType);
            foreach (var room in result.Rooms)
            {
                RoomMap(room, userId);
            }
            return result;
        }

        /// <summary>
        /// Returns null for an empty link, for a link no room owns, and for a room whose InviteLink
        /// is empty after mapping, so callers cannot tell these cases apart.
        /// </summary>
        public ChatRoomInfo GetByLink(string inviteLink, long userId)
        {
            if(string.IsNullOrEmpty(inviteLink))
            {
                return null;
            }
            
            var chat = _chatRoomRepository.GetByLink(inviteLink);
            if(chat == null)
            {
                return null;
            }
            
            chat.Members = _chatMemberRepository.Get(chat.GroupUid).Data.ToList();
            RoomMap(chat, userId);
            if (string.IsNullOrEmpty(chat.InviteLink))
            {
                chat = null;
            }
            return chat;
        }

        private void RoomMap(ChatRoomInfo room, long userId)
        {
            
            // A missing site URL setting falls back to a built-in base address. The avatar address
            // adds the room id, photo index 0 and the numeric value of AvatarType.Room as query
            // values.
            var siteUrl = _messageSettingsService.Get(MessageKeys.SiteUrl) ?? "http://api.example";
            room.Photo = $"{siteUrl}/api/v2/Chat/GetAvatar?id={room.Id}&numPhoto=0&type={(int)AvatarType.Room}";
            room.FileRoom(userId);
        }

        public void Save(ChatRoomInfo item)
        {
            // An Id of zero marks a room not yet saved. Only such rooms get a new invite link;
            // saved rooms keep theirs.
            if (item.Id == 0)
            {
                // Generating and saving under the lock keeps two new rooms created through this
                // instance from both passing the uniqueness check with the same link before either
                // is saved.
                lock (_obj)
                {
                    item.InviteLink = NewShortGuid();
                    _chatRoomRepository.Save(item);
                }
            }
            else
            {
                _chatRoomRepository.Save(item);
            }
        }

        private string NewShortGuid()
        {
            string result;
            // Draws short GUID strings until one is non-empty and no room is found for it, with
            // one repository lookup per attempt.
            do
            {
                result = Guid.NewGuid().ToShortGuid();
            } while (string.IsNullOrEmpty(result) || _chatRoomRepository.GetByLink(result) != null);

            return result;
        }

        /// <summary>
        /// Throws a plain Exception for an empty, unknown or disabled link, where disabled means
        /// InviteLink is empty after mapping. The user is then checked by Jid and invited with the
        /// owner as inviting user, state ApprovedByUser and the JoinFromLink push setting. The user
        /// must not be null, because its Id is read during mapping.
        /// </summary>
        public ChatRoomInfo Registry(string link, User user)
        {
            if (string.IsNullOrEmpty(link))
            {
                throw new Exception("Empty link");
            }
            var chat = _chatRoomRepository.GetByLink(link);
            if (chat == null)
            {
                throw new Exception("Chat not foind");
            }
            RoomMap(chat, user.Id);

            if (string.IsNullOrEmpty(chat.InviteLink))
            {
                throw new Exception("Link is disabled");
            }

            var checkedUsers = _chatMemberManager.GetUsersWithCheck(new List<string> { user.Jid });
            _chatMemberManager.Invite(new ChatMemberInvite
            {
                GroupUid = chat.GroupUid,
                MemberUsers = checkedUsers,
                UserId = chat.OwnerId,
                State = ChatMemberStates.ApprovedByUser,
                PushMessageSettingName = PushMessageSettings.JoinFromLink,
                CurrentUser = user
            });
            return chat;
        }
    }
}
