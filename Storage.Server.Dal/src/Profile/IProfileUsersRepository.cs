using System.Collections.Generic;
using Storage.Server.Dal.Profile.Entities;

namespace Storage.Server.Dal.Profile;

/// <summary>
/// The user list of the profile pages.
/// </summary>
public interface IProfileUsersRepository
{
    int GetCount(ProfileUserConditions request);

    List<ProfileUserData> GetList(ProfileUserConditions request);
}
