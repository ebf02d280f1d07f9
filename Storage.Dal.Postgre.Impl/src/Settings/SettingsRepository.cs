/*
 * Loads the whole "Settings" table in one query, with no filter or ordering, for callers that read
 * global settings.
 */
#nullable disable
using Dapper;
using Storage.Server.Dal;
namespace Storage.Dal.Postgre.Impl.Settings
{
    public sealed class SettingsRepository: RepositoryBase, Storage.Server.Dal.Settings.ISettingsRepository
    {
		public SettingsRepository(IConnectionProvider connectionProvider):base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public List<Storage.Server.Dal.Settings.Entities.Setting> GetAll()
		{			
			using (var connect = GetConnection())
			{
				// JsonValue is cast to text in SQL so it reaches the entity as a plain string.
				return connect.Query<Storage.Server.Dal.Settings.Entities.Setting>(@"
                SELECT setting.""Key"", setting.""Value"", setting.""JsonValue""::text AS ""JsonValue"",
                       setting.""Description"", setting.""UpdatedAt""
                FROM public.""Settings"" setting;").ToList();
			}
		}
	}
}
