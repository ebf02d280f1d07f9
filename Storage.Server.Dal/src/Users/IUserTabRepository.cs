/*
 * Returns a user's tabs as a sequence, looked up by int user id.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Users;

public interface IUserTabRepository
{
    IEnumerable<UserTab> GetUserTabs(int userId);
}
