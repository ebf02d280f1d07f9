/*
 * Reads and writes a project's capacity settings, position rules and members, and per-sprint
 * capacity members and snapshots, in PostgreSQL through Dapper. Each call opens its own connection
 * from the base class. Save replaces a project's settings, rules and members together in one
 * transaction, and SaveSprintMembers replaces a sprint's members the same way. A sprint snapshot
 * is written once by TryCreateSnapshot; this class has no update for it, and DeleteSnapshot is the
 * only way to remove it so a new one can be taken.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectCapacityRepository : RepositoryBase, IProjectCapacityRepository
{
    public ProjectCapacityRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public ProjectCapacitySettingsEntity GetSettings(long projectId)
    {
        const string sql = "SELECT \"ProjectId\",\"CustomerId\",\"HoursPerDay\",\"FocusFactor\",\"UnmatchedMode\",\"UpdatedBy\",\"Updated\" FROM public.\"ProjectCapacitySettings\" WHERE \"ProjectId\" = :projectId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            // When the project has no settings row, this returns the default of the entity type,
            // which is null for a class.
            return c.QueryFirstOrDefault<ProjectCapacitySettingsEntity>(sql, new { projectId = projectId });
        }
    }

    public List<ProjectCapacityPositionRuleEntity> GetPositionRules(long projectId)
    {
        // Rules are sorted by PositionName, so callers get them in a stable order.
        const string sql = "SELECT \"ProjectId\",\"PositionKey\",\"PositionName\",\"IsIncluded\",\"Allocation\" FROM public.\"ProjectCapacityPositionRules\" WHERE \"ProjectId\" = :projectId ORDER BY \"PositionName\"";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<ProjectCapacityPositionRuleEntity>(sql, new { projectId = projectId }).ToList();
        }
    }

    public List<ProjectCapacityMemberEntity> GetMembers(long projectId)
    {
        const string sql = "SELECT \"ProjectId\",\"UserId\",\"IsIncluded\",\"Allocation\",\"HoursPerDay\" FROM public.\"ProjectCapacityMembers\" WHERE \"ProjectId\" = :projectId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<ProjectCapacityMemberEntity>(sql, new { projectId = projectId }).ToList();
        }
    }

    /// <summary>
    /// Settings, positions and members must not be null. The deletes use settings.ProjectId, but
    /// each inserted rule and member binds its own ProjectId, so they should carry the same project
    /// id as settings.
    /// </summary>
    public void Save(ProjectCapacitySettingsEntity settings, ICollection<ProjectCapacityPositionRuleEntity> positions, ICollection<ProjectCapacityMemberEntity> members)
    {
        long projectId = settings.ProjectId;
        // On conflict, CustomerId is not overwritten, so the customer from the first insert stays.
        // Updated is set to the current UTC time only on this update path.
        const string upsertSettings = "INSERT INTO public.\"ProjectCapacitySettings\" (\"ProjectId\",\"CustomerId\",\"HoursPerDay\",\"FocusFactor\",\"UnmatchedMode\",\"UpdatedBy\") VALUES (:ProjectId,:CustomerId,:HoursPerDay,:FocusFactor,:UnmatchedMode,:UpdatedBy) ON CONFLICT (\"ProjectId\") DO UPDATE SET \"HoursPerDay\" = EXCLUDED.\"HoursPerDay\", \"FocusFactor\" = EXCLUDED.\"FocusFactor\", \"UnmatchedMode\" = EXCLUDED.\"UnmatchedMode\", \"UpdatedBy\" = EXCLUDED.\"UpdatedBy\", \"Updated\" = timezone('utc'::text, now())";
        const string deletePositions = "DELETE FROM public.\"ProjectCapacityPositionRules\" WHERE \"ProjectId\" = :projectId";
        const string insertPosition = "INSERT INTO public.\"ProjectCapacityPositionRules\" (\"ProjectId\",\"PositionKey\",\"PositionName\",\"IsIncluded\",\"Allocation\") VALUES (:ProjectId,:PositionKey,:PositionName,:IsIncluded,:Allocation)";
        const string deleteMembers = "DELETE FROM public.\"ProjectCapacityMembers\" WHERE \"ProjectId\" = :projectId";
        const string insertMember = "INSERT INTO public.\"ProjectCapacityMembers\" (\"ProjectId\",\"UserId\",\"IsIncluded\",\"Allocation\",\"HoursPerDay\") VALUES (:ProjectId,:UserId,:IsIncluded,:Allocation,:HoursPerDay)";
        using (System.Data.IDbConnection c = GetConnection())
        {
            using (System.Data.IDbTransaction p = c.BeginTransaction())
            {
                // All statements share transaction p. If any of them throws, Commit is skipped and
                // disposing the transaction rolls back the partial work, so the old rules and
                // members are never lost without the new ones being written.
                c.Execute(upsertSettings, settings, p);
                c.Execute(deletePositions, new { projectId = projectId }, p);
                c.Execute(deleteMembers, new { projectId = projectId }, p);
                // Dapper runs the statement once for each element of a collection parameter. The
                // guard skips the call for an empty list, so after the delete the project has no
                // rules.
                if (positions.Count > 0)
                {
                    c.Execute(insertPosition, positions, p);
                }
                if (members.Count > 0)
                {
                    c.Execute(insertMember, members, p);
                }
                p.Commit();
            }
        }
    }

    public List<long> GetSprintPerformerIds(long sprintId)
    {
        // UNION removes duplicates, so a user who is the task's performer and also in
        // ProjectTaskUserPerformer appears once. Tasks with a DeleteUserId are left out, and
        // PerformerId must be above zero, so an unset performer such as 0 is not returned.
        const string sql = "SELECT t.\"PerformerId\" FROM public.\"ProjectTasks\" t WHERE t.\"SprintId\" = :sprintId AND t.\"DeleteUserId\" IS NULL AND t.\"PerformerId\" > 0 UNION SELECT p.\"UserId\" FROM public.\"ProjectTaskUserPerformer\" p JOIN public.\"ProjectTasks\" t ON t.\"Id\" = p.\"TaskId\" WHERE t.\"SprintId\" = :sprintId AND t.\"DeleteUserId\" IS NULL";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<long>(sql, new { sprintId = sprintId }).ToList();
        }
    }

    public List<SprintCapacityMemberEntity> GetSprintMembers(long sprintId)
    {
        const string sql = "SELECT \"SprintId\",\"UserId\",\"IsIncluded\",\"Allocation\",\"HoursPerDay\" FROM public.\"ProjectSprintCapacityMembers\" WHERE \"SprintId\" = :sprintId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<SprintCapacityMemberEntity>(sql, new { sprintId = sprintId }).ToList();
        }
    }

    /// <summary>
    /// This replaces all of the sprint's members in one transaction. The delete uses the sprintId
    /// argument, while each insert binds the member's own SprintId.
    /// </summary>
    public void SaveSprintMembers(long sprintId, ICollection<SprintCapacityMemberEntity> members)
    {
        const string deleteSql = "DELETE FROM public.\"ProjectSprintCapacityMembers\" WHERE \"SprintId\" = :sprintId";
        const string insertSql = "INSERT INTO public.\"ProjectSprintCapacityMembers\" (\"SprintId\",\"UserId\",\"IsIncluded\",\"Allocation\",\"HoursPerDay\") VALUES (:SprintId,:UserId,:IsIncluded,:Allocation,:HoursPerDay)";
        using (System.Data.IDbConnection c = GetConnection())
        {
            using (System.Data.IDbTransaction p = c.BeginTransaction())
            {
                c.Execute(deleteSql, new { sprintId = sprintId }, p);
                if (members.Count > 0)
                {
                    c.Execute(insertSql, members, p);
                }
                p.Commit();
            }
        }
    }

    public SprintCapacitySnapshotEntity GetSnapshot(long sprintId)
    {
        const string sql = "SELECT \"SprintId\",\"HoursPerDay\",\"FocusFactor\",\"CreatedBy\",\"Created\" FROM public.\"ProjectSprintCapacitySnapshots\" WHERE \"SprintId\" = :sprintId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.QueryFirstOrDefault<SprintCapacitySnapshotEntity>(sql, new { sprintId = sprintId });
        }
    }

    public List<SprintCapacitySnapshotMemberEntity> GetSnapshotMembers(long sprintId)
    {
        const string sql = "SELECT \"SprintId\",\"UserId\",\"IsIncluded\",\"Reason\",\"Allocation\",\"HoursPerDay\" FROM public.\"ProjectSprintCapacitySnapshotMembers\" WHERE \"SprintId\" = :sprintId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<SprintCapacitySnapshotMemberEntity>(sql, new { sprintId = sprintId }).ToList();
        }
    }

    /// <summary>
    /// The header insert does nothing if the sprint already has a snapshot, so affected is 0. For
    /// example, a second call for the same sprint gets false and writes no members, and the first
    /// snapshot stays unchanged. The members are written only when the header was new.
    /// </summary>
    public bool TryCreateSnapshot(SprintCapacitySnapshotEntity snapshot, ICollection<SprintCapacitySnapshotMemberEntity> members)
    {
        const string insertHeaderSql = "INSERT INTO public.\"ProjectSprintCapacitySnapshots\" (\"SprintId\",\"HoursPerDay\",\"FocusFactor\",\"CreatedBy\") VALUES (:SprintId,:HoursPerDay,:FocusFactor,:CreatedBy) ON CONFLICT (\"SprintId\") DO NOTHING";
        // If members contains the same UserId twice, only the first row is kept and the rest are
        // skipped without an error.
        const string insertMemberSql = "INSERT INTO public.\"ProjectSprintCapacitySnapshotMembers\" (\"SprintId\",\"UserId\",\"IsIncluded\",\"Reason\",\"Allocation\",\"HoursPerDay\") VALUES (:SprintId,:UserId,:IsIncluded,:Reason,:Allocation,:HoursPerDay) ON CONFLICT (\"SprintId\",\"UserId\") DO NOTHING";
        using (System.Data.IDbConnection c = GetConnection())
        {
            using (System.Data.IDbTransaction p = c.BeginTransaction())
            {
                int affected = c.Execute(insertHeaderSql, snapshot, p);
                bool created = affected > 0;
                if (created && members.Count > 0)
                {
                    c.Execute(insertMemberSql, members, p);
                }
                p.Commit();
                return created;
            }
        }
    }

    public void DeleteSnapshot(long sprintId)
    {
        // Members are deleted before the header in one batch of commands. No explicit transaction
        // wraps the batch.
        const string sql = "DELETE FROM public.\"ProjectSprintCapacitySnapshotMembers\" WHERE \"SprintId\" = :sprintId; DELETE FROM public.\"ProjectSprintCapacitySnapshots\" WHERE \"SprintId\" = :sprintId";
        using (System.Data.IDbConnection c = GetConnection())
        {
            c.Execute(sql, new { sprintId = sprintId });
        }
    }
}
