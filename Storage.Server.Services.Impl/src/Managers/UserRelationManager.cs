/*
 * Manages the chat relations between two users, the owner and the user behind a contact ("slave"),
 * and answers queries over stored relations. UpdateRelationState reads the owner's current
 * relation and the target user, applies the requested transition to the owner's row and the
 * mirrored row on the other side, and then publishes recommendation-lookup messages for both
 * users. Each side is stored as its own ChatUserRelation, keyed by owner user id and the other
 * party's contact id. The query methods filter stored relations by owner, user id or contact id.
 */
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Chats;

namespace Storage.Server.Services.Impl.Managers
{
    public class UserRelationManager : IUserRelationManager
    {
        private readonly IUserRepository _userRepository;
        private readonly IChatUserRecommendationRepository _recommendationRepository;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IRabbitMqService _rabbitMqService;

        public UserRelationManager(
            IUserRepository userRepository,
            IChatUserRecommendationRepository recommendationRepository,
            IChatUserRelationsRepository relationsRepository,
            IRabbitMqService rabbitMqService)
        {
            _userRepository = userRepository;
            _recommendationRepository = recommendationRepository;
            _relationsRepository = relationsRepository;
            _rabbitMqService = rabbitMqService;
        }

        public ChatUserRelationState UpdateRelationState(UpdateRelationStateRequest request)
        {
            var owner = request.Owner;
            // The owner's own relation row toward the contact. It may be null when none exists.
            var userRelation = _relationsRepository.Get(owner.Id, request.RelationContactId);

            // The result starts as the current state, so any case whose conditions fail returns
            // the state unchanged. With no relation and no change, GetValueOrDefault returns the
            // enum's zero value.
            var resultState = userRelation?.State;
            var slave = _userRepository.GetByContactId(request.RelationContactId);

            switch (request.State)
            {
                // try to invite
                case ChatUserRelationState.Invited:
                    // An invite needs a registered target user. It is refused only when the
                    // owner's row is NoRelationDisableInvite, and a missing row is allowed.
                    if (slave != null 
                        && userRelation?.State != ChatUserRelationState.NoRelationDisableInvite)
                    {
                        resultState = ChatUserRelationState.Invited;
                        Invite(owner, slave);
                    }

                    break;
                // reinvite
                case ChatUserRelationState.Reinvite:
                    if (slave != null)
                    {
                        // Reinvite changes only the other user's row toward the owner. The owner's
                        // row and the returned state stay as they were.
                        _relationsRepository.UpdateState(
                            slave.Id,
                            owner.ContactId.Value,
                            ChatUserRelationState.Reinvite);
                    }

                    break;
                case ChatUserRelationState.Approved:
                    // Approval is accepted only from Rejected, WaitInviteApprove or Reinvite. The
                    // owner's row becomes Approved and the other side becomes
                    // IncomingRequestApproved.
                    if (resultState.HasValue 
                        && (resultState == ChatUserRelationState.Rejected ||
                            resultState == ChatUserRelationState.WaitInviteApprove ||
                            resultState == ChatUserRelationState.Reinvite))
                    {
                        resultState = ChatUserRelationState.Approved;
                        _relationsRepository.UpdateState(
                            owner.Id,
                            request.RelationContactId,
                            resultState.Value);

                        if (slave != null)
                        {
                            _relationsRepository.UpdateState(
                                slave.Id,
                                owner.ContactId.Value,
                                ChatUserRelationState.IncomingRequestApproved);
                        }
                    }

                    break;
                // delete
                case ChatUserRelationState.Deleted:
                    // Deleting a non-existent relation returns Imported at once, which also skips
                    // the recommendation messages below.
                    if (userRelation == null)
                    {
                        return ChatUserRelationState.Imported;
                    }

                    // The owner's row is kept but marked Deleted and disabled, and the other side
                    // falls back to Imported.
                    resultState = ChatUserRelationState.Deleted;
                    userRelation.State = ChatUserRelationState.Deleted;
                    userRelation.Enable = false;
                    _relationsRepository.Update(userRelation);

                    if (slave != null)
                    {
                        _relationsRepository.UpdateState(
                            slave.Id,
                            owner.ContactId.Value,
                            ChatUserRelationState.Imported);
                    }
                    break;
                // reject
                case ChatUserRelationState.NoRelationDisableInvite:
                // A NoRelationDisableInvite request is handled as a rejection. The owner's row
                // becomes Rejected and the other side gets NoRelationDisableInvite, which then
                // blocks that user's own Invited requests through the check above.
                case ChatUserRelationState.Rejected:
                    resultState = ChatUserRelationState.Rejected;
                    _relationsRepository.UpdateState(owner.Id, request.RelationContactId, ChatUserRelationState.Rejected);

                    if (slave != null)
                    {
                        _relationsRepository.UpdateState(slave.Id, owner.ContactId.Value, ChatUserRelationState.NoRelationDisableInvite);
                    }
                    break;
            }

            // Published after every path except the early return for Deleted, and for the other
            // user only when one was found.
            _rabbitMqService.Publish(new TryFindUserRecommendationMessage { UserId = request.Owner.Id });

            if (slave != null)
            {
                _rabbitMqService.Publish(new TryFindUserRecommendationMessage { UserId = slave.Id });
            }

            return resultState.GetValueOrDefault();
        }

