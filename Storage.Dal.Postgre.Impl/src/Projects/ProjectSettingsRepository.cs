/*
 * Stores per-project feature settings as JSON in the "ProjectSettings" table, one row per
 * ProjectId, using Dapper. Delete and GetAsync build their WHERE clause by passing a list of
 * conditions to SqlHelper.GetWhere. Upsert relies on ON CONFLICT ("ProjectId"), which needs a
 * unique constraint on that column. GetAsync awaits an async connection, while Delete and Upsert
 * use a synchronous one.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;

// ReSharper disable StringLiteralTypo

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectSettingsRepository : RepositoryBase, IProjectSettingsRepository
    {
        #region Constants and Fields

        /// <summary>
        /// The alias ps is what the condition in GetAsync refers to.
        /// </summary>
        private const string Select =
            "SELECT \"ProjectId\", \"FeaturesJson\" FROM public.\"ProjectSettings\" ps ";
        #endregion

        #region ctor

        public ProjectSettingsRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        #endregion

        #region Implementation of IProjectSettingsRepository

        public void Delete(long projectId)
        {
            List<string> whereParams = new List<string>
            {
                "\"ProjectId\"=:projectId"
            };

            string where = SqlHelper.GetWhere(whereParams);

            string sql = @" DELETE FROM public.""ProjectSettings"" " + where + ";";

            using (IDbConnection connection = GetConnection())
            {
                // The statement runs through ExecuteScalar, and its result is discarded.
                connection.ExecuteScalar(sql, new { projectId }, commandType: CommandType.Text);
            }
        }

        public async Task<IEnumerable<ProjectSettings>> GetAsync(ICollection<long> projectIds)
        {
            // An array argument is used as is; any other collection is copied once.
            long[] ids = projectIds as long[] ?? projectIds.ToArray();

            // An empty input returns an empty list without a database round trip, since an empty
            // IN () list is not valid SQL.
            if (!ids.FastAny())
            {
                return new List<ProjectSettings>(0);
            }

            // The ids are inlined as literals rather than passed as parameters; for example {3, 5}
            // becomes "3,5", giving IN (3,5).
            string sqlJoin = string.Join(",", ids);

            List<string> whereParams = new List<string>
            {
                "ps.\"ProjectId\" IN (" + sqlJoin + ")"
            };

            string where = SqlHelper.GetWhere(whereParams);

            string query = Select + " " + where + ";";

            using (IDbConnection connection = await GetConnectionAsync().ConfigureAwait(false))
            {
                return await connection
                    .QueryAsync<ProjectSettings>(query, commandType: CommandType.Text)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException before any database work when settings is null. It returns
        /// the same object it was given, so UpdatedAt is not read back.
        /// </summary>
        public ProjectSettings Upsert(long projectId, ProjectSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            string query = @"
				INSERT INTO public.""ProjectSettings""(""ProjectId"", ""FeaturesJson"", ""UpdatedAt"")
				VALUES (:projectId, :featuresJson, now())
				ON CONFLICT (""ProjectId"") DO UPDATE
				SET 
					""FeaturesJson"" = EXCLUDED.""FeaturesJson"",
					""UpdatedAt"" = now();";

            using (IDbConnection connection = GetConnection())
            {
                // The row key comes from the projectId argument; only FeaturesJson is taken from
                // settings.
                connection.Execute(query, new { projectId, featuresJson = settings.FeaturesJson }, commandType: CommandType.Text);
            }
            return settings;
        }
        #endregion
    }
}
