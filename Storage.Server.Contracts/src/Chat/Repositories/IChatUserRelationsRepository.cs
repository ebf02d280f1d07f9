/*
 * Stores owner to contact relations carrying a ChatUserRelationState, queried and updated by
 * owner, by contact or by lists of either.
 */
using System;
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatUserRelationsRepository
    {
        void Save(List<ChatUserRelation> items);

        List<ChatUserRelation> GetPosState(long ownerId);

        List<ChatUserRelation> GetPosState(List<long> ownerIds);

        List<ChatUserRelation> Get(long ownerId);

        List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds, List<ChatUserRelationState> states);

        /// <summary>
        /// Owner ids here are nullable longs.
        /// </summary>
        List<ChatUserRelation> Get(List<long?> ownerId, List<ChatUserRelationState> state);

        List<ChatUserRelation> GetByContact(long contactId, IEnumerable<ChatUserRelationState> states);

        ChatUserRelation Get(long ownerId, long contactId);

        /// <summary>
        /// UpdateState overloads set one state for one pair, for one owner and many contacts, or
        /// for many owners and one contact.
        /// </summary>
        void UpdateState(long ownerId, long contactId, ChatUserRelationState state);

        void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state);

        void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state);

        /// <summary>
        /// Takes a whole User rather than an id.
        /// </summary>
        void SetUserId(User user);

        /// <summary>
        /// holdTo is nullable.
        /// </summary>
        void Hold(long ownerId, long contactId, DateTime? holdTo);

        void Update(ChatUserRelation chatUserRelation);
    }
}
