/*
 * Reads and stores one JSON settings row per user in "UserSettings", opening a connection per
 * call.
 */
#nullable disable
using Dapper;
using Storage.Server.Dal;
namespace Storage.Dal.Postgre.Impl.Settings
{
    public sealed class UserSettingsRepository: RepositoryBase, Storage.Server.Dal.Settings.IUserSettingsRepository
    {
		public UserSettingsRepository(IConnectionProvider connectionProvider):base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}        

		/// <summary>
		/// Returns the first row for the user, or the default when the user has none yet.
		/// </summary>
		public Storage.Server.Dal.Settings.Entities.UserSetting Get(long userId)
		{		
			
			using var connect= GetConnection();
			return connect.Query<Storage.Server.Dal.Settings.Entities.UserSetting>(@"SELECT ""Id"" ,""UserId"" ,""Json"" ,""Timestamp"" FROM public.""UserSettings""  where ""UserId""=:userId",           
                commandType: System.Data.CommandType.Text,
                param :new { userId = userId }
			).FirstOrDefault();
		}

		public Storage.Server.Dal.Settings.Entities.UserSetting Save(Storage.Server.Dal.Settings.Entities.UserSetting settings)
		{
		   ArgumentNullException.ThrowIfNull(settings, nameof(settings));

		   using var connect= GetConnection(); 
		   // Inserts a row only when the user has none, then overwrites Json on every row of that
		   // user, so the call works as an upsert on UserId.
		   connect.Execute(@"INSERT INTO public.""UserSettings""(""UserId"",""Json"") 
           SELECT :UserId ,:Json WHERE NOT EXISTS(SELECT ""Id"" FROM public.""UserSettings"" 
           WHERE ""UserId""=:UserId); 
           UPDATE public.""UserSettings"" SET ""Json""=:Json WHERE ""UserId""=:UserId; ",			
             commandType: System.Data.CommandType.Text,
             param: new { UserId = settings.UserId, Json = settings.Json }
			);

		   // The argument itself is returned; its Id and Timestamp are not refreshed from the
		   // database.
		   return settings;
		}
	
	}
}
