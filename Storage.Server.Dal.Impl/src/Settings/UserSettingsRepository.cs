/*
 * Keeps one JSON settings blob per user in UserSettings, read and written by user id.
 */
using Dapper;
using System.Linq;
using System.Data;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;

namespace Storage.Server.Dal.Impl.Settings
{
    public sealed class UserSettingsRepository : RepositoryBase, IUserSettingsRepository
    {
        public UserSettingsRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// A user with no row gets null from FirstOrDefault.
        /// </summary>
        public UserSetting Get(long userId)
        {
            string sql = @"SELECT [Id]
							  ,[UserId]
							  ,[Json]
							  ,[Timestamp]
						  FROM [dbo].[UserSettings] with(nolock) where [UserId]=@userId";

            using var conn = this.GetConnection();

            return conn.Query<UserSetting>(sql, new
            {
                userId,
            }, commandType: CommandType.Text).FirstOrDefault();
        }

        public UserSetting Save(UserSetting settings)
        {
            System.ArgumentNullException.ThrowIfNull(settings);

            // The guarded insert creates the row only when the user has none, and the update then
            // runs regardless, so Save serves new and existing users alike; the update sets only
            // Json.
            string sql = @"INSERT INTO [dbo].[UserSettings]([UserId],[Json])
					SELECT @UserId ,@Json WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[UserSettings] WITH(nolock) WHERE [UserId]=@UserId);

					UPDATE [dbo].[UserSettings] SET [Json]=@Json WHERE [UserId]=@UserId;
				";

            using var conn = this.GetConnection();

            conn.Execute(sql, new
            {
                settings.UserId,
                settings.Json
            }, commandType: CommandType.Text);

            // Id and Timestamp are not read back into settings.
            return settings;
        }
    }
}
