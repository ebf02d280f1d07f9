/*
 * Declares data access for retention period settings on directories, keyed by owner id, owner type
 * and directory id, with reads by page, by directory type, by user trash and by a set of
 * directories.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ServerSettings;

namespace Storage.Server.Dal.Settings;

public interface IDirectoriesRetentionPeriodSettingsRepository
{
    /// <summary>
    /// Offset-based paging: a caller reading in batches of 100 asks for offsets 0, 100, 200 and so
    /// on.
    /// </summary>
    ICollection<DirectoryRetentionPeriodSetting> GetBatch(int offset, int batchSize);

    ICollection<DirectoryRetentionPeriodSetting> GetCustomerSettings(DirectoryType directoryType);
    
    ICollection<DirectoryRetentionPeriodSetting> GetUserTrashSettings(ICollection<long> userIds);

    ICollection<DirectoryRetentionPeriodSetting> GetSettingsForDirectories(ICollection<long> directoryIds, long ownerId, EntityTypes ownerType);

    ICollection<DirectoryRetentionPeriodSetting> GetDirectoryRetentionPeriodSettingList(long ownerId, EntityTypes ownerType);

    DirectoryRetentionPeriodSetting GetDirectoryRetentionPeriodSetting(long ownerId, EntityTypes ownerType, long directoryId);

    /// <summary>
    /// Inserts or updates in one call and returns a setting instance.
    /// </summary>
    DirectoryRetentionPeriodSetting UpsertDirectoryRetentionPeriodSetting(DirectoryRetentionPeriodSetting setting);

    bool DeleteDirectoryRetentionPeriodSetting(long ownerId, EntityTypes ownerType, long directoryId);

    /// <summary>
    /// Takes no owner, so unlike the single delete it is scoped by directory alone and reports
    /// nothing back.
    /// </summary>
    void DeleteAllRetentionPeriodSettingsByDirectory(long directoryId);
}
