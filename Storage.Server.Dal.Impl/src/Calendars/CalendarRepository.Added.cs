using System.Linq;
using Dapper;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Dal.Impl.Calendars
{
	public sealed partial class CalendarRepository
	{
		/// <summary>
		/// The time zone with this id, or null.
		/// </summary>
		public CalendarTimeZone GetTimeZonesById(long id)
		{
			const string select = @"SELECT [Id]
						      ,[Name]
						      ,[UtcOffset]
						  FROM [dbo].[TimeZones] with(nolock) WHERE [Id] = @id";
			using var connection = GetConnection();
			return connection.Query<CalendarTimeZone>(select, new { id }).FirstOrDefault();
		}

		/// <summary>
		/// The first time zone with this name, or null.
		/// </summary>
		public CalendarTimeZone GetTimeZoneByName(string name)
		{
			const string select = @"SELECT TOP 1 [Id]
						      ,[Name]
						      ,[UtcOffset]
						  FROM [dbo].[TimeZones] with(nolock) WHERE [Name] = @name";
			using var connection = GetConnection();
			return connection.Query<CalendarTimeZone>(select, new { name }).FirstOrDefault();
		}
	}
}