        private void Invite(User owner, User slave)
        {
            // Both directions are saved in one call: the owner's row as Invited and the target's
            // row as WaitInviteApprove. Either user's ContactId.Value throws
            // InvalidOperationException when it is null.
            _relationsRepository.Save(new List<ChatUserRelation>
                {
                    new ChatUserRelation
                    {
                        OwnerId = owner.Id,
                        Enable = true,
                        Name = slave.Name,
                        UserId = slave.Id,
                        ContactId = slave.ContactId.Value,
                        State = ChatUserRelationState.Invited
                    },
                    new ChatUserRelation
                    {
                        OwnerId = slave.Id,
                        Enable = true,
                        Name = owner.Name,
                        UserId = owner.Id,
                        ContactId = owner.ContactId.Value,
                        State = ChatUserRelationState.WaitInviteApprove
                    }
                });

            // Recommendations of the owner's contact to the invited user are switched off after
            // the invite.
            _recommendationRepository.SwitchOff(slave.Id, owner.ContactId.Value);
        }

        public List<long> GetUsersApprovedByContactList(GetApprovedByContactListRequest request)
        {
            var userList = new List<long>();
            // With no id that has a value there is nothing to look up, and an empty list is
            // returned.
            if (!request.ImportedUserIds.FastAny(x => x.HasValue))
            {
                return userList;
            }

            // Loads the imported users' relations in the listed states, kept only when they point
            // at the owner by user id or by contact id.
            var relations = _relationsRepository
                .Get(
                    request.ImportedUserIds,
                    new List<ChatUserRelationState>
                    {
                        ChatUserRelationState.Imported,
                        ChatUserRelationState.Invited,
                        ChatUserRelationState.Approved,
                        ChatUserRelationState.IncomingRequestApproved,
                        ChatUserRelationState.OutgoingRequestApproved
                    })
                ?.Where(x => x.UserId == request.OwnerUser.Id || x.ContactId == request.OwnerUser.ContactId)
                .ToList();

            if (relations == null)
            {
                return userList;
            }

            foreach (var userId in request.ImportedUserIds)
            {
                if (!userId.HasValue)
                {
                    continue;
                }

                var relation = relations.FirstOrDefault(x => x.OwnerId == userId.Value
                                                                 && (x.UserId == request.OwnerUser.Id
                                                                         || x.ContactId == request.OwnerUser.ContactId));

                // relation.OwnerId equals userId.Value here, so a repeated id is added once. For
                // example, [5, null, 5] gives [5] when user 5 has a matching relation.
                if (relation != null && !userList.FastAny(x => x == relation.OwnerId))
                {
                    userList.Add(userId.Value);
                }
            }

            return userList;
        }

        public List<long> GetUserIds(long ownerId)
        {
            var relations = _relationsRepository.Get(ownerId);
            // Returns null when the repository returns null. Otherwise it returns the UserId of
            // each of the owner's rows that has one.
            return relations?.Where(x => x.OwnerId == ownerId && x.UserId.HasValue).Select(x => x.UserId.Value).ToList();
        }
    }
}
