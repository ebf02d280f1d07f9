/*
 * Loads and saves rows of EventRecurring, which hold a recurrence rule's dates, interval, hour,
 * minute and second parts, day, week and month numbers, day of week and count. Save inserts when
 * Id is 0 and stores the generated Id on the passed object; otherwise it updates by Id, either all
 * columns or only the dates and Count depending on options. Each method opens and disposes its own
 * connection, optionally tied to a session context.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Dal.Postgre.Impl.Events;

using System;
using Storage.Server.Contracts.Events;

/// <inheritdoc cref="IEventRecurringRepository" />
public sealed class EventRecurringRepository : RepositoryBase, IEventRecurringRepository
{
	/// <inheritdoc />
	public EventRecurringRepository(IConnectionProvider connectionProvider) : base(
		connectionProvider, ConstsRepositories.StorageServerConnection)
	{

	}

	/// <inheritdoc />
	public EventRecurring? Get(long eventId, ISessionContext? sessionContext = null)
	{
		// eventId is matched against the rule's own "Id"; fields that are not
		// selected keep their defaults.
		using var connection = GetConnection(sessionContext);
		// Returns null when no row has that Id; LIMIT 1 caps the result at a single row.
		return connection.QueryFirstOrDefault<EventRecurring>(
			" SELECT \"Id\",\"StartDate\",\"EndDate\" " +
			",\"Interval\" " +
			",\"Hours\",\"Minutes\",\"Seconds\" " +
			",\"DayNumber\" " +
			",\"MonthNumber\" " +
			",\"WeekNumber\" " +
			",\"DayOfWeek\",\"Count\" " +
			"FROM public.\"EventRecurring\" WHERE \"Id\"=:id LIMIT 1",
			new { id = eventId });
	}

	/// <inheritdoc />
	public EventRecurring? Save(EventRecurring data, SaveEventRecurringOptions options,
		ISessionContext? sessionContext = null)
	{
		ArgumentNullException.ThrowIfNull(data, nameof(data));
		using var connection = GetConnection(sessionContext);

		// A zero Id means the rule is not stored yet; RETURNING "Id" supplies the new key, which
		// is written back onto data.
		if (data.Id == 0)
		{
			data.Id = connection.ExecuteScalar<long>(
				"INSERT INTO public.\"EventRecurring\"" +
				" (\"StartDate\",\"EndDate\" " +
				",\"Interval\" " +
				",\"Hours\",\"Minutes\",\"Seconds\" " +
				",\"DayNumber\" " +
				",\"MonthNumber\" " +
				",\"WeekNumber\" " +
				",\"DayOfWeek\",\"Count\") " +
				"VALUES (:StartDate,:EndDate " +
				",:Interval " +
				",:Hours,:Minutes,:Seconds " +
				",:DayNumber, :MonthNumber " +
				",:WeekNumber " +
				",:DayOfWeek,:Count) RETURNING \"Id\";",
				data);
		}
		else
		{
			// Only AllFields exactly updates every column; any other option updates StartDate,
			// EndDate and Count and leaves the interval, time parts, day, week and month numbers
			// and DayOfWeek as stored.
			connection.Execute(
				options == SaveEventRecurringOptions.AllFields
					? "UPDATE public.\"EventRecurring\" SET \"StartDate\"=:StartDate,\"EndDate\"=:EndDate ,\"Interval\" = :Interval " +
					  ",\"Hours\" =:Hours,\"Minutes\" =:Minutes, \"Seconds\" = :Seconds " +
					  ",\"DayNumber\" = :DayNumber " +
					  ",\"MonthNumber\" = :MonthNumber " +
					  ",\"WeekNumber\" = :WeekNumber,\"Count\"=:Count " +
					  ",\"DayOfWeek\" = :DayOfWeek WHERE \"Id\"=:Id"
					: "UPDATE public.\"EventRecurring\" SET \"StartDate\"=:StartDate,\"EndDate\"=:EndDate,\"Count\"=:Count " +
					  " WHERE \"Id\"=:Id",
				data);
		}

		// Returns the instance passed in, with its Id set after an insert.
		return data;
	}
}
