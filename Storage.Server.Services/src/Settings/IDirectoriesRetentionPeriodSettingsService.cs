/*
 * Declares directory retention-period settings at two levels, customer and user, each with list,
 * upsert and delete calls; only the customer level also reads a single directory's setting. Each
 * upsert returns the owner's whole settings view, of the same type the list call gives, and each
 * delete returns a bool.
 */
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Settings.Entities.UserSetting;

namespace Storage.Server.Services.Settings
{
    public interface IDirectoriesRetentionPeriodSettingsService
    {
        CustomerClearDirectorySettingsView GetCustomerDirectoryRetentionPeriodSettingList(long customerId);
        DirectoryRetentionPeriodSetting GetCustomerDirectoryRetentionPeriodSetting(long customerId, long directoryId);
        CustomerClearDirectorySettingsView UpsertCustomerDirectoryRetentionPeriodSetting(long customerId, CustomerClearDirectorySettingsRequest request);
        bool DeleteCustomerDirectoryRetentionPeriodSetting(long customerId, long directoryId);

        UserClearDirectorySettingsView GetUserDirectoryRetentionPeriodSettingList(long userId);
        UserClearDirectorySettingsView UpsertUserDirectoryRetentionPeriodSetting(long userId, UserClearDirectorySettingsRequest request);
        bool DeleteUserDirectoryRetentionPeriodSetting(long userId, long directoryId);

        /// <summary>
        /// Takes the directory id, an owner id and the owner's EntityTypes kind, so one call serves
        /// either level, and returns ClearDirectoryPeriods keyed by string.
        /// </summary>
        Dictionary<string, ClearDirectoryPeriods> GetHierarchyOverlappingSettings(long directoryId, long ownerId, EntityTypes ownerType);
    }
}
