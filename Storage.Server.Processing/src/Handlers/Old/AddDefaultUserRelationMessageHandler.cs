/*
 * When a user registers, gives them relations to each configured default contact and then turns
 * chat invites waiting on their contact id into inactive chat memberships. Default contact ids are
 * read from settings once, in the constructor, and reused for every message. Invites are grouped
 * by inviting owner and group uid, and the related users are fetched in three bulk lookups. The
 * groups are then processed in parallel, and each group leads to at most one Invite call on the
 * chat member manager.
 */
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using System.Threading.Tasks;

namespace Storage.Server.Processing.Handlers.Old;

public sealed class AddDefaultUserRelationMessageHandler : IMessageHandler<NewUserRegistrationMessage>
{
    private readonly IUserRepository _userRepository;
    private readonly ILocalLogger _logger;
    private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
    private readonly IChatInviteRepository _chatInviteRepository;
    private readonly IChatMemberManager _chatMemberManager;
    private readonly IChatRoomRepository _chatRoomRepository;
    private readonly Dictionary<long, long> _defaultContactIds;

    public AddDefaultUserRelationMessageHandler(
        IUserRepository userRepository,
        ILocalLogger logger,
        IChatUserRelationsRepository chatUserRelationsRepository,
        IChatInviteRepository chatInviteRepository,
        IChatMemberManager chatMemberManager,
        IContactManager contactManager,
        IChatRoomRepository chatRoomRepository)
    {
        _userRepository = userRepository;
        _logger = logger;
        _chatUserRelationsRepository = chatUserRelationsRepository;
        _chatInviteRepository = chatInviteRepository;
        _chatMemberManager = chatMemberManager;
        _chatRoomRepository = chatRoomRepository;

        var setting = contactManager.GetContactIdsFromSettings("DefaultContactIds", false);
        // Keys and values are the same id. ToDictionary throws ArgumentException if the setting
        // lists an id twice, and the loop below reads only Value.
        _defaultContactIds = setting.ToDictionary(x => x, x => x);
    }

    public void Handle(NewUserRegistrationMessage message)
    {
        var id = message.UserId;

        var user = _userRepository.Get(id);

        if (user is null)
        {
            _logger.Error($"User not found: {id}");
            return;
        }

        _chatUserRelationsRepository.SetUserId(user);

        var chatUserRelations = new List<ChatUserRelation>();

        foreach (var defaultContactId in _defaultContactIds)
        {
            var defaultUser = _userRepository.GetByContactId(defaultContactId.Value);

            // Each relation points from the new user (OwnerId) to one default user and is marked
            // Imported.
            var relation = new ChatUserRelation
            {
                ContactId = defaultUser.ContactId.Value,
                Enable = true,
                Jid = defaultUser.Jid,
                Name = defaultUser.Name,
                OwnerId = id,
                UserId = defaultUser.Id,
                State = ChatUserRelationState.Imported
            };

            chatUserRelations.Add(relation);
        }

        if (chatUserRelations.Any())
        {
            _chatUserRelationsRepository.Save(chatUserRelations.ToList());
        }

        // Requires the user to have a ContactId; .Value throws InvalidOperationException when it
        // is null.
        var chatInvites = _chatInviteRepository.Get(user.ContactId.Value);

        if (!chatInvites.FastAny())
        {
            return;
        }

        var allInviteUsers = _userRepository.GetByContactId(chatInvites.Select(x => x.ContactId).ToList())
            .ToList();

        // Example: invites (owner 5, group G), (owner 5, group G) and (owner 7, group H) form two
        // groups: {5, G} with two invites and {7, H} with one.
        var inviteUsersGroup = chatInvites.GroupBy(x => new {x.OwnerUserId, x.GroupUid})
            .ToList();

        var ownerUsers = _userRepository.GetByIds(chatInvites.Select(x => x.OwnerUserId).ToList())
            .ToList();

        // Groups run concurrently in no fixed order. A return inside the lambda ends only the
        // current group, so a missing chat skips that group while the others still run.
        System.Threading.Tasks.Parallel.ForEach(inviteUsersGroup, item =>
        {
            var inviteUsers = allInviteUsers.Where(x => item.FastAny(y => y.ContactId == x.ContactId)).ToList();
            // Null when the owner id was not among the users loaded above; the null is then passed
            // on as CurrentUser.
            var ownerUser = ownerUsers.FirstOrDefault(x => x.Id == item.Key.OwnerUserId);

            var chat = _chatRoomRepository.Get(item.Key.GroupUid);

            if (chat is null)
            {
                return;
            }

            if (inviteUsers.FastAny())
            {
                _chatMemberManager.Invite(new ChatMemberInvite
                {
                    CurrentUser = ownerUser,
                    UserId = item.Key.OwnerUserId,
                    GroupUid = item.Key.GroupUid,
                    MemberUsers = inviteUsers,
                    State = Contracts.Chat.Entities.ChatMemberStates.Inactive,
                    PushMessageSettingName = Contracts.Chat.Entities.PushMessageSettings.Chats
                });
            }
        });
    }
}
