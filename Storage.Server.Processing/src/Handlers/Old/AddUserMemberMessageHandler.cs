/*
 * For an owner adding members by jid, records contact relations in both directions and switches
 * off the owner's recommendation for each added member, saving all new relations in one batch at
 * the end. Owner-side relations carry HavePosMessageSending, and member-side ones carry
 * NotSendingPushMessages. A member is skipped when it is the owner, has no ContactId, or already
 * appears among the owner's existing POS-state relations.
 */
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Old;

/// <summary>
/// Обработчик метода добавления пользователя в контакты
/// У пользователей могут быть два типа отношений
/// Первый: Состоят в контактах, и можно отправлять POS уведомления
/// Второй: без отправки PUSH уведомлений
/// </summary>
public sealed class AddUserMemberMessageHandler : IMessageHandler<AddUserMemberMessage>
{
    private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
    private readonly IUserRepository _userRepository;
    private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;

    public AddUserMemberMessageHandler(IChatUserRelationsRepository chatUserRelationsRepository,
        IUserRepository userRepository,
        IChatUserRecommendationRepository chatUserRecommendationRepository)
    {
        _chatUserRelationsRepository = chatUserRelationsRepository;
        _userRepository = userRepository;
        _chatUserRecommendationRepository = chatUserRecommendationRepository;
    }

    public void Handle(AddUserMemberMessage message)
    {
        // Loaded before the loop and not updated inside it, so it holds only the relations stored
        // before this message.
        var currentContactIds = _chatUserRelationsRepository.GetPosState(message.OwnerId).Select(x => x.ContactId).ToList();

        var currentUser = _userRepository.Get(message.OwnerId);

        if(currentUser == null)
        {
            return;
        }

        var newUserRelations = new List<Contracts.Chat.V2.Contacts.ChatUserRelation>();

        var users = _userRepository.GetByJids(message.MemberJds);

        foreach (var memberUser in users)
        {
            if (memberUser.Id == message.OwnerId)
            {
                continue;
            }

            if (!memberUser.ContactId.HasValue)
            {
                continue;
            }

            var memberUserContactId = memberUser.ContactId.Value;

            // Example: with existing contact ids {3, 8}, a member with ContactId 8 gets no new
            // relations and no recommendation switch-off, while a member with ContactId 4 gets
            // both.
            if (currentContactIds.Contains(memberUserContactId))
            {
                continue;
            }

            newUserRelations.Add(new Contracts.Chat.V2.Contacts.ChatUserRelation
            {
                Name = memberUser.Name,
                UserId = memberUser.Id,
                Enable = true,
                OwnerId = message.OwnerId,
                ContactId = memberUserContactId,
                State = Contracts.Chat.V2.Contacts.ChatUserRelationState.HavePosMessageSending
            });

            // An owner with no ContactId gets no relation on the member's side.
            if (currentUser.ContactId.HasValue)
            {
                // The reverse relation is owned by the member and points back at the owner's
                // contact id.
                newUserRelations.Add(new Contracts.Chat.V2.Contacts.ChatUserRelation
                {
                    Name = currentUser.Name,
                    UserId = currentUser.Id,
                    Enable = true,
                    OwnerId = memberUser.Id,
                    ContactId = currentUser.ContactId.Value,
                    State = Contracts.Chat.V2.Contacts.ChatUserRelationState.NotSendingPushMessages
                });
            }

            // The earlier HasValue check means GetValueOrDefault here always returns the real
            // ContactId.
            _chatUserRecommendationRepository.SwitchOff(message.OwnerId, memberUser.ContactId.GetValueOrDefault());
        }

        // Save runs even when every member was skipped and the list is empty.
        _chatUserRelationsRepository.Save(newUserRelations);
    }
}
