/*
 * Reads and writes rows of the PostgreSQL Devices table through Dapper, and each method opens its
 * own connection from the provider and disposes it before returning. Lookups return the first
 * match or null, and GetDevices lists every device of a user. Save either inserts a device once
 * per UserId and DeviceUid pair or updates a row by Id, then returns the same object with its Id
 * filled in. The other methods change the status or push token of a group of rows in a single
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Auth
{
	public partial class DeviceRepository : RepositoryBase, IDeviceRepository
	{
		private const string SelectQuery = @"SELECT ""Id"",""UserId"",""Status"",""Type"",""DeviceUid"",""DevicePushToken"",""PasswordHash"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"",""CreatedAt"" FROM public.""Devices"" AS d ";

		/// <summary>
		/// Every query goes to the connection named by ConstsRepositories.StorageServerConnection.
		/// </summary>
		public DeviceRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Returns null when no row has this Id; LIMIT 1 keeps the result to a single row.
		/// </summary>
		public Device GetById(long id)
		{
			const string query = @"SELECT ""Id"",""UserId"",""Status"",""Type"",""DeviceUid"",""DevicePushToken"",""PasswordHash"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"",""CreatedAt"" FROM public.""Devices"" AS d " +
			                     @" WHERE ""Id"" = :Id" +
			                     @" LIMIT 1";

			using (var connection = GetConnection())
			{
				return connection.QueryFirstOrDefault<Device>(query, new {Id = id});
			}
		}

		/// <summary>
		/// Scopes the lookup to one user, because the same DeviceUid can sit under several users
		/// (see MarkOtherDevicesAsInactive); returns null when that pair is absent.
		/// </summary>
		public Device GetByUid(string deviceUid, long userId)
		{
			const string query = @"SELECT ""Id"",""UserId"",""Status"",""Type"",""DeviceUid"",""DevicePushToken"",""PasswordHash"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"",""CreatedAt"" FROM public.""Devices"" AS d " +
			                     @" WHERE ""DeviceUid"" = :deviceUid AND ""UserId"" = :userId" +
			                     @" LIMIT 1";

			using (var connection = GetConnection())
			{
				return connection.QueryFirstOrDefault<Device>(query, new {deviceUid, userId});
			}
		}

		/// <summary>
		/// Matches DeviceUid across all users and returns whichever matching row the database
		/// yields first, since the query has no ORDER BY.
		/// </summary>
		public Device GetByUid(string deviceUid)
		{
			const string query = @"SELECT ""Id"",""UserId"",""Status"",""Type"",""DeviceUid"",""DevicePushToken"",""PasswordHash"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"",""CreatedAt"" FROM public.""Devices"" AS d " +
			                     @" WHERE ""DeviceUid"" = :deviceUid" +
			                     @" LIMIT 1";
			;
			using (var connection = GetConnection())
			{
				return connection.QueryFirstOrDefault<Device>(query, new {deviceUid});
			}
		}

		/// <summary>
		/// Returns an empty list, not null, when the user has no devices.
		/// </summary>
		public List<Device> GetDevices(long userId)
		{
			const string query = @"SELECT ""Id"",""UserId"",""Status"",""Type"",""DeviceUid"",""DevicePushToken"",""PasswordHash"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"",""CreatedAt"" FROM public.""Devices"" AS d " +
			                     @" WHERE ""UserId"" = :userId";

			using (var connection = GetConnection())
			{
				return connection.Query<Device>(query, new {userId}).ToList();
			}
		}

		/// <summary>
		/// The statement is chosen by Id: a positive Id updates that row, and any other Id takes
		/// the insert path.
		/// </summary>
		public Device Save(Device device)
		{
			ArgumentNullException.ThrowIfNull(device);

			// The insert only runs when no row has the same UserId and DeviceUid, and the trailing
			// SELECT returns that pair's Id either way. For example, saving UserId 5 with
			// DeviceUid "abc" when that pair already exists as Id 12 inserts nothing and yields
			// 12.
			var query = @"INSERT INTO  public.""Devices""(""UserId"",""Status"",""Type"",""DeviceUid"",""PasswordHash"",""DevicePushToken"",""Description"",""ClientVersion"",""DeviceModel"",""OsVersion"") " +
			            @"SELECT :UserId,:Status,:Type,:DeviceUid,:PasswordHash,:DevicePushToken,:Description,:ClientVersion,:DeviceModel,:OsVersion " +
			            @" WHERE " +
			            @" NOT EXISTS(SELECT ""Id"" FROM  public.""Devices""  where ""UserId""=:UserId" +
			            @" AND ""DeviceUid""=:DeviceUid); " +
			            @"SELECT " +
			            @" ""Id"" FROM  public.""Devices""  WHERE ""UserId""=:UserId " +
			            @" AND ""DeviceUid""=:DeviceUid" +
			            @"  LIMIT(1)";
			;

			if (device.Id > 0)
			{
				query = @"UPDATE public.""Devices""" +
				        @"SET ""UserId"" = :UserId," +
				        @"""Status"" = :Status," +
				        @"""Type"" = :Type, " +
				        @"""PasswordHash""=:PasswordHash," +
				        @"""DeviceUid"" = :DeviceUid," +
				        @"""DevicePushToken"" = :DevicePushToken, " +
				        @"""Description"" = :Description," +
				        @"""ClientVersion"" = :ClientVersion," +
				        @"""DeviceModel"" = :DeviceModel," +
				        @"""OsVersion"" = :OsVersion " +
				        @" WHERE ""Id""=:id";
			}

			using (var connection = GetConnection())
			{
				// ExecuteScalar reads the Id on the insert path; the update returns no row, and
				// its result is only kept when Id was 0. A null ClientVersion is stored as an
				// empty string, while the other nullable fields are passed through unchanged.
				var deviceId = connection.ExecuteScalar<int>(query,
					new
					{
						device.UserId,
						device.DeviceUid,
						device.DevicePushToken,
						PasswordHash = device.PasswordHash,
						Type = (int) device.Type,
						Description = device.Description,
						ClientVersion = device.ClientVersion ?? string.Empty,
						DeviceModel = device.DeviceModel,
						Status = (int) device.Status,
						OsVersion = device.OsVersion,
						id = device.Id
					});

				// Only a new device takes the returned Id; a negative Id also takes the insert
				// path but keeps its own value.
				if (device.Id == 0)
				{
					device.Id = deviceId;
				}

				return device;
			}
		}

		/// <summary>
		/// Clears the push token of the listed device Ids. The Ids are joined into the IN list as
		/// text, so 4 and 9 give IN (4,9).
		/// </summary>
		public void ResetPushId(IEnumerable<int> deviceIds)
		{
			string query = @"UPDATE public.""Devices"" SET ""DevicePushToken"" = null " +
			               @" WHERE " +
			               @" ""Id"" IN (" + string.Join(",", deviceIds) + ")";

			using (var connection = GetConnection())
			{
				connection.Execute(query);
			}
		}

		/// <summary>
		/// The strings are matched against DevicePushToken. The list is sent as one array
		/// parameter, and unnest turns it into rows for IN, so every device holding one of these
		/// tokens loses it.
		/// </summary>
		public void ClearPushId(IEnumerable<string> deviceIds)
		{
			const string query = @"UPDATE public.""Devices"" SET ""DevicePushToken"" = null " +
			                     @" WHERE " +
			                     @" ""DevicePushToken"" IN (SELECT unnest(:deviceIds))";

			using (var connection = GetConnection())
			{
				connection.Execute(query, new {deviceIds});
			}
		}

		/// <summary>
		/// Sets Inactive on rows that share this DeviceUid but belong to another user and are
		/// currently Active; the device's own row and rows in any other status are left untouched.
		/// </summary>
		public void MarkOtherDevicesAsInactive(Device device)
		{
			ArgumentNullException.ThrowIfNull(device);
			const string query = @"UPDATE public.""Devices"" SET ""Status"" = :status WHERE ""DeviceUid"" = :deviceUid AND ""UserId"" <> :userId AND ""Status"" = :currentStatus";

			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					status = DeviceStatus.Inactive,
					currentStatus = DeviceStatus.Active,
					userId = device.UserId,
					deviceUid = device.DeviceUid
				});
			}
		}


		/// <summary>
		/// Sets every listed Id to Blocked in one statement, with the status written into the SQL
		/// as its integer value.
		/// </summary>
		public void Block(IEnumerable<long> deviceIds)
		{
			var query = $@"UPDATE public.""Devices"" SET ""Status""={(int) DeviceStatus.Blocked}" +
			            $@" WHERE ""Id"" in({string.Join(",", deviceIds)})";
			using (var connection = GetConnection())
			{
				connection.Execute(query);
			}
		}

		/// <summary>
		/// Does nothing when PushId is null or empty.
		/// </summary>
		public void Deactivate(DeactivateRequest device, long withoutDeviceId)
		{
			ArgumentNullException.ThrowIfNull(device);
			
			if(!string.IsNullOrEmpty(device.PushId))
			{
				// The first statement sets Status 0 on rows with the request's DeviceUid and push
				// token, except the row withoutDeviceId. The second removes that push token from
				// every device with a different DeviceUid, so afterwards the token remains only on
				// rows of this DeviceUid.
				const string query =
					@"UPDATE public.""Devices"" SET ""Status"" = 0 WHERE ""DeviceUid"" = :deviceId and ""Id"" <> :Id and ""DevicePushToken""=:pushId;" +
					@"UPDATE public.""Devices"" SET ""DevicePushToken"" = NULL WHERE ""DeviceUid"" <> :deviceId and ""DevicePushToken"" = :pushId;";

				using (var connection = GetConnection())
				{
					connection.Execute(query, new {deviceId = device.DeviceId, pushId = device.PushId, Id = withoutDeviceId});
				}
			}
		}

		/// <summary>
		/// Mirrors Block: the listed Ids are set back to Active, with the value written as an
		/// integer literal.
		/// </summary>
		public void UnBlock(IEnumerable<long> deviceIds)
		{
			var query = @"UPDATE public.""Devices""" +
			            $@"SET ""Status""={(int) DeviceStatus.Active} " +
			            @"WHERE ""Id"" in(" + string.Join(",", deviceIds) + ") ";
			using (var connection = GetConnection())
			{
				connection.Execute(query);
			}
		}

		/// <summary>
		/// Overwrites the token of one device; a null pushId clears it.
		/// </summary>
		public void UpdatePushId(long deviceId, string pushId)
		{
			const string query =
				@"UPDATE public.""Devices"" SET ""DevicePushToken"" =:PushId WHERE ""Id""=:Id";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new {PushId = pushId, Id = deviceId});
			}
		}
	}
}
