using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;
using Storage.Server.Contracts.Locks;

namespace Storage.Dal.Postgre.Impl.Locks;

/// <summary>
/// Tracks running processes in "ProcessRegistry" and elects one coordinator; status 0 and 1 count
/// as live, 2 as stale and 3 as dead.
/// </summary>
public sealed class ProcessRegistryRepository : RepositoryBase, IProcessRegistryRepository
{
	private readonly ILogger<ProcessRegistryRepository> _logger;
	private readonly string _lockSql;

	public ProcessRegistryRepository(IConnectionProvider connectionProvider, ILogger<ProcessRegistryRepository> logger) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
		_logger = logger;
		// The key is computed once per instance, so every process builds the same lock SQL and
		// contends for the same advisory lock.
		long lockKey = LockKeyEnv.GetLockKeyFnv("coordinator_election_lock");
		// The transaction-scoped lock is released on commit or rollback, so an election never
		// leaves a lock held on a pooled connection.
		_lockSql = $"SELECT pg_try_advisory_xact_lock({lockKey});";
	}

	/// <summary>
	/// Adds a new process information record to the database.
	/// </summary>
	/// <param name="processInfo">The process information to add.</param>
	/// <param name="sessionContext">The session context for the database operation.</param>
	public void Add(ProcessInfo processInfo, ISessionContext sessionContext)
	{
		ArgumentNullException.ThrowIfNull(processInfo, "processInfo");
		using IDbConnection connection = GetConnection(sessionContext);
		// Start date and heartbeat come from one UTC timestamp in the CTE, so a new row starts
		// with the two equal; the host name gets the client address or 'unknown' appended.
		dynamic row = connection.QuerySingleOrDefault("WITH ts AS (SELECT timezone('utc', now()) as now) INSERT INTO public.\"ProcessRegistry\" (\"ProcessType\", \"Key\", \"Hostname\", \"Pid\", \"StartDate\", \"Heartbeat\", \"Status\") SELECT :ProcessType, :Key, :Hostname || ' - (' || COALESCE(inet_client_addr()::varchar, 'unknown') || ')', :Pid, now, now, 1 FROM ts RETURNING \"Id\", \"StartDate\";", processInfo);
		if (row != null)
		{
			processInfo.Id = row.Id;
			processInfo.StartedAt = row.StartDate;
			// Set from StartedAt so the in-memory value matches the row without a second query.
			processInfo.Heartbeat = processInfo.StartedAt;
		}
	}

	/// <summary>
	/// Updates the heartbeat timestamp for a process asynchronously.
	/// </summary>
	/// <param name="processInfo">The process information to update.</param>
	/// <param name="sessionContext">The session context for the database operation.</param>
	/// <returns>True if the heartbeat was updated successfully; false otherwise.</returns>
	public async Task<bool> HeartbeatAsync(ProcessInfo processInfo, ISessionContext sessionContext)
	{
		ArgumentNullException.ThrowIfNull(processInfo, "processInfo");
		IDbConnection con = GetConnection(sessionContext);
		try
		{
			// Status 3 is left out, so a process already marked dead gets false and cannot revive
			// its row; status 2 is brought back to 1.
			dynamic row = await con.QuerySingleOrDefaultAsync("UPDATE public.\"ProcessRegistry\"  SET   \"Heartbeat\" = timezone('utc', now()),  \"UpdatedAt\" = timezone('utc', now()),  \"Status\" = 1   WHERE \"Id\" = :Id AND \"Status\" IN (0, 1, 2) RETURNING \"Key\",\"Heartbeat\",\"Status\";", processInfo).ConfigureAwait(continueOnCapturedContext: false);
			if (row == null)
			{
				return false;
			}
			processInfo.Heartbeat = (DateTime)row.Heartbeat;
			return true;
		}
		finally
		{
			if (con != null)
			{
				con.Dispose();
			}
		}
	}

	/// <summary>
	/// Checks and updates the status of processes based on their heartbeat timestamps asynchronously.
	/// </summary>
	/// <param name="sessionContext">The session context for the database operation.</param>
	public async Task CheckHeartbeatAsync(ISessionContext sessionContext)
	{
		IDbConnection con = GetConnection(sessionContext);
		try
		{
			// The 120-second branch is tested first, so a row silent for 150 seconds moves
			// straight to 3 even from status 1, while one silent for 30 seconds moves only to 2.
			await con.ExecuteAsync("UPDATE public.\"ProcessRegistry\"  SET \"Status\" = CASE   WHEN \"Heartbeat\" < timezone('utc', now()) - interval '120 seconds' AND \"Status\" < 3 THEN 3   WHEN \"Heartbeat\" < timezone('utc', now()) - interval '20 seconds' AND \"Status\" < 2 THEN 2   ELSE \"Status\" END  WHERE  (\"Status\" < 3 AND \"Heartbeat\" < timezone('utc', now()) - interval '120 seconds') OR (\"Status\" < 2 AND \"Heartbeat\" < timezone('utc', now()) - interval '20 seconds');").ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			if (con != null)
			{
				con.Dispose();
			}
		}
	}

	/// <summary>
	/// Deletes process registry entries in status 3 whose last heartbeat is older than 12 hours asynchronously.
	/// </summary>
	/// <param name="sessionContext">The session context for the database operation.</param>
	public async Task CleanupAsync(ISessionContext sessionContext)
	{
		IDbConnection con = GetConnection(sessionContext);
		try
		{
			// Only rows first marked 3 by the heartbeat check are purged, so a live process is
			// never deleted by age alone.
			await con.ExecuteAsync("delete from public.\"ProcessRegistry\" where \"Status\" = 3 and \"Heartbeat\" < (timezone('utc', now()) - interval '12 hours');").ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			if (con != null)
			{
				con.Dispose();
			}
		}
	}

	/// <summary>
	/// Checks the current coordinator and returns its identity if it has been recently active asynchronously.
	/// </summary>
	/// <param name="heartbeatTimeout">The timeout duration for considering a heartbeat active.</param>
	/// <param name="sessionContext">The session context for the database operation.</param>
	/// <returns>Result containing the coordinator process information, or an unsuccessful result if no active coordinator found.</returns>
	public async Task<CoordinatorCheckResult> CheckCoordinatorAsync(TimeSpan heartbeatTimeout, ISessionContext sessionContext)
	{
		IDbConnection con = GetConnection(sessionContext);
		CoordinatorCheckResult result;
		try
		{
			// The window is fixed at 15 seconds in the SQL; the heartbeatTimeout argument is sent
			// only under an unused parameter name.
			result = await con.QuerySingleOrDefaultAsync<CoordinatorCheckResult>("SELECT \"Id\", \"Key\" FROM public.\"ProcessRegistry\" WHERE \"IsCoordinator\" AND \"Status\" in (0, 1) AND \"Heartbeat\" > timezone('utc', now()) - interval '15 seconds' LIMIT 1;", new { HeartbehTimeout = heartbeatTimeout }).ConfigureAwait(continueOnCapturedContext: false);
			if (result == null)
			{
				// A fresh result carries Success false, telling the caller there is no active
				// coordinator.
				result = new CoordinatorCheckResult();
				return result;
			}
			result.Success = true;
			return result;
		}
		finally
		{
			if (con != null)
			{
				con.Dispose();
			}
		}
	}

	/// <summary>
	/// Resets the coordinator status for non-active processes and attempts to elect a new coordinator asynchronously.
	/// </summary>
	/// <param name="heartbeatTimeout">The timeout duration for considering a heartbeat active.</param>
	/// <param name="sessionContext">The session context for the database operation.</param>
	/// <returns>Result containing the elected coordinator process information or null if no suitable candidate found.</returns>
	public async Task<CoordinatorCheckResult> ResetAndTryElectAsync(TimeSpan heartbeatTimeout, ISessionContext sessionContext)
	{
		IDbConnection con = GetConnection(sessionContext);
		try
		{
			IDbTransaction transaction = con.BeginTransaction(IsolationLevel.ReadCommitted);
			try
			{
				bool success = await con.ExecuteScalarAsync<bool>(_lockSql, transaction).ConfigureAwait(continueOnCapturedContext: false);
				// Another process holds the lock and is running the election, so this one backs
				// off without waiting.
				if (!success)
				{
					transaction.Rollback();
					return new CoordinatorCheckResult
					{
						Success = false
					};
				}
				// Coordinators silent for more than 15 seconds lose the role and are marked stale
				// before a new one is picked.
				await con.ExecuteAsync("UPDATE public.\"ProcessRegistry\" SET \"IsCoordinator\" = FALSE, \"Status\" = 2, \"UpdatedAt\" = timezone('utc', now()) WHERE \"IsCoordinator\" AND ( \"Heartbeat\" < timezone('utc', now()) - interval '15 seconds')", new { HeartbehTimeout = heartbeatTimeout }, transaction).ConfigureAwait(continueOnCapturedContext: false);
				// Committing here releases the advisory lock, so the pick below runs with no lock
				// held.
				transaction.Commit();
				transaction = con.BeginTransaction(IsolationLevel.ReadCommitted);
				// The lowest Id among live type-1 processes with a heartbeat in the last 10
				// seconds wins, so concurrent electors pick the same row.
				CoordinatorCheckResult result = await con.QueryFirstOrDefaultAsync<CoordinatorCheckResult>("WITH min_process AS ( SELECT \"Id\" FROM public.\"ProcessRegistry\" WHERE \"Status\" in (0, 1) AND \"Heartbeat\" > timezone('utc', now()) - interval '10 seconds' AND \"ProcessType\" = 1 ORDER BY \"Id\"  LIMIT 1) UPDATE public.\"ProcessRegistry\" SET \"IsCoordinator\" = TRUE,\"UpdatedAt\" = timezone('utc', now()) WHERE \"Id\" = (SELECT \"Id\" FROM min_process) RETURNING \"Id\", \"Key\";", new { HeartbehTimeout = heartbeatTimeout }, transaction).ConfigureAwait(continueOnCapturedContext: false);
				if (result != null && result.Key.HasValue && result.Id.HasValue)
				{
					result.Success = true;
				}
				transaction.Commit();
				// Null when no candidate qualified; callers must handle that as well as Success
				// false.
				return result;
			}
			catch (Exception exception)
			{
				_logger.LogError(exception, "Error while trying to reset coordinator");
				transaction.Rollback();
			}
			finally
			{
				((IDisposable)transaction)?.Dispose();
			}
		}
		finally
		{
			if (con != null)
			{
				con.Dispose();
			}
		}
		// Reached only after an exception was logged and rolled back; it returns an unsuccessful
		// result.
		return new CoordinatorCheckResult();
	}
}
