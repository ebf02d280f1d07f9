/*
 * Reads and writes project integration records and their delivery log in PostgreSQL through
 * Dapper, opening a new connection from the base class for each call. Each integration row has its
 * own Id but is upserted on ProjectId, so a project holds one row and a repeated save updates it
 * in place. Delivery rows point to an integration through IntegrationId. AddDelivery trims them to
 * a fixed count, and Delete removes them before the integration itself.
 */
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectGitLabIntegrationRepository : RepositoryBase, IProjectGitLabIntegrationRepository
	{
		private const string Columns = @"""Id"", ""ProjectId"", ""SecretHash"", ""IsEnabled"", ""RepositoryPath"", ""Branches"", ""Created"", ""Updated"", ""UpdatedBy""";

		/// <summary>
		/// The trailing space lets callers append a WHERE clause directly.
		/// </summary>
		private const string Select = @"SELECT ""Id"", ""ProjectId"", ""SecretHash"", ""IsEnabled"", ""RepositoryPath"", ""Branches"", ""Created"", ""Updated"", ""UpdatedBy"" FROM public.""ProjectGitLabIntegration"" ";

		public ProjectGitLabIntegrationRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public ProjectGitLabIntegration GetById(Guid id)
		{
			using var conn = GetConnection();
			return conn.Query<ProjectGitLabIntegration>(Select + @" WHERE ""Id"" = :id;", new { id }, commandType: CommandType.Text).FirstOrDefault();
		}

		public ProjectGitLabIntegration GetByProjectId(long projectId)
		{
			using var conn = GetConnection();
			return conn.Query<ProjectGitLabIntegration>(Select + @" WHERE ""ProjectId"" = :projectId;", new { projectId }, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Returns a list because several stored paths can normalise to the same value.
		/// </summary>
		public List<ProjectGitLabIntegration> GetByRepositoryPath(string repositoryPath)
		{
			// Only whitespace and slashes are stripped from the input, e.g. " /group/app/ "
			// becomes "group/app"; null or an all-slash path returns an empty list without a
			// query.
			var normalized = repositoryPath?.Trim().Trim('/');
			if (string.IsNullOrEmpty(normalized))
			{
				return new List<ProjectGitLabIntegration>();
			}

			using var conn = GetConnection();
			return conn.Query<ProjectGitLabIntegration>(
				Select + @" WHERE ""RepositoryPath"" IS NOT NULL AND lower(regexp_replace(regexp_replace(btrim(""RepositoryPath"", ' /'), '^[A-Za-z][A-Za-z0-9+.-]*://[^/]+/', ''), '\.git$', '', 'i')) = lower(:path);",
				new { path = normalized }, commandType: CommandType.Text).ToList();
		}

		public ProjectGitLabIntegration Upsert(ProjectGitLabIntegration item)
		{
			ArgumentNullException.ThrowIfNull(item);

			// On a ProjectId conflict, only IsEnabled, RepositoryPath, Branches, UpdatedBy and
			// Updated change. The existing Id and SecretHash stay, so the returned row's Id can
			// differ from item.Id. Created and Updated are not supplied on insert.
			const string sql = @"
				INSERT INTO public.""ProjectGitLabIntegration""
					(""Id"", ""ProjectId"", ""SecretHash"", ""IsEnabled"", ""RepositoryPath"", ""Branches"", ""UpdatedBy"")
				VALUES (:Id, :ProjectId, :SecretHash, :IsEnabled, :RepositoryPath, :Branches, :UpdatedBy)
				ON CONFLICT (""ProjectId"") DO UPDATE
				SET
					""IsEnabled"" = EXCLUDED.""IsEnabled"",
					""RepositoryPath"" = EXCLUDED.""RepositoryPath"",
					""Branches"" = EXCLUDED.""Branches"",
					""UpdatedBy"" = EXCLUDED.""UpdatedBy"",
					""Updated"" = timezone('utc'::text, now())
				RETURNING ""Id"", ""ProjectId"", ""SecretHash"", ""IsEnabled"", ""RepositoryPath"", ""Branches"", ""Created"", ""Updated"", ""UpdatedBy"";";

			using var conn = GetConnection();
			// RETURNING yields exactly one row for both insert and update, which QuerySingle
			// requires.
			return conn.QuerySingle<ProjectGitLabIntegration>(sql, new
			{
				item.Id,
				item.ProjectId,
				item.SecretHash,
				item.IsEnabled,
				item.RepositoryPath,
				item.Branches,
				item.UpdatedBy
			}, commandType: CommandType.Text);
		}

		/// <summary>
		/// Returns false when no row has the given id.
		/// </summary>
		public bool UpdateSecret(Guid id, string secretHash, long userId)
		{
			const string sql = @"
				UPDATE public.""ProjectGitLabIntegration""
				SET ""SecretHash"" = :secretHash, ""UpdatedBy"" = :userId, ""Updated"" = timezone('utc'::text, now())
				WHERE ""Id"" = :id;";

			using var conn = GetConnection();
			return conn.Execute(sql, new { id, secretHash, userId }, commandType: CommandType.Text) > 0;
		}

		public void Delete(Guid id)
		{
			// Both deletes run in one command, deliveries first, so no delivery row is left
			// pointing at the removed integration.
			const string sql = @"
				DELETE FROM public.""ProjectGitLabDelivery"" WHERE ""IntegrationId"" = :id;
				DELETE FROM public.""ProjectGitLabIntegration"" WHERE ""Id"" = :id;";

			using var conn = GetConnection();
			conn.Execute(sql, new { id }, commandType: CommandType.Text);
		}

		public void AddDelivery(ProjectGitLabDelivery delivery, int keepLast)
		{
			ArgumentNullException.ThrowIfNull(delivery);

			// After the insert, all but the keepLast highest Ids for that integration are deleted.
			// With keepLast 3 and Ids 1 to 4, Id 1 goes. With keepLast 0, the subquery is empty,
			// so every row, including the new one, is deleted.
			const string sql = @"
				INSERT INTO public.""ProjectGitLabDelivery"" (""IntegrationId"", ""Event"", ""Result"", ""TaskKey"")
				VALUES (:IntegrationId, :Event, :Result, :TaskKey);

				DELETE FROM public.""ProjectGitLabDelivery""
				WHERE ""IntegrationId"" = :IntegrationId
				  AND ""Id"" NOT IN (
					  SELECT ""Id"" FROM public.""ProjectGitLabDelivery""
					  WHERE ""IntegrationId"" = :IntegrationId
					  ORDER BY ""Id"" DESC
					  LIMIT :keepLast);";

			using var conn = GetConnection();
			conn.Execute(sql, new
			{
				delivery.IntegrationId,
				delivery.Event,
				Result = (short)delivery.Result,
				delivery.TaskKey,
				keepLast
			}, commandType: CommandType.Text);
		}

		/// <summary>
		/// Newest first by Id, capped at limit rows.
		/// </summary>
		public List<ProjectGitLabDelivery> GetDeliveries(Guid integrationId, int limit)
		{
			const string sql = @"
				SELECT ""Id"", ""IntegrationId"", ""Received"", ""Event"", ""Result"", ""TaskKey""
				FROM public.""ProjectGitLabDelivery""
				WHERE ""IntegrationId"" = :integrationId
				ORDER BY ""Id"" DESC
				LIMIT :limit;";

			using var conn = GetConnection();
			return conn.Query<ProjectGitLabDelivery>(sql, new { integrationId, limit }, commandType: CommandType.Text).ToList();
		}
	}
}
