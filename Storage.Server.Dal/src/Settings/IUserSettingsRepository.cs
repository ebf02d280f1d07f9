/*
 * Declares reading and saving one settings entity per user, keyed by user id.
 */
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface IUserSettingsRepository
{
    UserSetting Get(long userId);

    UserSetting Save(UserSetting settings);
}
