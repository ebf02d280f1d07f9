/*
 * Chat data access mostly keyed by user id: room membership, call permission checks, push
 * settings, group membership changes, last activity dates, application presence and geolocation.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatRepository
    {
        ChatRoomData GetChatMembers(long userId, List<string> groupType = null);

        ChatRoomMembers GetRoomMembers(string roomName, long userId);

        ChatRoomMembers GetRoom(string roomName, long userId);

        /// <summary>
        /// Both call checks take the same CanCallToRequest; this one answers for a group, the next
        /// for a user.
        /// </summary>
        bool CanCallToGroup(CanCallToRequest request);

        bool CanCallToUser(CanCallToRequest request);

        /// <summary>
        /// SetPushEnabled names the room by uid, while IsPushEnabled takes a room name.
        /// </summary>
        void SetPushEnabled(bool isEnabled, string roomUid, long userId);

        bool IsPushEnabled(string roomName, long userId);

        List<ChatRoomMember> GetEoChatGroups(string jid);

        void AddEoChatGroupMember(ChatRoomMember roomMember, long userId);

        /// <summary>
        /// Bulk variants take a ChatRoomMembers collection in place of a single ChatRoomMember.
        /// </summary>
        void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId);
        
        void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId);

        void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId);

        void BanEoChatGroupMember(ChatRoomMember roomMember, long userId);

        DateTime? GetLastActiveDate(long userId);

        void InsertLastActiveDate(long userId);

        /// <summary>
        /// Takes a day count, not a user id.
        /// </summary>
        void DeleteLastActiveDate(int days);

        bool HasApplication(string login);

        void AddGeolocation(ChatUserGeolocation location);

        List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds);
    }
}
