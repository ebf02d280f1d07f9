/*
 * Saves a single interest and looks interests up by ids, by name or by a like pattern.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IUserInterestsRepository
    {
        UserInterest Save(UserInterest item);

        List<UserInterest> Get(List<long> ids);

        List<UserInterest> Get(string name);

        List<UserInterest> GetLike(string like); 
    }
}
