/*
 * Stores verification codes per device and login in the CheckCodes table, reads back the newest
 * code, and counts guesses against it. Save writes a row. GetByDevice and UseAttempt only consider
 * rows whose Timestamp falls within the last 24 hours (UTC), so a code older than a day is
 * invisible to both. UseAttempt is the counted path: it adds one attempt to the newest code and
 * returns that code only while the per-code and per-login limits still hold.
 */
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

public sealed class CodesRepository
	: RepositoryBase, ICodesRepository
{
	public CodesRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public void Save(string deviceId, string login, string code)
	{
		// Timestamp and Attempts are not written here, so the new row gets whatever values the
		// table supplies for those columns.
		const string sql = "INSERT INTO public.\"CheckCodes\" (\"DeviceUid\",\"Login\",\"Code\") VALUES(:deviceId,:login,:code)";
		using (var connection = GetConnection())
		{
			var param = new DynamicParameters();
			param.Add("deviceId", deviceId);
			param.Add("login", login);
			param.Add("code", code);
			connection.Execute(sql, param);
		}
	}

    public string GetByDevice(string deviceId, string login)
    {
		// Rows are sorted by id descending, so FirstOrDefault yields the most recently inserted
		// code, or null when none exists within the window.
		const string sql = "SELECT  \"Code\" FROM public.\"CheckCodes\"   " +
						   "  where \"DeviceUid\"=:deviceId and \"Login\"=:login and \"Timestamp\">:date order by \"id\" desc";
		using (var connection = GetConnection())
		{
            var param = new DynamicParameters();
			param.Add("deviceId", deviceId);
			param.Add("login", login);
            // A call at 10:00 UTC matches only rows stamped after 10:00 UTC on the previous day.
            param.Add("date", DateTime.UtcNow.AddDays(-1));
            return connection.Query<string>(sql, param).FirstOrDefault();
		}
    }

    public string UseAttempt(string deviceId, string login, int maxAttempts, int maxLoginAttempts)
    {
        using (var connection = GetConnection())
        {
            var param = new DynamicParameters();
            param.Add("deviceId", deviceId);
            param.Add("login", login);
            param.Add("date", DateTime.UtcNow.AddDays(-1));
            param.Add("maxAttempts", maxAttempts);
            param.Add("maxLoginAttempts", maxLoginAttempts);
            // The CTE picks the newest row by Timestamp and locks it with FOR UPDATE, so
            // concurrent calls queue on that row. The increment happens only when that row's
            // Attempts is below maxAttempts and the sum of Attempts over all of this login's
            // recent rows, across every device, is below maxLoginAttempts. If either check fails,
            // no row is returned and the method yields null. For example, with maxAttempts 3,
            // Attempts 2 becomes 3 and the code is returned; the next call fails the check.
            return connection.Query<string>(@"WITH target AS (
													SELECT ctid
													FROM public.""CheckCodes""
													WHERE ""DeviceUid"" = :deviceId AND ""Login"" = :login AND ""Timestamp"" > :date
													ORDER BY ""Timestamp"" DESC
													LIMIT 1
													FOR UPDATE
													)
													UPDATE public.""CheckCodes"" c
													SET ""Attempts"" = c.""Attempts"" + 1
													FROM target
													WHERE c.ctid = target.ctid
													  AND c.""Attempts"" < :maxAttempts
													  AND (SELECT COALESCE(SUM(a.""Attempts""), 0) from public.""CheckCodes"" a WHERE a.""Login"" = :login AND a.""Timestamp"" > :date) < :maxLoginAttempts
													RETURNING c.""Code"";", param).FirstOrDefault();
        }
    }

}
