/*
 * Keeps one settings row per project, holding the features JSON, in ProjectSettings. Upsert writes
 * or replaces the row for a project id, GetAsync reads rows for a set of projects, and Delete
 * removes one project's row.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects
{
	/// <summary>
	/// One settings row (the features JSON) per project, on SQL Server.
	/// </summary>
	public sealed class ProjectSettingsRepository : RepositoryBase, IProjectSettingsRepository
	{
		/// <summary>
		/// Shared column list, extended by a WHERE clause in GetAsync.
		/// </summary>
		private const string Select = @"SELECT ps.[ProjectId], ps.[FeaturesJson] FROM [dbo].[ProjectSettings] ps with(nolock)";

		public ProjectSettingsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public void Delete(long projectId)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectSettings] WHERE [ProjectId] = @projectId", new { projectId });
		}

		public async Task<IEnumerable<ProjectSettings>> GetAsync(ICollection<long> projectIds)
		{
			// No ids returns an empty list without opening a connection.
			if (!projectIds.FastAny())
			{
				return new List<ProjectSettings>(0);
			}

			using var connection = GetConnection();
			// The ids travel as a table parameter, and projects without a settings row are simply
			// absent from the result.
			return await connection.QueryAsync<ProjectSettings>(Select + @" WHERE ps.[ProjectId] IN (SELECT [Id] FROM @ProjectIds)",
				new { ProjectIds = projectIds.ToLongIds(x => x) }).ConfigureAwait(false);
		}

		/// <summary>
		/// A second write for the project replaces its features JSON; the item given is returned as it came.
		/// </summary>
		public ProjectSettings Upsert(long projectId, ProjectSettings settings)
		{
			ArgumentNullException.ThrowIfNull(settings);

			// UpdatedAt uses the server's local time via GETDATE, not UTC.
			const string query = @"MERGE [dbo].[ProjectSettings] AS target
								USING (SELECT @projectId AS [ProjectId], @featuresJson AS [FeaturesJson]) AS source
								ON target.[ProjectId] = source.[ProjectId]
								WHEN MATCHED THEN UPDATE SET [FeaturesJson] = source.[FeaturesJson], [UpdatedAt] = GETDATE()
								WHEN NOT MATCHED THEN INSERT ([ProjectId], [FeaturesJson], [UpdatedAt]) VALUES (source.[ProjectId], source.[FeaturesJson], GETDATE());";

			using var connection = GetConnection();
			// The projectId argument picks the row; only FeaturesJson is taken from settings.
			connection.Execute(query, new { projectId, featuresJson = settings.FeaturesJson });
			return settings;
		}
	}
}
