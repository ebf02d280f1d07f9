/*
 * Registers Dapper handlers that read and write DateTime values as UTC and convert database time
 * values to TimeOnly.
 */
using System.Data;
using Dapper;

namespace Storage.Dal.Postgre.Impl;

public static class SqlMapperHelper
{
	/// <summary>
	/// These registrations go into Dapper's process-wide static mapper, so this must run before the
	/// first query that relies on them.
	/// </summary>
	public static void ApplyCustomMappers()
	{
		SqlMapper.AddTypeHandler(new DateTimeHandler());
		SqlMapper.AddTypeHandler(new TimeOnlyHandler());
		SqlMapper.AddTypeMap(typeof(DateTime), DbType.DateTime2);
	}
}

internal class TimeOnlyHandler : SqlMapper.TypeHandler<TimeOnly>
{
	public override void SetValue(IDbDataParameter parameter, TimeOnly value)
	{
		parameter.Value = value;
	}

	public override TimeOnly Parse(object value)
	{
		// Values of any other type are parsed from their string form.
		return value switch
		{
			TimeOnly timeOnly => timeOnly,
			TimeSpan timeSpan => TimeOnly.FromTimeSpan(timeSpan),
			DateTime dateTime => TimeOnly.FromDateTime(dateTime),
			_ => TimeOnly.Parse(value.ToString())
		};
	}
}

internal class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
	public override void SetValue(IDbDataParameter parameter, DateTime value)
	{
		// Only the Kind is set to Utc and the clock value is not shifted, so a local time is
		// stored unchanged.
		parameter.Value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
	}

	public override DateTime Parse(object value)
	{
		// Throws InvalidCastException when the column value is not a DateTime.
		return DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
	}
}
