/*
 * Declares reading and saving a user's settings either for a given Device or without one, plus the
 * device-specific settings and the user's time zone as an object or as a nullable id.
 */
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Settings
{
    public interface IUserSettingsService
    {
        UserSettingContainer Get(User user, Device device);
        UserSettingContainer Get(User user);
        DeviceSettingData GetUserDeviceSettings(User user, Device device);
        void Save(User user, Device device, UserSettingContainer container);
        void Save(User user, UserSettingContainer container);
        CalendarTimeZone GetTimeZone(User user);
        long? GetTimeZoneId(User user);
    }
}
