/*
 * Reads and writes JSON settings rows for devices in PostgreSQL. Save keys a row by user and
 * device, while Get looks it up by device alone.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;
using System;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Settings
{
	/// <summary>
	/// Репозиторий для работы с пользовательскими настройками в PostgreSQL
	/// </summary>
	public sealed class DeviceSettingsRepository : RepositoryBase, IDeviceSettingsRepository
	{
		public DeviceSettingsRepository(IConnectionProvider connectionProvider)
			: base(
			   connectionProvider,
		   ConstsRepositories.StorageServerConnection)
		{
		}

		public DeviceSetting Get(long deviceId)
		{
			const string query = 
				"""
				SELECT
					"Id" 	,"DeviceId" 	,"UserId" 	,"Json" 	,"Timestamp"
				 FROM public."DeviceSettings"  
					where "DeviceId"=:deviceId
				""";

			using (var dapperConnection = GetConnection())
			{
				// There is no ORDER BY, so if several users have a row for this device, the row
				// used is whichever the database returns first; null when there is none.
				var res = dapperConnection.Query<DeviceSetting>(query, new { deviceId }).FirstOrDefault();

				return res;
			}
		}

		/// <summary>
		/// Сохраняет или обновляет пользовательские настройки
		/// </summary>
		/// <param name="settings">Настройки для сохранения</param>
		/// <returns>Сохраненные настройки</returns>
		public DeviceSetting Save(DeviceSetting settings)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			const string query =
				"""
				INSERT INTO public."DeviceSettings"("UserId","DeviceId","Json") 
				SELECT :UserId,:DeviceId,:Json WHERE NOT EXISTS(SELECT "Id" FROM public."DeviceSettings"  
				WHERE "UserId"=:UserId AND "DeviceId"=:DeviceId);
				UPDATE public."DeviceSettings" SET "Json"=:Json WHERE "UserId"=:UserId AND "DeviceId"=:DeviceId;
				""";

			using (var dapperConnection = GetConnection())
			{
				// The INSERT adds a row only when none exists for this user and device, and the
				// UPDATE then writes the Json either way, so one batch creates or overwrites. The
				// object is returned as passed, without its Id or Timestamp filled in.
				dapperConnection.Execute(query,
					new
					{
						settings.DeviceId,						
						settings.UserId,
						settings.Json
					});
				return settings;
			}
		}
	}
}
