/*
 * Stores contact recommendations per owner, renames users in them, reads them by owner or contact,
 * and switches them off.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatUserRecommendationRepository
    {
        void Save(List<ChatUserRecommendation> items);

        void UpdateName(long userId, string name);

        EnumerablePaging<ChatUserRecommendation> Get(GetPagingRecommendation request);

        List<ChatUserRecommendation> Get(long ownerId, List<long> contactIds);

        List<ChatUserRecommendation> GetByContact(long contactId);

        List<ChatUserRecommendation> GetByContacts(List<long> contactIds);

        /// <summary>
        /// SwitchOff overloads cover one contact of an owner, several contacts of an owner, or
        /// given contacts with no owner argument; SwitchOffByUser takes user ids.
        /// </summary>
        void SwitchOff(long ownerId, long contactId);

        void SwitchOff(long ownerId, IEnumerable<long> contactIds);

        void SwitchOff(IEnumerable<long> contactIds);

        void SwitchOffByUser(long ownerId, IEnumerable<long> userIds);
    }
}
