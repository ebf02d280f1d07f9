using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Calendars;

namespace Storage.Server.Dal.Impl.Calendars
{
	/// <summary>
	/// CalendarRepository
	/// </summary>
	public sealed partial class CalendarRepository : RepositoryBase, ICalendarRepository
	{
		private static readonly string _select  = "SELECT [Id],[ImageId],[Color],[Name],[BackColor],[Status]" +
		                                        " ,[ShortName],[CustomerId],[OwnerId],[Type],[Uid],[ViewPeriod],[TimeZoneId] FROM [dbo].[Calendars] entity with(nolock) ";

		/// <summary>
		/// CalendarRepository
		/// </summary>
		public CalendarRepository():base(ConstsRepositories.StorageServerConnection)
		{
			
		}

		/// <summary>
		/// ChangeCustomer
		/// </summary>
		/// <param name="customerId"></param>
		/// <param name="userId"></param>
		public void ChangeCustomer(int customerId, long userId)
		{
			const string sql = @"UPDATE [dbo].[Calendars]  SET [CustomerId]=@CustomerId WHERE [OwnerId] =@userId;";
			using var connection = GetConnection();
			connection.Execute(sql, new{CustomerId=customerId, userId},commandType: CommandType.Text);
		}

		/// <summary>
		/// Updated
		/// </summary>
		/// <param name="id"></param>
		public void Updated(long id, ISessionContext context)
		{
			const string sql = @"UPDATE [dbo].[Calendars]  SET [Timestamp]=@date WHERE [Id] =@id;";
			using var connection = GetConnection();
			connection.Execute(sql, new{date=DateTime.UtcNow, id},commandType: CommandType.Text);
		}

		/// <summary>
		/// UpdateUid
		/// </summary>
		/// <param name="id"></param>
		/// <param name="uid"></param>
		public void UpdateUid(long id, string uid)
		{
			const string sql = @"UPDATE [dbo].[Calendars]  SET [Uid]=@uid WHERE [Id] =@id;";
			using var connection = GetConnection();
			connection.Execute(sql, new{uid, id},commandType: CommandType.Text);
		}

		/// <summary>
		/// UpdateStatus
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="user"></param>
		/// <param name="status"></param>
		public void UpdateStatus(List<long> ids, User user, CalendarStatus status)
		{
			if (!ids.FastAny())
				return;
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(user);
			#else
				if (null == user)
					throw new ArgumentNullException(nameof(user));
			#endif
			var but = string.Join(",", ids);
			var sql = $@"UPDATE [dbo].[Calendars]  SET [Status]=@status WHERE [Id] IN({but}) AND [OwnerId]=@userId;";
			sql += $@"UPDATE [dbo].[CalendarSettings]  SET [Status]=@status WHERE [CalendarId] IN({but}) AND [UserId]=@userId;";
			using var connection = GetConnection();
			connection.Execute(sql, new{userId=user.Id, status=(int)status},commandType: CommandType.Text);
		}

		/// <summary>
		/// Delete
		/// </summary>
		/// <param name="id"></param>
		public void Delete(long id)
		{
			const string sql = @"DELETE FROM [dbo].[Calendars] WHERE [Id]=@id AND [Type]<>0;
							DELETE FROM [dbo].[EventDetails] WHERE [CalendarId]=@id AND NOT EXISTS(SELECT top 1 1 FROM [dbo].[Calendars] as c WHERE c.[Id]=@id);";
			using var connection = GetConnection();
			connection.Execute(sql, new{id}, commandType: CommandType.Text);
		}

