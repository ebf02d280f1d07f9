/*
 * Declares per-user storage of push notification settings, which reads, updates or removes the
 * settings for one user id.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Notifications
{
    public interface IUserPushSettingsRepository
    {
        UserPushSettings Get(long userId);

        void Update(long userId, UserPushSettings pushSettings);

        void Remove(long userId);
    }
}
