/*
 * Reads and writes rows of the dbo.MessageSettings table, where each setting is identified by a
 * Key and a Lang. The readers can fetch one key, a batch of keys or every row. GetDefault builds
 * on the single-key read to return a fallback value. Save is an upsert on Key plus Lang, and
 * Delete removes one Key and Lang pair. Each method opens and disposes its own connection, so no
 * state is shared between calls.
 */
using Dapper;
using Storage.Server.Dal.Messages;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Dal.Impl;
using Storage.Server.Common;

namespace Storage.Server.Dal.Impl.Messages
{
    public sealed class MessageSettingsRepository : RepositoryBase, IMessageSettingsRepository
    {
        public MessageSettingsRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns every language row stored for the key. Dapper's Query buffers by default, so the
        /// rows are fully read before the using block disposes the connection.
        /// </summary>
        public IEnumerable<MessageSettingsData> Get(string key)
        {
            var sql = @"SELECT [Id],[Key],[Value],[Lang],[Host],[Timestamp],[IsCustom]
						FROM [dbo].[MessageSettings] with(nolock) where [Key]=@key";

            using (var conn = GetConnection())
            {
                return conn.Query<MessageSettingsData>(sql, new { key }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Takes the Value of the first row that Get(key) returns and falls back to def when there
        /// is no row or its Value is null. The query has no ORDER BY, so when a key has several
        /// languages, the row picked is whichever one the server returns first.
        /// </summary>
        public string GetDefault(string key, string def)
        {
            var githubRepoNameOrDefault = this.Get(key)?.FirstOrDefault()
                                          ?.Value;

            return githubRepoNameOrDefault ?? def;
        }

        public List<MessageSettingsData> Get(IEnumerable<string> keys)
        {
            var sql = @"SELECT m.[Id], m.[Key], m.[Value], m.[Lang]
						, m.[Host], m.[Timestamp], m.[IsCustom]
						FROM [dbo].[MessageSettings] m WITH(NOLOCK) 
                        INNER JOIN  @KeysTable j on  j.Id=m.[Key] ";

            // Null and empty keys are dropped, and the rest are sent as a table-valued parameter
            // of the database type [dbo].[ListOfStrings] with a single Id column. Because the
            // query uses an INNER JOIN, an empty key list returns an empty result, and keys with
            // no stored row add nothing.
            var keysParameter = keys
                        .Where(x => !string.IsNullOrEmpty(x))
                        .Select(x => new { Id = x }).ToDataTable().
                        AsTableValuedParameter("[dbo].[ListOfStrings]");

            using (var conn = GetConnection())
            {
                return conn.Query<MessageSettingsData>(sql, new { KeysTable = keysParameter }, commandType: CommandType.Text).ToList();
            }
        }

        public IEnumerable<MessageSettingsData> GetAll()
        {
            var sql = @"SELECT [Id],[Key],[Value],[Lang],[Host],[Timestamp],[IsCustom]
						FROM [dbo].[MessageSettings] with(nolock)";

            using (var conn = GetConnection())
            {
                // buffered: true materialises all rows while the connection is still open.
                return conn.Query<MessageSettingsData>(sql, commandType: CommandType.Text, buffered: true);
            }
        }

        public void Save(MessageSettingsData data)
        {
            // A null item is ignored quietly rather than raising an error.
            if (data == null)
            {
                return;
            }

            // The INSERT runs only when no row exists for this Key and Lang. When @@ROWCOUNT is 0,
            // the same batch updates that row instead. A null IsCustom is stored as 0 on insert
            // and keeps the old value on update. A null Host also keeps the stored Host on update.
            var insStr = @"INSERT INTO [dbo].[MessageSettings]
						  ([Key],[Value],[Lang],[Timestamp],[Host],[IsCustom])
					SELECT @Key, @Value, @Lang, @Timestamp, @Host, ISNULL(@IsCustom, 0)
					WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[MessageSettings] with(nolock) where [Key]=@Key AND [Lang]=@Lang)

				if(@@ROWCOUNT=0)
					UPDATE [dbo].[MessageSettings] 
						SET [Value]=@Value,[Lang]=@Lang,[Timestamp]=@Timestamp,[Host]=ISNULL(@Host, [Host]),[IsCustom]=ISNULL(@IsCustom, [IsCustom]) 
					WHERE  [Key]= @Key AND  [Lang]=@Lang 
                  ";

            using (var conn = GetConnection())
            {
                // The timestamp always comes from this process as UTC at save time, and any
                // timestamp on the item is not used.
                conn.Query<MessageSettingsData>(insStr, new { data.Key, data.Value, data.Lang, data.Host, data.IsCustom, Timestamp = System.DateTime.UtcNow }, commandType: CommandType.Text, buffered: true);
            }
        }

        public void Delete(string key, string lang)
        {
            var delStr =
                    @"DELETE FROM [dbo].[MessageSettings] WHERE [Key]=@Key and [Lang]=@Lang"
                ;
            using (var conn = GetConnection())
            {
                conn.Execute(
                        delStr,
                        new
                        {
                            Key = key,
                            Lang = lang ?? string.Empty
                        }, commandType: CommandType.Text
                    );
            }
        }
    }
}
