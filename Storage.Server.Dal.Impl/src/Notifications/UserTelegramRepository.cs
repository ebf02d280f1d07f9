/*
 * Keeps the link between a user and a Telegram chat in dbo.UserTelegram, with one row per UserId.
 * Save creates or refreshes that row and always marks it enabled. SetEnabled switches it off or on
 * without touching the chat. GetAll lists only the enabled rows.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Dal.Impl;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Storage.Server.Dal.Impl.Notifications
{
    public sealed class UserTelegramRepository : RepositoryBase, IUserTelegramRepository
    {
        public UserTelegramRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        public List<UserTelegram> GetAll()
        {
            // Disabled links are left out, so the result holds only the users who currently get
            // messages.
            const string sql =
                @"SELECT [UserId],[ChatId],[LinkedAt],[IsEnabled] FROM [dbo].[UserTelegram] WHERE [IsEnabled]=1;";

            using (var conn = GetConnection())
            {
                return conn.Query<UserTelegram>(sql, commandType: CommandType.Text).ToList();
            }
        }

        public void Save(UserTelegram item)
        {
            // The MERGE matches on UserId alone. An existing row gets the new ChatId, a UTC
            // LinkedAt stamp from the server and IsEnabled set back to 1. A new row is inserted
            // enabled, without setting LinkedAt.
            const string sql =
                @"MERGE [dbo].[UserTelegram] AS target
USING (SELECT @UserId AS UserId, @ChatId AS ChatId) AS src
ON target.[UserId] = src.UserId
WHEN MATCHED THEN
    UPDATE SET [ChatId]=src.ChatId, [LinkedAt]=GETUTCDATE(), [IsEnabled]=1
WHEN NOT MATCHED THEN
    INSERT ([UserId],[ChatId],[IsEnabled]) VALUES (src.UserId, src.ChatId, 1);";

            using (var conn = GetConnection())
            {
                // Dapper binds @UserId and @ChatId from the item's properties of the same names.
                conn.Execute(sql, item, commandType: CommandType.Text);
            }
        }

        public void SetEnabled(long userId, bool isEnabled)
        {
            // When the user has no row, nothing is updated and no row is created.
            const string sql =
                @"UPDATE [dbo].[UserTelegram] SET [IsEnabled]=@isEnabled WHERE [UserId]=@userId;";

            using (var conn = GetConnection())
            {
                conn.Execute(sql, new { userId, isEnabled }, commandType: CommandType.Text);
            }
        }
    }
}
