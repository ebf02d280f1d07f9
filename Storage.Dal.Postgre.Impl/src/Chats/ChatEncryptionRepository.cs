/*
 * Stores and looks up chat encryption material: device public keys in the public key storage table
 * and symmetric session keys in SessionKeyStorage. Public keys are appended as new rows, so
 * readers pick the newest row per device by DateTime and keep only devices whose Devices row has
 * Status 1. Session keys are added singly by AddSymKey or in batches by RegisterSymKeys, where a
 * whole batch shares one generated UUID and timestamp. They are read back by UUID pair or as the
 * newest key under seven days old. Some methods normalize jids with NormalizeJid, others use them
 * as given.
 */
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Encryption;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Dal;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Dal.Postgre.Impl.Chats;

public class ChatEncryptionRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
        IChatEncryptionRepository
{
    #region [Non-version-specific]

    public SessionKeyItem GetSymKey(string symKeyUuid, string publicKeyUuid)
    {
        // LIMIT 1 returns a single row even if several share the UUID pair, and
        // QueryFirstOrDefault yields the default value when none exists.
        const string query = "SELECT \"Jid\", \"PublicKeyUUID\", \"SymKeyUUID\", \"SymKeyValue\", \"DateTime\" " +
                             "FROM public.\"SessionKeyStorage\" " +
                             "WHERE " +
                             " \"SymKeyUUID\" = :SymKeyUUID AND \"PublicKeyUUID\" = :PublicKeyUUID " +
                             "LIMIT 1";

        var parameters = new
        {
            SymKeyUUID = symKeyUuid,
            PublicKeyUUID=publicKeyUuid
        };

        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<SessionKeyItem>(query, parameters);
    }

    public SessionKeyItem GetActiveSymKey(string jid, string publicKeyUuid)
    {
        const string query = "SELECT \"Jid\", \"PublicKeyUUID\", \"SymKeyUUID\", \"SymKeyValue\", \"DateTime\" " +
                             "FROM public.\"SessionKeyStorage\" " +
                             "WHERE " +
                             " \"Jid\" = :Jid AND \"PublicKeyUUID\" = :PublicKeyUUID AND \"DateTime\" > :ExpirationDate " +
                             "ORDER BY \"DateTime\" DESC " +
                             "LIMIT 1";

        // A key counts as active only if stored within the last seven days, because ExpirationDate
        // is now minus 7 days. A key stored 8 days ago is skipped, and among newer ones the ORDER
        // BY DESC picks the latest. The jid is used as given, without NormalizeJid.
        var parameters = new
        {
            jid = jid,
            PublicKeyUUID=publicKeyUuid,
            ExpirationDate = DateTime.UtcNow.AddDays(-7)
        };

        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<SessionKeyItem>(query, parameters);
    }


    public List<PublicKeyItem> GetPublicKeys(string jid)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
        const int onlyUsedForLastDays = 30;

        // The subquery finds each device's latest DateTime for this jid, and the join back to the
        // same table pulls the full row carrying that time. If two rows of a device share that
        // time, both are returned.
        var query = $"SELECT  t.\"Jid\",t.\"DeviceId\",t.\"PublicKey\", t.\"PublicKeyUuid\",t.\"DateTime\" " +
                    $"FROM (SELECT \"DeviceId\", MAX(\"DateTime\") as MaxTime " +
                    $"FROM public.\"{ConstsDatabase.Tables.PUBLICKEYSTORAGE}\" where \"Jid\" = :Jid GROUP BY" +
                    $"\"DeviceId\"" +
                    $") AS r " +
                    $"INNER JOIN public.\"{ConstsDatabase.Tables.PUBLICKEYSTORAGE}\" AS t " +
                    $"ON t.\"DeviceId\" = r.\"DeviceId\" AND t.\"DateTime\" = r.\"MaxTime\"";

        var parameters = new { Jid = jid.NormalizeJid() };

        using var connection = GetConnection();

        var pks = connection.Query<PublicKeyItem>(query, parameters).ToList();

        // With no keys the method returns early, so the Devices query is never sent with an empty
        // id list.
        if (!pks.Any()) return new List<PublicKeyItem>();

        query = $"Select \"DeviceUid\" FROM public.\"Devices\" " +
                $"where \"Status\" = 1 and \"DeviceUid\" in :deviceIds";

        // Dapper expands the deviceIds list into the IN clause. Only devices with Status 1 come
        // back, and the final filter drops keys of every other device.
        var udids = connection.Query<string>(query, new
            {
                Jid = jid.NormalizeJid(),
                onlyUsedForLastDays,
                deviceIds = pks.Select(pk => pk.DeviceId).ToList()
            })
            .ToList();

        return pks.Where(pk => udids.Contains(pk.DeviceId)).ToList();
    }
    #endregion

    #region [V2]

    public UuidEntity RegisterSymKeys(List<SymKeyEntity> items)
    {
        // One UUID and one UTC timestamp are made for the whole batch, so every inserted row
        // shares them, and the caller gets them back as the handle for the batch.
        var row = new UuidEntity
        {
            KeyUuid = Guid.NewGuid().ToString(),
            RegisterDate = DateTime.UtcNow
        };
        // PostgreSQL has no table-valued parameters: the rows go in as arrays, read as the table
        // EntitySessionKeyStorage.
        var parameters = new
        {
            Jids = items.Select(x => x.Jid).ToArray(),
            PublicKeyUuids = items.Select(x => x.PublicKeyUuid).ToArray(),
            SymKeyValues = items.Select(x => x.SymKeyValue).ToArray(),
            SymKeyUUID = row.KeyUuid,
            DateTime = row.RegisterDate
        };
        // unnest reads the three arrays side by side, so the i-th Jid, PublicKeyUuid and
        // SymKeyValue form one row. An empty items list inserts nothing but still returns a new
        // UUID.
        var query = $"WITH {ConstsDatabase.Tables.ENTITY_SESSION_KEY_STORAGE} AS (SELECT * FROM unnest(:Jids, :PublicKeyUuids, :SymKeyValues)" +
                    " AS r(Jid, PublicKeyUuid, SymKeyValue)) " +
                    "INSERT INTO public.\"SessionKeyStorage\"" +
                    "(\"Jid\",\"PublicKeyUUID\",\"SymKeyUUID\",\"SymKeyValue\",\"DateTime\")" +
                    $"SELECT Jid, PublicKeyUuid, :SymKeyUUID, SymKeyValue, :DateTime " +
                    $"FROM {ConstsDatabase.Tables.ENTITY_SESSION_KEY_STORAGE} ";
        using var connection = GetConnection();
        connection.Execute(query, parameters);

        return row;
    }

    public Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids)
    {
        // Blank jids are skipped, and duplicates left after normalization are removed before they
        // are sent as an array that the statement reads as the table jidsTable (PostgreSQL has no
        // table-valued parameters).
        var parameters = new
        {
            jids = jids.Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.NormalizeJid())
                .Distinct()
                .ToArray(),
        };

        // For each requested jid the statement keeps the row whose DateTime equals the latest for
        // that Jid and DeviceId. EXISTS then keeps it only when the device has a Devices row with
        // Status 1.
        const string query = "WITH jidsTable AS (SELECT unnest(:jids) AS \"id\") " +
                             @$"SELECT ps.""Jid"", ps.""PublicKey"", ps.""PublicKeyUuid"", ps.""DeviceId""" +
                             $@"FROM public.""{ConstsDatabase.Tables.PUBLICKEYSTORAGE}"" AS ps 
                            INNER JOIN jidsTable j on j.""id"" = ps.""Jid"" and ps.""DateTime""=(SELECT MAX(s.""DateTime"") FROM public.""{ConstsDatabase
                                .Tables.PUBLICKEYSTORAGE}"" AS s 
                            where s.""Jid""= ps.""Jid"" AND s.""DeviceId"" = ps.""DeviceId"" ) " +
                                $@"  WHERE EXISTS(SELECT d.""Id"" FROM public.""{ConstsDatabase.Tables.DEVICES}""  AS d " +
                             $@" WHERE d.""Status"" = 1 AND d.""DeviceUid"" = ps.""DeviceId"") " + 
                             "order by ps.\"Jid\" ";

        using var connection = GetConnection();

        var pks = connection.Query<GetPublicKeysQueryResult>(query, parameters);

        // Grouping by Jid gives one entry per jid that has at least one qualifying key. Requested
        // jids with no rows are absent from the dictionary rather than mapped to an empty list.
        return pks
            .GroupBy(x => x.Jid)
            .ToDictionary(x => x.Key.NormalizeJid(), x => x
                .Select(x2 => new PublicKeyEntity
                {
                    PublicKey = x2.PublicKey,
                    PublicKeyUuid = x2.PublicKeyUuid,
                    DeviceId = x2.DeviceId
                })
                .ToList());
    }
    #endregion


    public string GetPublicKeyUuid(PublicKeyItem item)
    {
        // The item itself is bound, so Dapper takes :jid and :PublicKey from its properties. The
        // jid is not normalized, PublicKey is matched as a LIKE pattern, and the newest matching
        // row wins.
        const string query = "SELECT " +
                             "   \"PublicKeyUUID\" " +
                             $"FROM public.\"{ConstsDatabase.Tables.PUBLICKEYSTORAGE}\" " +
                             " WHERE \"Jid\" = :jid " +
                             " AND \"PublicKey\" LIKE :PublicKey " +
                             "ORDER BY \"DateTime\" DESC " +
                             "LIMIT(1) ";

        using var connection = GetConnection();
        var  result=connection.Query<string>(query, item).SingleOrDefault();

        // An empty UUID is reported as null, the same as no match.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    public void AddPublicKey(PublicKeyItem item)
    {
        // Every value comes from the item, including DateTime. Rows are only appended here, which
        // is why the readers look for the newest row per device.
        var query = $"INSERT INTO public.\"{ConstsDatabase.Tables.PUBLICKEYSTORAGE}\" " +
                    "(\"Jid\", \"DeviceId\", \"PublicKey\", \"PublicKeyUUID\", \"DateTime\")" +
                    "VALUES (:Jid, :DeviceId, :PublicKey, :PublicKeyUuid, :DateTime)";

        using var connection = GetConnection();
        connection.Execute(query, item);
    }

    public PublicKeyItem GetPublicKey(string jid, string publicKeyUuid)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(publicKeyUuid, nameof(publicKeyUuid));

        const string query = "select t.\"Jid\",t.\"DeviceId\",t.\"PublicKey\", t.\"PublicKeyUuid\",t.\"DateTime\" " +
                             $"FROM public.\"{ConstsDatabase.Tables.PUBLICKEYSTORAGE}\" t where \"Jid\" = :jid and \"PublicKeyUUID\" = :publicKeyUuid";

        var parameters = new { jid = jid.NormalizeJid(), publicKeyUuid };
        using var connection = GetConnection();
        // SingleOrDefault returns the default when nothing matches and throws if more than one row
        // has this jid and UUID.
        return connection.Query<PublicKeyItem>(query, parameters).SingleOrDefault();
    }

    public SessionKeyItem AddSymKey(SessionKeyItem item)
    {
        var dateTime = item.DateTime;
        // DateTime.MinValue is taken as no stamp and replaced by the current UTC time. The rebuild
        // below drops fractional seconds and marks the value as UTC without converting it, so
        // 12:00:05.9 becomes 12:00:05 whatever its original kind.
        if (dateTime == DateTime.MinValue) dateTime = DateTime.UtcNow;

        dateTime = new DateTime(
            dateTime.Year,
            dateTime.Month,
            dateTime.Day,
            dateTime.Hour,
            dateTime.Minute,
            dateTime.Second,
            DateTimeKind.Utc);

        var query = "insert into public.\"SessionKeyStorage\" " +
                    "(\"Jid\", \"PublicKeyUUID\", \"SymKeyUUID\", \"SymKeyValue\", \"DateTime\") ";

        query += "values (:Jid, :PublicKeyUuid, :SymKeyUuid, :SymKeyValue, :datetime)";

        var parameters = new
        {
            Jid = item.Jid.NormalizeJid(),
            PublicKeyUuid = item.PublicKeyUuid,
            SymKeyUuid = item.SymKeyUuid,
            SymKeyValue = item.SymKeyValue,
            datetime = dateTime
        };

        using var connection = GetConnection();
        connection.Execute(query, parameters);

        // The returned item carries the normalized jid and the truncated time, matching what was
        // written rather than what was passed in.
        return new SessionKeyItem
        {
            Jid = item.Jid.NormalizeJid(),
            PublicKeyUuid = item.PublicKeyUuid,
            SymKeyValue = item.SymKeyValue,
            DateTime = dateTime,
            SymKeyUuid = item.SymKeyUuid
        };
    }

    /// <summary>
    /// Row shape for the batched GetPublicKeys query; each row is copied into a PublicKeyEntity
    /// after grouping by Jid.
    /// </summary>
    private class GetPublicKeysQueryResult
    {
        public string Jid { get; set; }
        public string PublicKey { get; set; }
        public string PublicKeyUuid { get; set; }
        public string DeviceId { get; set; }
    }
}