		/// <summary>
		/// Get
		/// </summary>
		/// <param name="id"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public Calendar Get(long id, ISessionContext context = null)
		{
			var where = SqlHelper.GetWhere(new() { $"entity.[Id]={id}" }, @" OR ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			return connection.Query<Calendar>(sql, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Get
		/// </summary>
		/// <param name="uid"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public Calendar Get(string uid, ISessionContext context = null)
		{
			var where = SqlHelper.GetWhere(new() { "entity.[Uid]=@uid" }, @" AND ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			return connection.Query<Calendar>(sql, new{uid}, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Get
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public List<Calendar> Get(List<long> ids, ISessionContext context = null)
		{
			if (!ids.FastAny())
				return new();
			var where = SqlHelper.GetWhere(new() { $@"entity.[Id] IN({string.Join(",", ids)})" }, @" AND ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			return connection.Query<Calendar>(sql, commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Get
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public List<Calendar> Get(User user)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(user);
			#else
				if (null == user)
					throw new ArgumentNullException(nameof(user));
			#endif
			
			var conditions = new List<string> { $@"entity.[OwnerId]={user.Id}" };
			var accessRightsExists = SqlHelper.GetConditionAccessRightsExists(user, EntityTypes.Calendar);
			if(!string.IsNullOrEmpty(accessRightsExists))
				conditions.Add(accessRightsExists);

			
			var where = SqlHelper.GetWhere(conditions, @" OR ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			var items = connection.Query<Calendar>(sql, commandType: CommandType.Text).ToList();
			foreach (var item in items)
			{
				if (item.OwnerId == user.Id)
					continue;
				var settings = GetSettings(item.Id, user);
				if (null == settings)
					continue;
				item.Name = settings.Name;
				item.BackColor = settings.BackColor;
				item.Color = settings.Color;
				item.Status = settings.Status;
				item.ViewPeriod = settings.ViewPeriod;
				item.TimezoneId = settings.TimezoneId;
			}
			return items;
		}

		/// <summary>
		/// GetSettings
		/// </summary>
		/// <param name="id"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public CalendarSettings GetSettings(long id, User user)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(user);
			#else
				if (null == user)
					throw new ArgumentNullException(nameof(user));
			#endif
			var where = SqlHelper.GetWhere(new() { $"entity.[UserId]={user.Id}", $"entity.[CalendarId]={id}" }, " AND ");
			
			var select = "SELECT "
			                      + "[Id] "
			                      + ",[CalendarId]  "
			                      + ",[UserId]  "
			                      + ",[Name] "
			                      + ",[Color]  "
			                      + ",[BackColor] "
			                      + ",[ImageId] "
			                      + ",[TimezoneId] "
			                      + ",[IsEnabled] "
			                      + ",[Timestamp] "
			                      + ",[Status], [ViewPeriod], [TimeZoneId] "
			                      + " FROM [dbo].[CalendarSettings] as entity" + where;
			using var connection = GetConnection();
			return connection.Query<CalendarSettings>(select, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// GetByUserIds
		/// </summary>
		/// <param name="userIds"></param>
		/// <returns></returns>
		public List<Calendar> GetByUserIds(List<long> userIds)
		{
			if (!userIds.FastAny())
				return new();
			var where = SqlHelper.GetWhere(new() { $@"entity.[OwnerId] IN ({string.Join(",", userIds)})" }, @" AND ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			return connection.Query<Calendar>(sql, commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Activate
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="user"></param>
		public void Activate(List<long> ids, User user)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(user);
			#else
				if (null == user)
					throw new ArgumentNullException(nameof(user));
			#endif
			
			if (!ids.FastAny())
				return;
			var but = string.Join(",", ids);
			var sql = $@"UPDATE [dbo].[Calendars]  SET [Status]=0 WHERE [OwnerId]=@userId;
							UPDATE [dbo].[Calendars]  SET [Status]=@status WHERE [Id] IN({but}) AND [OwnerId]=@userId;";
			using var connection = GetConnection();
			connection.Execute(sql, new{userId=user.Id, status=(int)CalendarStatus.Active},commandType: CommandType.Text);
		}


		/// <summary>
		/// SaveSettings
		/// </summary>
		/// <param name="calendar"></param>
		/// <param name="userId"></param>
		/// <returns></returns>
		public Calendar SaveSettings(Calendar calendar, long userId)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(calendar);
			#else
				if (null == calendar)
					throw new ArgumentNullException(nameof(calendar));
			#endif
			const string exists = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[CalendarSettings] as c WHERE c.[CalendarId]=@CalendarId AND c.[UserId]=@UserId ) ";
			const string sql = @"INSERT INTO [dbo].[CalendarSettings]
							   ([CalendarId],[UserId],[Name]
							   ,[Color]
							   ,[ImageId],[BackColor],[Status], [TimeZoneId])
						 SELECT
							   @CalendarId,@UserId,@Name
							   ,@Color
							   ,@ImageId,@BackColor,@Status,  @TimeZoneId "+exists+";";
			
			var exec = sql + @"UPDATE [dbo].[CalendarSettings]
					   SET [Name] = @Name, [BackColor]=@BackColor,[Status]=@Status,[Color]=@Color
						  ,[ImageId] = @ImageId,[TimeZoneId] = @TimeZoneId
					 WHERE [CalendarId]=@CalendarId AND [UserId]=@UserId;";
			using var connection = GetConnection();
			connection.Execute(exec, new{CalendarId=calendar.Id, calendar.ImageId, calendar.Name
				, CustomerId=calendar.CustomerId, calendar.ShortName, OwnerId=calendar.OwnerId
				, calendar.Color, Type=(int)calendar.Type, Status=(int)calendar.Status, calendar.BackColor, calendar.Uid, UserId=userId,  ViewPeriod=(int)calendar.ViewPeriod,  calendar.TimezoneId},commandType: CommandType.Text);
			return calendar;
		}


		/// <summary>
		/// Save edit and set setting
		/// </summary>
		/// <param name="calendar"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public Calendar Save(Calendar calendar, ISessionContext context)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(calendar);
			#else
				if (null == calendar)
					throw new ArgumentNullException(nameof(calendar));
			#endif
			
			if (calendar.Id != 0)
			{
				var current = Get(calendar.Id);
				if (current.OwnerId != calendar.OwnerId ) //календарь подключенный
					return SaveSettings(calendar, calendar.OwnerId); //сохраняем только настройки
					
			}
			
			if (string.IsNullOrEmpty(calendar.Uid))
				calendar.Uid = Guid.NewGuid().ToString();
			var where = string.Empty;
			if (calendar.Type == CalendarType.Main)
				where = "WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[Calendars] as c WHERE c.[OwnerId]=@OwnerId AND c.[Type]=@Type ) ";
			
			var sql = @"INSERT INTO [dbo].[Calendars]
							   ([Uid],[Name]
							   ,[ShortName],[Color]
							   ,[CustomerId]
							   ,[ImageId],[OwnerId],[Type],[BackColor],[Status], [TimeZoneId])
						 SELECT
							   @Uid,@Name
							   ,@ShortName,@Color
							   ,@CustomerId
							   ,@ImageId,@OwnerId,@Type,@BackColor,@Status, @TimeZoneId "+where+";\n\t\t\t        select @@identity;";
			
			var exec = @"UPDATE [dbo].[Calendars]
					   SET [Name] = @Name
						  ,[ShortName] = @ShortName
						  ,[CustomerId] = @CustomerId,[BackColor]=@BackColor,[Status]=@Status,[Color]=@Color
						  ,[ImageId] = @ImageId, [Type]=@Type, [TimeZoneId] = @TimeZoneId
					 WHERE [Id]=@Id";
			using var connection = GetConnection();
			
			if(calendar.Id==0)
				calendar.Id = connection.ExecuteScalar<long>(sql, new{calendar.Id, calendar.ImageId, calendar.Name
					, CustomerId=calendar.CustomerId, calendar.ShortName, OwnerId=calendar.OwnerId
					, calendar.Color, Type=(int)calendar.Type, Status=(int)calendar.Status, calendar.BackColor, calendar.Uid, ViewPeriod=(int)calendar.ViewPeriod, calendar.TimezoneId},commandType: CommandType.Text);
			else
				connection.Execute(exec, new{calendar.Id, calendar.ImageId, calendar.Name
					, CustomerId=calendar.CustomerId, calendar.ShortName, OwnerId=calendar.OwnerId
					, calendar.Color, Type=(int)calendar.Type, Status=(int)calendar.Status, calendar.BackColor, calendar.Uid, ViewPeriod=(int)calendar.ViewPeriod, calendar.TimezoneId},commandType: CommandType.Text);
			return calendar;
		}

		/// <summary>
		/// GetTimeZones
		/// </summary>
		/// <returns></returns>
		public List<CalendarTimeZone> GetTimeZones()
		{
			const string select = @"SELECT [Id]
						      ,[Name]
						      ,[UtcOffset]
						  FROM [dbo].[TimeZones]";
			using var connection = GetConnection();
			return connection.Query<CalendarTimeZone>(select ).ToList();
		}

		/// <summary>
		/// UpdateAllViewPeriods
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="viewType"></param>
		public void UpdateAllViewPeriods(long userId, int viewType)
		{
			string updateCalendarsViewPeriod = @"UPDATE [dbo].[Calendars]
							   SET
							   [ViewPeriod] = @viewPeriod
							   WHERE [OwnerId]=@userId;";
        
			updateCalendarsViewPeriod += @"UPDATE [dbo].[CalendarSettings]
							   SET
							   [ViewPeriod] = @viewPeriod
							   WHERE [UserId]=@userId;";
			using var connection = GetConnection();
			connection.Execute(updateCalendarsViewPeriod, new { viewPeriod = viewType, userId });
		}

		/// <summary>
		/// GetMain
		/// </summary>
		/// <param name="user"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public Calendar GetMain(User user, ISessionContext context)
		{
			#if NETCOREAPP
			ArgumentNullException.ThrowIfNull(user);
			#else
				if (null == user)
					throw new ArgumentNullException(nameof(user));
			#endif
			var where = SqlHelper.GetWhere(new() { "entity.[OwnerId]=@userId", "entity.[Type]=@type" }, " AND ");
			var sql = _select + " " + where;
			using var connection = GetConnection();
			return connection.QuerySingleOrDefault<Calendar>(sql, new{userId=user.Id, type=(int)CalendarType.Main}, commandType: CommandType.Text);
		}
	}
}
