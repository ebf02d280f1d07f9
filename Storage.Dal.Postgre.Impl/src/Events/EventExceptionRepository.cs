/*
 * Saves, loads and deletes rows of EventExceptions, each linked to a recurring rule through
 * FromRecurringId. Both Save overloads insert when Id is 0, writing the generated Id back onto the
 * item, and otherwise update by Id. The single-item overload writes every field, while the list
 * overload builds one UPDATE from the options flags and reuses it for each stored item. Inserts
 * and full updates stamp LastModificationDate with the database's UTC time. Each method opens and
 * disposes its own connection, passing through the optional session.
 */
using System;
using System.Linq;
using System.Text;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Dal.Postgre.Impl.Events;

using System.Collections.Generic;
using Storage.Server.Contracts.Events;

/// <inheritdoc cref="IEventExceptionRepository" />
public sealed class EventExceptionRepository : RepositoryBase, IEventExceptionRepository
{
	/// <inheritdoc />
	public EventExceptionRepository(IConnectionProvider connectionProvider) : base(
		connectionProvider,ConstsRepositories.StorageServerConnection)
	{

	}

	/// <inheritdoc />
	public EventException Save(EventException item, ISessionContext? session = null)
	{
		ArgumentNullException.ThrowIfNull(item, nameof(item));
		// These properties are the only values bound to the SQL parameters; Status is passed as it
		// is here, whereas the list overload casts it to int.
		var op = new
		{
			item.Id,
			item.StartDate,
			item.EndDate,
			item.FromRecurringId,
			item.DetailId,
			item.Status,
			item.OwnerId,
		};
		using var connection = GetConnection(session);
		// Id 0 marks an item not yet stored; RETURNING "Id" hands back the generated key, which is
		// set on item so the caller's object now refers to the new row.
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(
				"INSERT INTO public.\"EventExceptions\" " +
				"(\"OwnerId\"  " +
				",\"StartDate\" " +
				",\"EndDate\" " +
				",\"DetailId\" " +
				",\"FromRecurringId\"  " +
				",\"Status\" " +
				",\"LastModificationDate\") " +
				"VALUES (:OwnerId " +
				",:StartDate " +
				",:EndDate" +
				",:DetailId " +
				",:FromRecurringId " +
				",:Status " +
				",timezone('utc', now())) RETURNING \"Id\";",
				op);
		}
		else
		{
			connection.Execute(
				"UPDATE public.\"EventExceptions\" " +
				" SET \"OwnerId\" = :OwnerId " +
				",\"DetailId\" = :DetailId" +
				",\"FromRecurringId\"=:FromRecurringId" +
				",\"StartDate\" = :StartDate" +
				",\"EndDate\" = :EndDate " +
				",\"Status\" = :Status " +
				",\"LastModificationDate\" = timezone('utc', now()) " +
				"WHERE \"Id\"=:Id",
				op);
		}

		// Returns the same instance that was passed in, with Id filled after an insert.
		return item;
	}
    


	/// <inheritdoc />
	public void Save(List<EventException> items, EventExceptionSaveOptions options, ISessionContext? session)
	{
		ArgumentNullException.ThrowIfNull(items, nameof(items));

		// The UPDATE text is built once before the loop and shared by every item that already has
		// an Id.
		var sb = new StringBuilder("UPDATE public.\"EventExceptions\" SET ");
		int appended = 0;

		// AllFields matches only when options equal it exactly; any other combination goes to the
		// flag checks, which never set OwnerId, DetailId, FromRecurringId or LastModificationDate.
		if (options == EventExceptionSaveOptions.AllFields)
		{
			sb.Append(" \"OwnerId\" = :OwnerId" +
			          ",\"DetailId\" = :DetailId" +
			          ",\"FromRecurringId\"=:FromRecurringId" +
			          ",\"StartDate\" = :StartDate" +
			          ",\"EndDate\" = :EndDate" +
			          ",\"Status\" = :Status" +
			          ",\"LastModificationDate\" = timezone('utc', now())");
		}
		else
		{
			if (options.HasFlag(EventExceptionSaveOptions.WithDate))
			{
				appended++;
				sb.Append("\"StartDate\" = :StartDate, \"EndDate\" = :EndDate");
			}
			if (options.HasFlag(EventExceptionSaveOptions.WithStatus))
			{
				// appended records whether the date clause was written, so the comma appears only
				// between clauses: WithDate plus WithStatus gives the StartDate and EndDate
				// assignments followed by ,"Status" = :Status.
				if (appended > 0) sb.Append(',');
				sb.Append("\"Status\" = :Status");
			}
		}

		sb.Append(" WHERE \"Id\"=:Id");
		using var connection = GetConnection(session);
		
		foreach (var item in items)
		{
			var options1 = new
			{
				item.Id,
				item.StartDate,
				item.EndDate,
				item.FromRecurringId,
				item.DetailId,
				Status = (int)item.Status,
				item.OwnerId,
			};
			// Items with Id 0 are inserted with all fields whatever the options say, and receive
			// their generated Id.
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(
					"INSERT INTO public.\"EventExceptions\" " +
					"(\"OwnerId\"  " +
					",\"StartDate\" " +
					",\"EndDate\" " +
					",\"DetailId\" " +
					",\"FromRecurringId\"  " +
					",\"Status\" " +
					",\"LastModificationDate\") " +
					"VALUES (:OwnerId " +
					",:StartDate " +
					",:EndDate" +
					",:DetailId " +
					",:FromRecurringId " +
					",:Status " +
					",timezone('utc', now())) RETURNING \"Id\";",
					options1);
			}
			else
			{
				connection.Execute(
					sb.ToString(),
					options1);
			}
		}
		
	}

	/// <inheritdoc />
	public List<EventException> GetByRecurringIds(List<long> ids, ISessionContext? session = null)
	{
		// When FastAny reports no ids, an empty list is returned without opening a connection.
		if (!ids.FastAny())
		{
			return new List<EventException>(0);
		}

		// The ids are joined as their numeric text into the IN list, for example 4 and 9 give IN
		// (4,9), so this query binds no parameters.
		string query = 
			"SELECT \"Id\",\"OwnerId\" " +
			" ,\"StartDate\" " +
			" ,\"EndDate\" " +
			" ,\"DetailId\" " +
			" ,\"FromRecurringId\" " +
			" ,\"Status\" " +
			" ,\"LastModificationDate\" " +
			" FROM public.\"EventExceptions\" "+
			" where \"FromRecurringId\" IN ("+ string.Join(',',ids)+")";
		using var connection = GetConnection(session);
		
		 return connection.Query<EventException>(
			query).ToList();
	}

	/// <inheritdoc />
	public void Delete(long recurringId, ISessionContext? session = null)
	{
		// Removes every exception belonging to the given recurring rule; matching none is not an
		// error.
		using var connection = GetConnection(session);
		connection.Execute(
			"DELETE FROM public.\"EventExceptions\" " +
			" where \"FromRecurringId\" =:recurringId",
			new
			{
				recurringId
			});
	}

	/// <inheritdoc />
	public void DeleteItem(long id, ISessionContext? session = null)
	{
		// Removes one exception by its own Id, leaving others of the same rule in place.
		using var connection = GetConnection(session);
		connection.Execute(
			"DELETE FROM public.\"EventExceptions\" where \"Id\" =:id",
			new
			{
				id
			});
	}
	
}
