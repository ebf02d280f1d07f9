/*
 * Handles a request to remove members from a group chat identified by GroupUid. It looks up the
 * room, sends a silent-delete push for the listed JIDs and removes them. It then reads the
 * remaining membership back to decide whether the room itself is deleted: the room is deleted when
 * nobody is left, and also when exactly one member remains, after that last member is removed as
 * well.
 */
#region

using System;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using Storage.Server.Services.Messages;

#endregion

namespace Storage.Server.Processing.Handlers.Old
{
    public sealed class DeleteChatMemberMessageHandler : IMessageHandler<DeleteChatMemberMessage>
    {
        private readonly IChatMemberRepository _chatMemberRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IUserRepository _userRepository;

        public DeleteChatMemberMessageHandler(IChatMemberRepository chatMemberRepository, IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager, IUserRepository userRepository)
        {
            _chatMemberRepository = chatMemberRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _userRepository = userRepository;
        }

        public void Handle(DeleteChatMemberMessage message)
        {
            // A null message, an empty group id or a null JID list ends handling silently, as does
            // an unknown room below, so nothing is pushed or deleted.
            if (string.IsNullOrEmpty(message?.GroupUid) || message.MembersJid == null)
                return;

            var room = _chatRoomRepository.Get(message.GroupUid);
            if (room == null)
                return;

            var sender = _userRepository.Get(message.CurrentUserId);

            // The push goes out before DeleteMember, while the room and the members being removed
            // are still stored.
            _chatMemberManager.SendChatPush(new SendChatPushRequest
            {
                GroupUid = message.GroupUid,
                Room = room,
                UserJids = message.MembersJid,
                Setting = PushMessageSettings.SilentDelete,
                Sender = sender
            });

            _chatMemberRepository.DeleteMember(message.GroupUid, message.MembersJid);

            // Membership is read after the delete; a null result or empty Data means no members
            // are left, and the room is deleted on behalf of the current user.
            var members = _chatMemberRepository.Get(message.GroupUid);
            if (members?.Data == null || !members.Data.Any())
                _chatRoomRepository.Delete(message.GroupUid, message.CurrentUserId);


            // Handling stops if the room type does not parse, case-insensitively, as a
            // CallChatTypes value; the parsed value is not used further.
            if (!Enum.TryParse(room.Type.ToString(), true, out CallChatTypes type))
                return;

            // With exactly one member left, for example three members minus two removed, that
            // member is removed too and the room is deleted; a null result or any other count
            // stops here.
            if (members?.TotalCount != 1)
                return;
            var member = members.Data?.FirstOrDefault();
            if (member == null)
                return;
            _chatMemberRepository.DeleteMember(message.GroupUid, member.Jid);
            _chatRoomRepository.Delete(message.GroupUid, message.CurrentUserId);
        }
    }
}
