/*
 * Finds email notification schedule rows that are due, meaning never sent (null Timestamp) or last
 * stamped at least one day ago, and stamps a row with the database's current time. Calling Update
 * for a row returned by Get keeps that row out of Get's results until another day has passed.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Dal;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Payments;

public sealed class EmailScheduleRepository : RepositoryBase, IEmailScheduleRepository
{
	public EmailScheduleRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public List<LicenseEmailSchedule> Get()
	{
		using var connection = GetConnection();
		// NOW() is the database server's clock, so a row stamped at 10:00 comes back after 10:00
		// on the next day, whatever the application host's clock says.
		return Dapper.SqlMapper.Query<LicenseEmailSchedule>(connection, "SELECT \"Id\", \"Type\", \"Timestamp\" FROM public.\"EmailNotifications\" where \"Timestamp\" is null or \"Timestamp\"<=NOW() - INTERVAL '1 DAY'", null, null, true, null, CommandType.Text).ToList();
	}

	public void Update(LicenseEmailSchedule schedule)
	{
		ArgumentNullException.ThrowIfNull(schedule);

		using (var connection = GetConnection())
		{
			// Only the Id is read from the schedule. The new Timestamp is set in the database and
			// is not copied back onto the object.
			Dapper.SqlMapper.Execute(connection, "UPDATE public.\"EmailNotifications\" SET \"Timestamp\"=NOW() WHERE \"Id\"=:id", new { id = schedule.Id });
		}
	}
}
