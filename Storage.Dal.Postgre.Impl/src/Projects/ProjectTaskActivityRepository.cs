/*
 * Reads and writes project task activity rows and user mention rows in PostgreSQL through Dapper,
 * opening a connection from the base class inside each method and disposing it on return. Both
 * Save methods choose insert or update by whether Id is zero, and on insert write the generated
 * key back onto the passed object. Mention rows point at activities through EntityId, so deleting
 * activities or a project also removes the matching mention rows, in the same multi-statement
 * command. Filters are built as lists of conditions that SqlHelper.GetWhere joins with AND.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectTaskActivityRepository : RepositoryBase, IProjectTaskActivityRepository
    {
        /// <summary>
        /// Every method here gets its connection from the base class, which receives the connection
        /// provider and the StorageServerConnection key given here.
        /// </summary>
        public ProjectTaskActivityRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        #region ProjectUserMention

        /// <summary>
        /// Column list shared by mention reads; GetMentions appends its WHERE clause after a space.
        /// </summary>
        private readonly string _selectMentions = "SELECT \"Id\",\"UserId\",\"TaskId\",\"EntityId\",\"EntityType\",\"ProjectId\",\"OwnerId\""
            + "FROM public.\"ProjectUserMentions\"";

        public void DeleteMentions(ICollection<long> ids)
        {
            // With no ids the method returns before opening a connection, since an empty IN() list
            // is not valid PostgreSQL.
            if (!ids.FastAny())
                return;

            var wheres = new List<string>();
            // Ids are written straight into the SQL text, so ids {3, 7} give "Id" IN(3,7).
            wheres.Add($"\"Id\" IN({string.Join(",", ids)})");

            var command = $"DELETE FROM public.\"ProjectUserMentions\" {SqlHelper.GetWhere(wheres, " AND ")};";

            using var conn = GetConnection();
            conn.Execute(command, null, commandType: CommandType.Text);
        }

        public List<ProjectTaskMention> GetMentions(ICollection<long> ids)
        {
            if (!ids.FastAny())
                return new List<ProjectTaskMention>(0);

            // Matches on EntityId, the same column Delete uses for activity ids, so the ids select
            // the mentions attached to those entities, not mentions with those ids.
            var wheres = SqlHelper.GetWhere(new() { $"\"EntityId\" IN({string.Join(",", ids)})" }, " AND ");
            var query = _selectMentions + " " + wheres + ";";

            using var conn = GetConnection();
            return conn.Query<ProjectTaskMention>(query, null, commandType: CommandType.Text, buffered: true).ToList();
        }

        public ProjectTaskMention Save(ProjectTaskMention item)
        {
            _ = item ?? throw new ArgumentNullException(nameof(item));

            // The enum is sent as its int value; Timestamp is taken now but only the update
            // statement reads it.
            var dp = new
            {
                item.Id,
                item.EntityId,
                EntityType = (int)item.EntityType,
                item.TaskId,
                item.ProjectId,
                item.OwnerId,
                item.UserId,
                Timestamp = DateTime.UtcNow
            };

            using var conn = GetConnection();
            // Id 0 marks a new row: RETURNING hands back the generated key, which is set on item
            // before the same instance is returned.
            if (item.Id == 0)
            {
                var command = "INSERT INTO public.\"ProjectUserMentions\"(\"UserId\",\"TaskId\",\"EntityId\",\"EntityType\",\"ProjectId\",\"OwnerId\") "
                + "SELECT :UserId,:TaskId,:EntityId,:EntityType,:ProjectId,:OwnerId RETURNING \"Id\";";

                item.Id = conn.ExecuteScalar<long>(command, dp, commandType: CommandType.Text);
                return item;
            }
            else
            {
                // An update changes only ProjectId and Timestamp; user, task, entity and owner
                // keep their inserted values.
                var command = "UPDATE public.\"ProjectUserMentions\" SET \"ProjectId\" = :ProjectId,\"Timestamp\"=:Timestamp " +
                    " WHERE \"Id\"=:Id";

                conn.Execute(command, dp, commandType: CommandType.Text);
                return item;
            }
        }
        #endregion ProjectUserMention

        /// <summary>
        /// Used by GetByRequest; GetByProjectId and GetById repeat the same column list inline.
        /// </summary>
        private const string Select = "SELECT \"Id\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\",\"TaskId\",\"Timestamp\",\"Updated\" " +
                                    "FROM public.\"ProjectTaskActivities\"";
        public ProjectTaskActivity Save(ProjectTaskActivity item)
        {
            _ = item ?? throw new ArgumentNullException(nameof(item));

            // Set on the object before the parameters are built, so the caller sees the new time;
            // an insert stores it as Timestamp, an update stores it as Updated and leaves the
            // stored Timestamp as it was.
            item.Timestamp = DateTime.UtcNow;

            var dp = new
            {
                item.Id,
                item.ParentId,
                item.Json,
                item.TaskId,
                item.ProjectId,
                item.HasAttachments,
                item.Description,
                item.AuthorId,
                Type = (int)item.Type,
                item.Timestamp
            };

            using var conn = GetConnection();
            if (item.Id == 0)
            {
                var command = "INSERT INTO public.\"ProjectTaskActivities\"(\"TaskId\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\", \"Timestamp\") "
                + "SELECT :TaskId,:HasAttachments,:Description,:Json,:ParentId,:AuthorId, :Type,:ProjectId,:Timestamp RETURNING \"Id\";";

                item.Id = conn.ExecuteScalar<long>(command, dp, commandType: CommandType.Text);
                return item;
            }
            else
            {
                // Only Description and Json are editable; task, project, author, type and parent
                // stay fixed after insert.
                var command = "UPDATE public.\"ProjectTaskActivities\" SET \"Description\" = :Description,\"Json\" = :Json,\"Updated\"=:Timestamp " +
                    " WHERE \"Id\"=:Id";

                conn.Execute(command, dp, commandType: CommandType.Text);
                return item;
            }
        }

        public List<ProjectTaskActivity> GetByRequest(ProjectTaskActivityRequest request)
        {
            _ = request ?? throw new ArgumentNullException(nameof(request));

            var wheres = new List<string>();
            // Explicit Ids take precedence over TaskId; the TaskId condition applies only when no
            // Ids are given.
            if (request.Ids.FastAny())
                wheres.Add($"\"Id\" IN ({string.Join(",", request.Ids)})");
            else
                wheres.Add($"\"TaskId\"=:TaskId");

            // Types are written into the text with string.Join, and this condition is combined
            // with the Id or TaskId condition by AND.
            if (request.Types.FastAny())
                wheres.Add($"\"Type\" IN ({string.Join(",", request.Types)})");

            // Newest first by default; Ascending leaves the direction blank, which SQL treats as
            // ascending.
            var order = "DESC";
            if (request.SortOrder == SortMode.Ascending)
                order = "";

            var where = SqlHelper.GetWhere(wheres, " AND ");

            var command = $"{Select} {where} ORDER BY \"Id\" {order}";

            var dp = new DynamicParameters();
            // TaskId is bound in every case, though the SQL names it only when no Ids were given.
            dp.Add("TaskId", request.TaskId);

            using var conn = GetConnection();
            return conn.Query<ProjectTaskActivity>(command, dp, commandType: CommandType.Text, buffered: true).ToList();
        }

        public void DeleteProject(long projectId)
        {
            // The same WHERE clause serves both tables; the two statements run in one Execute
            // call, mentions first.
            var wheres = SqlHelper.GetWhere(new() { $"\"ProjectId\"={projectId}" }, " AND ");

            var command = $"DELETE FROM public.\"ProjectUserMentions\" {wheres};";
            command += $"DELETE FROM public.\"ProjectTaskActivities\" {wheres};";

            using var conn = GetConnection();
            conn.Execute(command, null, commandType: CommandType.Text);
        }

        public void Delete(ICollection<long> ids)
        {
            if (!ids.FastAny())
                return;

            var wheres = new List<string>();
            // The joined id list is kept in i so the mention delete can reuse it against EntityId.
            var i = string.Join(",", ids);
            wheres.Add($"\"Id\" IN({i})");

            var where = SqlHelper.GetWhere(wheres, " AND ");

            // Mentions of the activities are removed before the activities themselves, both in one
            // command.
            var command = $"DELETE FROM public.\"ProjectUserMentions\" WHERE \"EntityId\" IN({i});" +
                $"DELETE FROM public.\"ProjectTaskActivities\" {where}";

            using var conn = GetConnection();
            conn.Execute(command, null, commandType: CommandType.Text);
        }

        public List<ProjectTaskActivity> GetByProjectId(long id)
        {
            // Unlike the delete methods, the id is bound as a parameter rather than written into
            // the text.
            var wheres = SqlHelper.GetWhere(new() { $"\"ProjectId\" =:id" }, " AND ");

            var query = "SELECT \"Id\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\",\"TaskId\",\"Timestamp\",\"Updated\" "
                    + "FROM public.\"ProjectTaskActivities\" " + wheres;

            using var conn = GetConnection();

            return conn.Query<ProjectTaskActivity>(query, new { id }, commandType: CommandType.Text, buffered: true).ToList();
        }

        public ProjectTaskActivity GetById(long id)
        {
            var wheres = SqlHelper.GetWhere(new() { "\"Id\"=:id" }, " AND ");

            var query = "SELECT \"Id\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\",\"TaskId\",\"Timestamp\",\"Updated\" "
                    + "FROM public.\"ProjectTaskActivities\" " + wheres;

            using var conn = GetConnection();

            // Returns null when no row has this id.
            return conn.Query<ProjectTaskActivity>(query, new { id }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
        }

        public void UpdateHasAttachment(long id, bool has)
        {
            // Changes only the flag; unlike Save, the Updated column is left as it was.
            var command = "UPDATE public.\"ProjectTaskActivities\" SET \"HasAttachments\"=:HasAttachments WHERE \"Id\"=:Id";

            var dp = new { Id = id, HasAttachments = has };

            using var conn = GetConnection();
            conn.Execute(command, dp, commandType: CommandType.Text);
        }

        public void UpdateDescription(long id, string description)
        {
            using var conn = GetConnection();

            // A direct edit that, unlike Save, does not touch Json or Updated.
            var command = "UPDATE public.\"ProjectTaskActivities\" SET \"Description\" = :description WHERE \"Id\" = :id";
            var dp = new { id = id, description = description };

            conn.Execute(command, dp, commandType: CommandType.Text);
        }
    }
}
