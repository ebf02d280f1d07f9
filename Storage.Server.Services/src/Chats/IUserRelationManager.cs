/*
 * Contract for user relations: updating a relation's state, and getting lists of user ids either
 * for a contact-list request or for an owner id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IUserRelationManager {
    ChatUserRelationState UpdateRelationState(UpdateRelationStateRequest request);
    List<long> GetUsersApprovedByContactList(GetApprovedByContactListRequest request);
    List<long> GetUserIds(long ownerId);
}
