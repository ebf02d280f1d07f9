/*
 * Stores and reads email domain rows in the EmailDomains table with Dapper, opening a connection
 * from the base class for each call and disposing it when the method returns. Add inserts only
 * when no row already has that domain. The other methods look rows up by id, by server and
 * customer, or by domain and customer, or they change a single row by id.
 */
using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using static System.ArgumentNullException;

namespace Storage.Dal.Postgre.Impl.Emails
{
	public sealed class EmailDomainsRepository : RepositoryBase, IEmailDomainsRepository
	{
		/// <summary>
		/// Column list shared by the lookups, which each append their own WHERE clause.
		/// </summary>
		private const string Select =
			@"SELECT ""Id"", ""Domain"",""CustomerId"",""ServerId"",""Json"",""Timestamp"" FROM public.""EmailDomains"" ";

		public EmailDomainsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
		ConstsRepositories.StorageServerConnection)
		{

		}

		public EmailDomain Add(EmailDomain domain)
		{
			ThrowIfNull(domain, nameof(domain));

			// The insert is skipped when any row already has this domain, whatever its customer or
			// server. The trailing SELECT then returns that row's Id, so domain.Id is set to the
			// existing row and the other values passed in are not stored. Query reads the SELECT's
			// result, and First throws if it returns no row.
			var sql = @"INSERT INTO public.""EmailDomains""(""Domain"",""CustomerId"",""ServerId"",""Json"")
  SELECT :Domain, :CustomerId, :ServerId, :Json
    WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailDomains"" d WHERE d.""Domain"" = :Domain LIMIT 1);
SELECT ""Id"" FROM public.""EmailDomains"" WHERE ""Domain"" = :Domain;";

			using var conn = GetConnection();
			domain.Id = conn.Query<long>(sql,
				new
				{
					domain.Domain,
					domain.CustomerId,
					domain.ServerId,
					domain.Json
				}, null, true, null, CommandType.Text).First();

			return domain;
		}

		public EmailDomain Get(long id)
		{
			using var conn = GetConnection();
			var sql = Select + @" WHERE ""Id"" = :id LIMIT 1";
			// Returns null when no row has that id.
			var item = conn.QueryFirstOrDefault<EmailDomain>(sql, new { id });
			return item;

		}

		public IEnumerable<EmailDomain> GetAll(long serverId,int customerId)
		{
			using var conn = GetConnection();
			var sql = Select + @" WHERE ""ServerId"" = :ServerId AND ""CustomerId""=:CustomerId";
			var item = conn.Query<EmailDomain>(sql, new { serverId, customerId});
			return item;
		}

		public ICollection<EmailDomain> GetByDomain(string domain, int customerId)
		{
			var sql = Select + @" WHERE ""Domain"" = :Domain AND ""CustomerId""=:customerId";
			using var conn = GetConnection();
			var item = conn.Query<EmailDomain>(sql, new { Domain = domain,customerId });
			return item.ToArray();

		}

		public void Delete(long id)
		{
			var sql = @"DELETE FROM public.""EmailDomains"" WHERE ""Id"" = :id";
			using var conn = GetConnection();
			conn.Execute(sql, new { id });
		}
		public void UpdateJson(long id, string json)
		{
			var sql = @"UPDATE public.""EmailDomains"" SET ""Json""=:json WHERE ""Id"" = :id";
			using var conn = GetConnection();
			conn.Execute(sql, new
			{
				json,
				id
			});
		}
	}
}
