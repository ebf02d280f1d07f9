/*
 * Stores one JSON settings blob per user and device pair in DeviceSettings and reads it back by
 * device id.
 */
using Dapper;
using System.Linq;
using System.Data;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Dal.Settings;

namespace Storage.Server.Dal.Impl.Settings
{
    public sealed class DeviceSettingsRepository : RepositoryBase, IDeviceSettingsRepository
    {
        public DeviceSettingsRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }  

        /// <summary>
        /// Only DeviceId is filtered, so when several users have rows for one device, whichever row
        /// comes first is returned; no row gives null.
        /// </summary>
        public DeviceSetting Get(long deviceId)
        {
            string sql = @"SELECT [Id]
						  ,[DeviceId]
						  ,[UserId]
						  ,[Json]
						  ,[Timestamp]
					  FROM [dbo].[DeviceSettings] with(nolock) where [DeviceId]=@deviceId";

            using var conn = this.GetConnection();

            return conn.Query<DeviceSetting>(sql, new
            {
                deviceId,
            }, commandType: CommandType.Text).FirstOrDefault();
        }     

        public DeviceSetting Save(DeviceSetting settings)
        {
            System.ArgumentNullException.ThrowIfNull(settings);

            // The insert adds a row only when none exists for the UserId and DeviceId pair, and
            // the update then always runs, so a new row gets its Json written twice and an
            // existing row is overwritten.
            string sql = @"INSERT INTO [dbo].[DeviceSettings]([UserId],[DeviceId],[Json])
					SELECT @UserId,@DeviceId,@Json WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[DeviceSettings] WITH(nolock) WHERE [UserId]=@UserId AND [DeviceId]=@DeviceId);

					UPDATE [dbo].[DeviceSettings] SET [Json]=@Json WHERE [UserId]=@UserId AND [DeviceId]=@DeviceId;
				";

            using var conn = this.GetConnection();

            conn.Execute(sql, new
            {
                settings.DeviceId,
                settings.UserId,
                settings.Json
            }, commandType: CommandType.Text);

            // The same object comes back unchanged; Id and Timestamp are not read back into it.
            return settings;
        }    
    }
}
