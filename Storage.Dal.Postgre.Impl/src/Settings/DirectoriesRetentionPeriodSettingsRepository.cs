/*
 * Stores retention and notification periods per directory in PostgreSQL, keyed by owner id, owner
 * type and directory id. Readers fetch settings by owner, by a list of directories, by customer
 * directory type or for users' trash directories. A batch reader pages through all rows that have
 * a nonzero directory id. Writes go through one upsert on the three-part key, and deletes remove
 * either one key or every owner's row for a directory. Each method opens and disposes its own
 * connection, so calls share no state.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Dal.Postgre.Impl.Settings;

public sealed class DirectoriesRetentionPeriodSettingsRepository : RepositoryBase, IDirectoriesRetentionPeriodSettingsRepository
{
    private const string select = """
        
        SELECT
            "OwnerId",
            "OwnerType",
            "DirectoryId",
            "DirectoryType",
            "RetentionPeriod",
            "NotificationPeriod"
        FROM public."DirectoriesRetentionPeriodSettings"
        """;

    public DirectoriesRetentionPeriodSettingsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    { }

    /// <summary>
    /// Returns every setting for one owner, or an empty list; Dapper sends the ownerType enum as
    /// its underlying integer.
    /// </summary>
    public ICollection<DirectoryRetentionPeriodSetting> GetDirectoryRetentionPeriodSettingList(long ownerId, EntityTypes ownerType)
    {
        const string query = """
            
            SELECT
                "OwnerId",
                "OwnerType",
                "DirectoryId",
                "DirectoryType",
                "RetentionPeriod",
                "NotificationPeriod"
            FROM public."DirectoriesRetentionPeriodSettings"
            WHERE "OwnerId" = :ownerId AND "OwnerType" = :ownerType
            
            """;

        using var dapperConnection = GetConnection();
        return dapperConnection.Query<DirectoryRetentionPeriodSetting>(query, new { ownerId, ownerType }).ToList();
    }

    /// <summary>
    /// LIMIT 1 returns at most one row for the key, and QueryFirstOrDefault yields null when the
    /// directory has no setting.
    /// </summary>
    public DirectoryRetentionPeriodSetting GetDirectoryRetentionPeriodSetting(long ownerId, EntityTypes ownerType, long directoryId)
    {
        const string query = """
            
            SELECT
                "OwnerId",
                "OwnerType",
                "DirectoryId",
                "DirectoryType",
                "RetentionPeriod",
                "NotificationPeriod"
            FROM public."DirectoriesRetentionPeriodSettings"
            WHERE "OwnerId" = :ownerId AND "OwnerType" = :ownerType AND "DirectoryId" = :directoryId
            LIMIT 1
            
            """;

        using var dapperConnection = GetConnection();
        return dapperConnection.QueryFirstOrDefault<DirectoryRetentionPeriodSetting>(query, new { ownerId, ownerType, directoryId });
    }

    public DirectoryRetentionPeriodSetting UpsertDirectoryRetentionPeriodSetting(DirectoryRetentionPeriodSetting setting)
    {
        ArgumentNullException.ThrowIfNull(setting, nameof(setting));

        // ON CONFLICT needs a unique constraint or index on OwnerId, OwnerType and DirectoryId. A
        // second save for the same key replaces the type and both periods instead of adding a row,
        // and EXCLUDED holds the values of the rejected insert.
        const string query = """
            
            INSERT INTO public."DirectoriesRetentionPeriodSettings" (
                "OwnerId",
                "OwnerType",
                "DirectoryId",
                "DirectoryType",
                "RetentionPeriod",
                "NotificationPeriod"
            ) VALUES (
                :OwnerId,
                :OwnerType,
                :DirectoryId,
                :DirectoryType,
                :RetentionPeriod,
                :NotificationPeriod
            )
            ON CONFLICT ("OwnerId", "OwnerType", "DirectoryId") DO UPDATE SET
                "DirectoryType" = EXCLUDED."DirectoryType",
                "RetentionPeriod" = EXCLUDED."RetentionPeriod",
                "NotificationPeriod" = EXCLUDED."NotificationPeriod";
            
            """;

        using var dapperConnection = GetConnection();
        dapperConnection.Execute(query, new
        {
            setting.OwnerId,
            setting.OwnerType,
            setting.DirectoryId,
            setting.DirectoryType,
            setting.RetentionPeriod,
            setting.NotificationPeriod
        });
        // The passed object is returned unchanged, and nothing is read back from the database.
        return setting;
    }

    public bool DeleteDirectoryRetentionPeriodSetting(long ownerId, EntityTypes ownerType, long directoryId)
    {
        const string query = """
            
            DELETE FROM public."DirectoriesRetentionPeriodSettings"
            WHERE "OwnerId" = :ownerId AND "OwnerType" = :ownerType AND "DirectoryId" = :directoryId;
            
            """;

        using var dapperConnection = GetConnection();
        // True when at least one row matched the key; false when there was nothing to delete.
        return dapperConnection.Execute(query, new
            {
                ownerId,
                ownerType,
                directoryId
            }) > 0;
    }
    
    /// <summary>
    /// The filter is on directory id alone, so rows for that directory are removed for every owner
    /// and owner type.
    /// </summary>
    public void DeleteAllRetentionPeriodSettingsByDirectory(long directoryId)
    {
        const string query = """
            
            DELETE FROM public."DirectoriesRetentionPeriodSettings"
            WHERE "DirectoryId" = :directoryId;
            
            """;

        using var dapperConnection = GetConnection();
        dapperConnection.Execute(query, new { directoryId });
    }

    public ICollection<DirectoryRetentionPeriodSetting> GetBatch(int offset, int batchSize)
    {
        // Rows with directory id 0 are skipped. Ordering by the whole key keeps OFFSET paging
        // consistent between calls: offset 200 with batchSize 100 returns the 201st to 300th rows
        // in key order, and a batch shorter than batchSize marks the end. Rows inserted or deleted
        // between calls shift the later pages.
        const string sql = """
                               
                               SELECT
                                   "OwnerId",
                                   "OwnerType",
                                   "DirectoryId",
                                   "DirectoryType",
                                   "RetentionPeriod",
                                   "NotificationPeriod"
                               FROM public."DirectoriesRetentionPeriodSettings"
                               WHERE "DirectoryId" != 0
                               ORDER BY "OwnerId", "OwnerType", "DirectoryId"
                               OFFSET :offset LIMIT :batchSize
                               """;

        using var conn = GetConnection();
        return conn.Query<DirectoryRetentionPeriodSetting>(sql, new { offset, batchSize }).ToList();
    }

    public ICollection<DirectoryRetentionPeriodSetting> GetCustomerSettings(DirectoryType directoryType)
    {
        const string query = """
                             
                             SELECT
                                 "OwnerId",
                                 "OwnerType",
                                 "DirectoryId",
                                 "DirectoryType",
                                 "RetentionPeriod",
                                 "NotificationPeriod"
                             FROM public."DirectoriesRetentionPeriodSettings"
                             WHERE "OwnerType" = :ownerType AND "DirectoryType" = :directoryType
                             """;

        using var dapperConnection = GetConnection();
        // Only customer-owned rows are read, and both enums are cast to int before they are bound
        // as parameters.
        return dapperConnection.Query<DirectoryRetentionPeriodSetting>(query, new
        {
            ownerType = (int)EntityTypes.Customer,
            directoryType = (int)directoryType
        }).ToList();
    }

    public ICollection<DirectoryRetentionPeriodSetting> GetUserTrashSettings(ICollection<long> userIds)
    {
        // A null or empty list returns an empty array at once, without a database call.
        if (userIds == null || userIds.Count == 0)
            return Array.Empty<DirectoryRetentionPeriodSetting>();

        const string query = """
                             
                             SELECT
                                 "OwnerId",
                                 "OwnerType",
                                 "DirectoryId",
                                 "DirectoryType",
                                 "RetentionPeriod",
                                 "NotificationPeriod"
                             FROM public."DirectoriesRetentionPeriodSettings"
                             WHERE "OwnerType" = :ownerType
                               AND "DirectoryType" = :directoryType
                               AND "OwnerId" = ANY(:userIds)
                             """;

        using var dapperConnection = GetConnection();
        // The ids are passed as an array so that ANY(:userIds) matches them in one query against a
        // PostgreSQL array parameter. The owner type is fixed to User and the directory type to
        // Trash.
        return dapperConnection.Query<DirectoryRetentionPeriodSetting>(query, new
        {
            ownerType = (int)EntityTypes.User,
            directoryType = (int)DirectoryType.Trash,
            userIds = userIds.ToArray()
        }).ToList();
    }

    public ICollection<DirectoryRetentionPeriodSetting> GetSettingsForDirectories(ICollection<long> directoryIds, long ownerId, EntityTypes ownerType)
    {
        // As for users, no ids means an empty result and no query.
        if (directoryIds == null || directoryIds.Count == 0)
            return Array.Empty<DirectoryRetentionPeriodSetting>();

        const string query = """
                             
                             SELECT
                                 "OwnerId",
                                 "OwnerType",
                                 "DirectoryId",
                                 "DirectoryType",
                                 "RetentionPeriod",
                                 "NotificationPeriod"
                             FROM public."DirectoriesRetentionPeriodSettings"
                             WHERE "OwnerId" = :ownerId
                               AND "OwnerType" = :ownerType
                               AND "DirectoryId" = ANY(:directoryIds)
                             """;

        using var dapperConnection = GetConnection();
        // Only rows among the given directories that belong to this owner are returned. A
        // directory without a setting is absent from the result instead of appearing as a null
        // entry.
        return dapperConnection.Query<DirectoryRetentionPeriodSetting>(query, new
        {
            ownerId,
            ownerType = (int)ownerType,
            directoryIds = directoryIds.ToArray()
        }).ToList();
    }
}
