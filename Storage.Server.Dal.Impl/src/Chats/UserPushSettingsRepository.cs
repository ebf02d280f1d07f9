/*
 * Reads and replaces a user's push notification switches in the UserPushSettings table.
 */
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Dal.Impl.Chats
{
	public class UserPushSettingsRepository : RepositoryBase, IUserPushSettingsRepository
	{
		public UserPushSettingsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public UserPushSettings Get(long userId)
		{
			string query = @"select DisablePushDocuments, DisablePushCalendar, DisablePushReception, DisablePushChat 
						FROM UserPushSettings where UserId = @userId";

			using (IDbConnection db = GetConnection())
				return db.Query<UserPushSettings>(query, new { userId }, commandType: CommandType.Text).FirstOrDefault()
					?? UserPushSettings.Default;
		}

		public void Update(long userId, UserPushSettings pushSettings)
		{
			// Update replaces rather than edits: the old row is deleted first, so repeated updates
			// do not pile up rows for the user.
			Remove(userId);
			string query = @"insert UserPushSettings(UserId, DisablePushCalendar, DisablePushDocuments, DisablePushReception, DisablePushChat) 
						values(@UserId, @DisablePushCalendar, @DisablePushDocuments, @DisablePushReception, @DisablePushChat)";

			using (IDbConnection db = GetConnection())
				db.Execute(query, new { userId, pushSettings.DisablePushCalendar, pushSettings.DisablePushDocuments, pushSettings.DisablePushReception, pushSettings.DisablePushChat }, commandType: CommandType.Text);
		}

		public void Remove(long userId)
		{
			// Also called by Update to clear the old row before inserting.
			string query = "delete from UserPushSettings where UserId = @userId";

			using (IDbConnection db = GetConnection())
				db.Execute(query, new { userId }, commandType: CommandType.Text);
		}
	}
}
