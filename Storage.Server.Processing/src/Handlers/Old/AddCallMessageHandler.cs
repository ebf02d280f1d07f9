/*
 * Handles a call-creation message by loading or building the chat room for its group uid, updating
 * its type, settings and member list, and saving it back through the room repository. The owner's
 * jid is put into the member list first, so the user lookup that builds Room.Members includes the
 * owner. Any member list already on the room is replaced, not merged. Messages that are null,
 * carry no member jids, or describe an unknown room whose type does not parse are dropped without
 * saving.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Old;

public class AddCallMessageHandler : IMessageHandler<AddCallMessage>
{
    private readonly IChatRoomRepository _roomRepository;
    private readonly IUserRepository _userRepository;
    private readonly IChatMemberRepository _chatMemberRepository;

    public AddCallMessageHandler(
        IChatRoomRepository roomRepository,
        IUserRepository userRepository, 
        IChatMemberRepository chatMemberRepository)
    {
        _roomRepository = roomRepository;
        _userRepository = userRepository;
        _chatMemberRepository = chatMemberRepository;
    }

    public void Handle(AddCallMessage message)
    {
        if (message is null)
        {
            return;
        }

        if (!message.MemberJids.FastAny())
        {
            return;
        }

        // The owner check ignores case, so "A@x" already counts for an owner "a@x". The add
        // changes the message's own list, so the member count tested below includes the owner.
        if (!message.MemberJids.Any(x => string.Equals(x, message.OwnerJid, StringComparison.InvariantCultureIgnoreCase)))
        {
            message.MemberJids.Add(message.OwnerJid);
        }
        
        var room = _roomRepository.Get(message.GroupUid);

        if (room is null)
        {
            // Only a new room parses the type, and the parse ignores case; an existing room keeps
            // its stored type.
            if (!Enum.TryParse(message.Type, true, out ChatRoomInfoTypesEnum chatRoomType))
            {
                return;
            }
            
            room = new ChatRoomInfo
            {
                OwnerId = message.OwnerId,
                Created = message.Created,
                OwnerJid = message.OwnerJid,
                GroupUid = message.GroupUid,
                Title = message.Title,
                Description = message.Description,
                Password = message.Password,
                IsEnabled = true,
                Type = chatRoomType
            };
        }

        // Если это звонок тип меняем на групповой звонок
        if (room.Type == ChatRoomInfoTypesEnum.VideoCall || room.Type == ChatRoomInfoTypesEnum.Call)
        {
            // Проверяем не является ли хост единственным
            if (_chatMemberRepository
                .Get(message.GroupUid)
                .Data
                .FastAny() || message.MemberJids.Count > 2)
            {
                // Это просто видеозвонок
                if (room.Type == ChatRoomInfoTypesEnum.VideoCall)
                {
                    // просто переводим в тип групповой видеозвонок
                    room.Type = ChatRoomInfoTypesEnum.VideoGroupCall;
                }

                // Traced: a new VideoCall room with jids {owner, b} and no stored members stays
                // VideoCall. With {owner, b, c} it becomes VideoGroupCall, and this Call test then
                // no longer matches.
                if (room.Type == ChatRoomInfoTypesEnum.Call)
                {
                    // необходимо только установить тип как ChatRoomInfoTypesEnum.GroupCall
                    room.Type = ChatRoomInfoTypesEnum.GroupCall;
                }
            }
        }

        // A room built above copied OwnerId from the message, so Json is always set for it; a
        // stored room takes Json only from its owner.
        if (message.OwnerId == room.OwnerId)
        {
            room.Json = message.Json;
        }

        room.InviteLink = message.InviteLink;

        var memberUsers = _userRepository.GetByJids(message.MemberJids);

        room.Members = memberUsers.Select(x => x.MapChatMember(room)).ToList();

        _roomRepository.Save(room);
    }
}
