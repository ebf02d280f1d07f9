/*
 * Stores and reads chat encryption keys through Dapper on one SQL Server connection. Public keys
 * live in PublicKeyStorage, one row per jid, device and time. Symmetric session keys live in
 * SessionKeyStorage and are tied to a public key UUID. Public-key lookups keep only keys whose
 * device has Status 1 in Devices, and take the newest DateTime per device. Some methods pass jids
 * through NormalizeJid and others store or compare them as given. Each method opens and disposes
 * its own connection, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Encryption;

namespace Storage.Server.Dal.Impl.Chats
{
    public class ChatEncryptionRepository : RepositoryBase, IChatEncryptionRepository
    {
        public ChatEncryptionRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// SingleOrDefault returns null when no row matches this UUID pair and throws when more
        /// than one does.
        /// </summary>
        public SessionKeyItem GetSymKey(string symKeyUuid, string publicKeyUuid)
        {
            const string query = @"SELECT [Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime] 
                  FROM [dbo].[SessionKeyStorage] with(nolock)
                  WHERE  [SymKeyUUID] = @SymKeyUUID AND [PublicKeyUUID] = @PublicKeyUUID ";
            
            using (var connection = GetConnection())
                return connection.Query<SessionKeyItem>(query, new
                {
                    SymKeyUUID = symKeyUuid,
                    PublicKeyUUID = publicKeyUuid
                }).SingleOrDefault();

        }

        /// <summary>
        /// Only keys stored within the last 7 days count; the newest is returned, or null if none.
        /// </summary>
        public SessionKeyItem GetActiveSymKey(string jid, string publicKeyUuid)
        {
            // The comparison is strict, so a key stored exactly seven days before the call no
            // longer counts, while one stored six days and 23 hours before still does. The cutoff
            // is taken from UtcNow, so stored times are expected in UTC, as AddSymKey and
            // RegisterSymKeys write them.
            const string query = @"SELECT TOP 1 [Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime]
                  FROM [dbo].[SessionKeyStorage]
                  WHERE  [Jid] = @Jid AND [PublicKeyUUID] = @PublicKeyUUID AND [DateTime] > @ExpirationDate
				  ORDER BY [DateTime] DESC";
            
            // TOP 1 leaves at most one row, so SingleOrDefault here cannot throw for duplicates.
            using (var connection = GetConnection())
                return connection.Query<SessionKeyItem>(query, new
                {
                    Jid = jid,
                    PublicKeyUUID = publicKeyUuid,
                    ExpirationDate = DateTime.UtcNow.AddDays(-7)  
                }).SingleOrDefault();
        }

        /// <summary>
        /// Returns the newest public key for each device of the user, keeping only devices whose
        /// status is 1.
        /// </summary>
        public List<PublicKeyItem> GetPublicKeys(string jid)
        {
            // A blank jid throws before any query runs.
            ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");

            var limit = 30;

            // If two rows of one device share the same maximum DateTime, both are returned.
            var query = @"SELECT  t.[Jid],
                                    t.[DeviceId]
                                  ,t.[PublicKey]
                                    , t.[PublicKeyUuid]
                                    ,t.[DateTime]                                  
                            FROM(
                                  SELECT [DeviceId], MAX([DateTime]) as MaxTime
                                 FROM [dbo].[PublicKeyStorage]
                                    where [Jid] = @Jid
                                  GROUP BY[DeviceId]
                            ) r
                            INNER JOIN [dbo].[PublicKeyStorage] t
                            ON t.[DeviceId] = r.[DeviceId] AND t.[DateTime] = r.MaxTime";


            using (var connection = GetConnection())
            {
                // The jid is normalized before it is compared, so stored rows must hold the
                // normalized form to be found.
                var result = connection.Query<PublicKeyItem>(query,
                    new {Jid = jid.NormalizeJid()}, commandType: CommandType.Text).ToList();

                // Skips the device query, which would otherwise receive an empty list.
                if (!result.Any())
                {
                    return new List<PublicKeyItem>();
                }

                // One id per returned key row; a device with two rows tied on the newest time
                // appears twice, which the IN list tolerates.
                var deviceIds = result.Select(pk => pk.DeviceId).ToList();

                // Dapper expands the list into an IN clause with one parameter per device id.
                query = @"Select [DeviceUid] FROM [dbo].[Devices] where [Status] = 1 and [DeviceUid] in @DeviceIds";

                var udids = connection.Query<string>(query,
                    new { Jid = jid.NormalizeJid(), Limit = limit, DeviceIds = deviceIds }, commandType: CommandType.Text).ToList();

                // A key survives only when its DeviceId is among the active device uids the second
                // query returned. For example, keys for devices A and B with only A at Status 1
                // give just A's key.
                return result.Where(pk => udids.Contains(pk.DeviceId)).ToList();
            }
        }

        
        /// <summary>
        /// All given items share one new SymKeyUUID and one registration time, which are returned
        /// to the caller.
        /// </summary>
        public UuidEntity RegisterSymKeys(List<SymKeyEntity> items)
        {
            // The UUID and time are created once, before the insert, so every inserted row and the
            // returned value carry the same pair.
            var response = new UuidEntity()
            {
                KeyUuid = Guid.NewGuid().ToString(),
                RegisterDate = DateTime.UtcNow
            };
            
            // SQL Server maps table-valued parameter columns to [dbo].[EntitySessionKeyStorage] by
            // position, so the DataTable's column order must follow that type.
            var sessionKeyStorageTable = items.ToDataTable().AsTableValuedParameter("[dbo].[EntitySessionKeyStorage]");
            // Jid, PublicKeyUuid and SymKeyValue come from each item, while SymKeyUUID and
            // DateTime come from the shared values. Jids are stored as given, without
            // NormalizeJid.
            const string query = @"INSERT INTO [dbo].[SessionKeyStorage]([Jid],[PublicKeyUUID],[SymKeyUUID],[SymKeyValue],[DateTime])
                         SELECT Jid, PublicKeyUuid, @SymKeyUUID, SymKeyValue, @DateTime 
                         FROM @EntitySessionKeyStorage ";
            using (var connection = GetConnection())
                connection.Query(query, new
                {
                    EntitySessionKeyStorage = sessionKeyStorageTable, SymKeyUUID = response.KeyUuid, DateTime = response.RegisterDate
                }, commandType: CommandType.Text);

            return response;
        }
        
        
        public Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids)
        {
            // For each requested jid and device the correlated subquery picks the newest DateTime,
            // and EXISTS drops devices without Status 1. Jids with no such key produce no rows and
            // so are absent from the returned dictionary.
            const string query = @"SELECT ps.[Jid], ps.[PublicKey], ps.[PublicKeyUuid], ps.[DeviceId]
							FROM [dbo].[PublicKeyStorage] AS ps
							INNER JOIN @jidsTable j on j.id = ps.Jid and ps.[DateTime]=
									(SELECT MAX(s.[DateTime]) FROM [dbo].[PublicKeyStorage] s with(nolock) where s.Jid= ps.Jid AND s.[DeviceId] = ps.[DeviceId] )  
							WHERE EXISTS(SELECT TOP 1 1
										FROM [dbo].[Devices]  AS d WITH(nolock)
										WHERE d.[Status] = 1
										AND d.[DeviceUid] = ps.[DeviceId])
                                order by ps.[Jid] ";

            // Empty jids are dropped and the rest normalized before Distinct, so different
            // spellings of one jid are sent once.
            var values = jids.Where(x => !String.IsNullOrEmpty(x)).Select(x => new { id = x.NormalizeJid()}).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");
            using (var connection = GetConnection())
            {
                // Rows are grouped by jid and turned into one list of keys per jid; the dictionary
                // key is the normalized jid.
                return connection.Query<GetPublicKeysQueryResult>(query, new { jidsTable = values }, commandType: CommandType.Text)
                    .GroupBy(x => x.Jid)
                    .ToDictionary(x => x.Key.NormalizeJid(), x => x.Select(x2 => new PublicKeyEntity()
                    {
                        PublicKey = x2.PublicKey,
                        PublicKeyUuid = x2.PublicKeyUuid,
                        DeviceId =  x2.DeviceId
                    }).ToList());
            }
        }
        
        public string GetPublicKeyUuid(PublicKeyItem item)
        {
            // LIKE treats % and _ in the public key as wildcards; the newest match wins.
            const string query = @"SELECT TOP 1 [PublicKeyUUID] 
                          FROM [dbo].[PublicKeyStorage] WITH(nolock)
                          WHERE [Jid] = @jid  AND [PublicKey] LIKE @PublicKey 
                          ORDER BY [DateTime] DESC";
            
            using (var connection = GetConnection())
            {
                var result = connection.Query<string>(query, item).SingleOrDefault();
                // An empty stored UUID is reported as null, the same as no match.
                return String.IsNullOrEmpty(result) ? null : result;
            }
        }
        
        public void AddPublicKey(PublicKeyItem item)
        {
            // Jid and DateTime are inserted exactly as the caller set them; nothing is normalized
            // or defaulted.
            const string query = @"INSERT INTO [dbo].[PublicKeyStorage] ([Jid], [DeviceId], [PublicKey], [PublicKeyUUID], [DateTime])
                         VALUES (@Jid, @DeviceId, @PublicKey, @PublicKeyUuid, @DateTime)";
            
            using (var connection = GetConnection())
                connection.Query(query, item);
        }
        
        public PublicKeyItem GetPublicKey(string jid, string publicKeyUuid)
        {
            // Both values must be non-blank; otherwise the method throws before opening a
            // connection.
            ArgumentValidation.ThrowIfNullOrWhiteSpace(jid, "Jid");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(publicKeyUuid, "publicKeyUuid");

            const string query = @"select t.[Jid],t.[DeviceId],t.[PublicKey], t.[PublicKeyUuid],t.[DateTime]     FROM [dbo].[PublicKeyStorage] t with(nolock) where [Jid] = @jid and [PublicKeyUUID] = @publicKeyUuid";

            // Returns null when nothing matches and throws if the jid and UUID pair occurs in more
            // than one row.
            using (var connection = GetConnection())
                return connection.Query<PublicKeyItem>(query, new
                {
                    jid = jid.NormalizeJid(),
                    publicKeyUuid
                }, commandType: CommandType.Text).SingleOrDefault();
        }
        
        /// <summary>
        /// A default DateTime means no time was given, so the current UTC time is used.
        /// </summary>
        public SessionKeyItem AddSymKey(SessionKeyItem item)
        {
            // For example, 12:30:45.678 becomes 12:30:45. The kind is set rather than converted,
            // so a Local time supplied by the caller is stored unchanged and only labelled UTC.
            var dt = item.DateTime == DateTime.MinValue ? DateTime.UtcNow : item.DateTime;
            // Drops fractions of a second and marks the value as UTC, so the returned time equals
            // the stored one.
            dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, DateTimeKind.Utc);

            const string query = @"insert into [dbo].[SessionKeyStorage] ([Jid], [PublicKeyUUID], [SymKeyUUID], [SymKeyValue], [DateTime]) " +
                                   "values (@Jid, @PublicKeyUuid, @SymKeyUuid, @SymKeyValue, @datetime)";
            using (var connection = GetConnection())
                connection.Execute(query, new
                {
                    Jid = item.Jid.NormalizeJid(),
                    item.PublicKeyUuid,
                    item.SymKeyUuid,
                    item.SymKeyValue,
                    datetime = dt
                }, commandType: CommandType.Text);

            // Returns the normalized jid and the time actually stored, not the caller's values.
            return new SessionKeyItem
            {
                Jid = item.Jid.NormalizeJid(),
                PublicKeyUuid = item.PublicKeyUuid,
                SymKeyValue = item.SymKeyValue,
                DateTime = dt,
                SymKeyUuid = item.SymKeyUuid
            };
        }

        /// <summary>
        /// Row shape for the multi-jid public key query; it keeps Jid so rows can be grouped before
        /// being mapped to PublicKeyEntity.
        /// </summary>
        private class GetPublicKeysQueryResult
        {
            public string Jid { get; set; }
            public string PublicKey { get; set; }
            public string PublicKeyUuid { get; set; }
            public string DeviceId { get; set; }
        }
    }
}
