/*
 * Reads and writes rows of the dbo.Devices table through Dapper, and each method opens its own
 * connection from the base class and disposes it when the call ends. The lookups share one SELECT
 * text and each appends its own WHERE clause. Save inserts or updates depending on the device's
 * Id. The remaining methods change the status or push token on sets of rows. Between calls, the
 * static query text is the only state they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Dal.Impl.Auth
{
	public sealed partial class DeviceRepository : RepositoryBase, IDeviceRepository
	{
		public DeviceRepository()
			: base(ConstsRepositories.StorageServerConnection)
		{
		}


		/// <summary>
		/// Shared column list that ends at FROM with no WHERE, because each lookup appends its own
		/// filter. The nolock hint lets reads return rows that are not yet committed.
		/// </summary>
		private static string SelectQuery = @"SELECT [Id]
				  ,[UserId]
				  ,[Status]
				  ,[Type]
				  ,[DeviceUid]
				  ,[DevicePushToken],[PasswordHash]
				  ,[Description]
				  ,[ClientVersion]
				  ,[DeviceModel]
				  ,[OsVersion]
				  ,[CreatedAt]
			  FROM [dbo].[Devices] d with(nolock)";

		public Device GetById(long id)
		{
			var query           = SelectQuery + " WHERE Id = @Id";

			using (var connection = GetConnection())
			{
				// FirstOrDefault gives null when no row matches.
				var item = connection.Query<Device>(query, new {Id = id}).FirstOrDefault();
				return item;
			}
		}

		public Device GetByUid(string deviceUid, long userId)
		{
			var query = SelectQuery + " WHERE DeviceUid = @deviceUid AND [UserId]=@userId";
			using (var connection = GetConnection())
			{
				var item = connection.Query<Device>(query, new {deviceUid, userId}).FirstOrDefault();
				return item;
			}
		}

		/// <summary>
		/// Filters on DeviceUid alone, across all users, and the query has no ORDER BY. If several
		/// users hold the same uid, which of their rows comes back first is not fixed.
		/// </summary>
		public Device GetByUid(string deviceUid)
		{
			var query = SelectQuery + " WHERE [DeviceUid] = @deviceUid";

			using (var connection = GetConnection())
			{
				var item = connection.Query<Device>(query, new { deviceUid }).FirstOrDefault();
				return item;
			}
		}

		public List<Device> GetDevices(long userId)
		{
			var query = SelectQuery + " WHERE [UserId]=@userId";

			using (var connection = GetConnection())
			{
				// Gives an empty list when the user has no devices.
				return connection.Query<Device>(query, new { userId }).ToList();
			}
		}

		public Device Save(Device device)
		{
			ArgumentNullException.ThrowIfNull(device, nameof(device));

			// The insert runs only when no row with this UserId and DeviceUid exists. The trailing
			// SELECT then returns the Id of that pair's row, whether it was just inserted or was
			// already there. So saving a new device whose pair already exists yields the existing
			// Id and leaves that row's columns untouched.
			const string insertQuery = @"INSERT INTO [dbo].[Devices]
				   ([UserId]
				   ,[Status]
				   ,[Type]
				   ,[DeviceUid],[PasswordHash]
				   ,[DevicePushToken]
				   ,[Description]
				   ,[ClientVersion]
				   ,[DeviceModel]
				   ,[OsVersion])
			 SELECT
				   @UserId
				   ,@Status
				   ,@Type
				   ,@DeviceUid,@PasswordHash
				   ,@DevicePushToken
				   ,@Description
				   ,@ClientVersion
				   ,@DeviceModel
				   ,@OsVersion
					WHERE  NOT EXISTS(SELECT TOP 1 1 FROM  dbo.[Devices] with(nolock) where [UserId]=@UserId AND [DeviceUid]=@DeviceUid)
					SELECT TOP 1 [Id] FROM  dbo.[Devices] with(nolock) where [UserId]=@UserId AND [DeviceUid]=@DeviceUid";

			var query = insertQuery;
			// An Id above 0 takes the update path by Id; an Id of 0 or less takes the insert path.
			if (device.Id > 0)
				query = @"UPDATE [dbo].[Devices]
							   SET [UserId] = @UserId
								  ,[Status] = @Status
								  ,[Type] = @Type
								  ,[PasswordHash]=@PasswordHash
								  ,[DeviceUid] = @DeviceUid
								  ,[DevicePushToken] = @DevicePushToken
								  ,[Description] = @Description
								  ,[ClientVersion] = @ClientVersion
								  ,[DeviceModel] = @DeviceModel
								  ,[OsVersion] = @OsVersion
							 WHERE [Id]=@id";
			using (var connection = GetConnection())
			{
				// A null ClientVersion is stored as an empty string. The scalar is assigned only
				// on the insert path, so whatever the UPDATE returns is ignored.
				var id = connection.ExecuteScalar<int>(query, new { device.UserId, device.DeviceUid, device.DevicePushToken, device.PasswordHash, device.Type,device.Description,ClientVersion = device.ClientVersion ?? string.Empty, device.DeviceModel,device.Status,device.OsVersion, device.Id});
				if (device.Id <= 0)
					device.Id = id;
			}

			return device;
		}

		public void ResetPushId(IEnumerable<int> deviceIds)
		{
			// Dapper expands IN @ids into one parameter per element of deviceIds.
			var query = @"UPDATE [dbo].[Devices] SET [DevicePushToken] = null  WHERE  [Id] IN @ids";

			using (var connection = GetConnection())
				connection.Query(query, new { ids = deviceIds });
		}
		public void ClearPushId(IEnumerable<string> deviceIds)
		{
			// Duplicate tokens are removed before they are packed into a table-valued parameter.
			// Every row whose push token is in the list is cleared, whichever user owns it.
			var tvp = deviceIds.Select(x=>new {value=x}).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");
			using (var connection = GetConnection())
				connection.Query(@"UPDATE [dbo].[Devices] SET [DevicePushToken] = null  WHERE  [DevicePushToken] IN (SELECT id FROM @ids)", new { ids = tvp });
		}

		public void MarkOtherDevicesAsInactive(Device device)
		{
			ArgumentNullException.ThrowIfNull(device, nameof(device));

			// Only rows that are Active, share this DeviceUid and belong to other users become
			// Inactive. The device's own user's rows and rows in other statuses are left as they
			// are.
			const string query = @"UPDATE [dbo].[Devices] SET [Status] = @status WHERE [DeviceUid] = @deviceUid AND [UserId] <> @userId AND [Status] = @currentStatus";

			using (var connection = GetConnection())
				connection.Query(query, new { status = DeviceStatus.Inactive, deviceUid = device.DeviceUid, userId = device.UserId, currentStatus = DeviceStatus.Active});
		}

		public void Block(IEnumerable<long> deviceIds)
		{
			// The ids are joined straight into the SQL text, so ids 3 and 7 give "in(3,7)". Status
			// is written as the integer value of Disabled, and the trailing row count is read but
			// discarded.
			string qry = $@"UPDATE dbo.[Devices] WITH(ROWLOCK) SET [Status]={(int) DeviceStatus.Disabled} WHERE [Id] in({string.Join(",", deviceIds)})
                 SELECT @@ROWCOUNT as cnt";
			using (var connection = GetConnection())
				connection.Query(qry);
		}

		public void Deactivate(DeactivateRequest device, long withoutDeviceId)
		{
			ArgumentNullException.ThrowIfNull(device, nameof(device));

			// Runs two steps. First, Status 0 is set on rows with this DeviceUid and this push
			// token, except the row whose Id is withoutDeviceId. Second, the token is cleared from
			// rows with any other DeviceUid, so only rows of this uid keep it.
			const string qry = @"UPDATE dbo.[Devices] SET [Status] = 0
                   WHERE [DeviceUid] = @deviceId and [Id] <> @Id and [DevicePushToken]=@pushId 
				 UPDATE dbo.[Devices] SET [DevicePushToken] = NULL 
					WHERE [DeviceUid] <> @deviceId and [DevicePushToken] = @pushId
                 SELECT @@ROWCOUNT as cnt";
			using (var connection = GetConnection())
				connection.Query(qry, new { Id = withoutDeviceId, deviceId = device.DeviceId, pushId = device.PushId });
		}

		public void UnBlock(IEnumerable<long> deviceIds)
		{
			// Mirrors Block but writes the integer value of Active, with the ids joined the same
			// way.
			var qry = $@"UPDATE dbo.[Devices] WITH(ROWLOCK) 
							SET [Status]={(int) DeviceStatus.Active}
							WHERE [Id] in({string.Join(",", deviceIds)}) 
							SELECT @@ROWCOUNT as cnt ";
			using (var connection = GetConnection())
				connection.Query(qry);
		}

		public void UpdatePushId(long deviceId, string pushId)
		{
			// Overwrites the push token of the one row with this Id.
			const string qry = "UPDATE [dbo].[Devices] SET [DevicePushToken] = @PushId WHERE [Id]=@Id";
			using (var connection = GetConnection())
				connection.Query(qry, new { Id = deviceId, PushId = pushId });
		}
	}
}
