/*
 * Reads and writes sprint rows in the ProjectSprints table through Dapper. Every method that
 * reaches the database opens its own connection from the base class and disposes it when done. Id
 * lists and project ids are joined straight into the SQL text, while names, search text, states
 * and orders are bound as parameters. State, order and project changes also rewrite rows that
 * point at a sprint, and project deletion clears matching custom views, so several methods send
 * more than one statement in a single command. GetAsync and GetByRequest share PrepareSelect, so a
 * filter change there reaches both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectSprintRepository : RepositoryBase, IProjectSprintRepository
    {
        /// <summary>
        /// Column list used by PrepareSelect when no user is given; Get, GetById and GetByName
        /// repeat the same columns inline, so a new column must be added in each place.
        /// </summary>
        private const string Select = @"SELECT ""Id"",""Updated"",""State"",""Order"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"", ""DeleteUserId"", ""RootProjectId"" FROM public.""ProjectSprints""";

        public ProjectSprintRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        /// <summary>
        /// Sets the state of the given sprints and, in the same command, the state of their tasks,
        /// which is derived from the sprint state by the switch below. An empty id collection
        /// returns before any connection is opened.
        /// </summary>
        public void UpdateState(ICollection<long> ids, ProjectState projectState)
        {
            if (!ids.FastAny())
            {
                return;
            }

            // Moving a sprint to Deleted or Denied also clears its DeleteUserId in the sprint
            // update.
            var c = projectState == ProjectState.Deleted || projectState == ProjectState.Denied
                ? @", ""DeleteUserId""=NULL"
                : string.Empty;

            var query = @$"UPDATE public.""ProjectSprints"" SET ""State""=:state, ""Updated""=now(){c} WHERE ""Id"" IN ({string.Join(",", ids)});" +
                        @$"UPDATE public.""ProjectTasks"" SET ""State""=:state2 WHERE ""SprintId"" IN ({string.Join(",", ids)});";

            // Task state defaults to the sprint state; for example, Active sprints give Active
            // tasks.
            var taskState = projectState;

            switch (projectState)
            {
                // Denied sprints put their tasks into TimeOut, and Completed or Canceled sprints
                // put them back to Active.
                case ProjectState.Denied:
                    taskState = ProjectState.TimeOut;
                    break;
                case ProjectState.Completed:
                case ProjectState.Canceled:
                    taskState = ProjectState.Active;
                    break;
                // For Deleted the task statement is replaced: tasks take the sprint state itself
                // and have DeleteUserId cleared, but only tasks currently in Denied, Active,
                // TimeOut or Draft, so tasks in any other state keep it.
                case ProjectState.Deleted:
                    var stateArray = new List<int>
                    {
                        (int)ProjectState.Denied, (int)ProjectState.Active, (int)ProjectState.TimeOut, (int)ProjectState.Draft
                    };
                    var ids2 = string.Join(",", stateArray);

                    taskState = ProjectState.Active;
                    query = @$"UPDATE public.""ProjectSprints"" SET ""State""=:state, ""Updated""=now(){c} WHERE ""Id"" IN ({string.Join(",", ids)});" +
                            @$"UPDATE public.""ProjectTasks"" SET ""State""=:state, ""DeleteUserId""=NULL WHERE ""SprintId"" IN ({string.Join(",", ids)}) and ""State"" IN ({ids2});";

                    break;
            }

            // state is the sprint state and state2 the mapped task state; a Denied sprint gives
            // state2 = TimeOut.
            var parameters = new
            {
                state = (int)projectState,
                state2 = (int)taskState
            };

            using var connection = GetConnection();
            connection.Execute(query, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns one past the highest Order among the project's sprints. With orders 1, 2 and 5
        /// it returns 6. For a project with no sprints MAX yields NULL, which Dapper reads as 0, so
        /// the first sprint gets 1.
        /// </summary>
        public long GetNextOrder(long projectId)
        {
            using var connection = GetConnection();
            var query = @$"SELECT MAX(""Order"") FROM public.""ProjectSprints""" +
                        @$"   WHERE  ""ProjectId""={projectId}; ";

            return connection.ExecuteScalar<long>(query, commandType: CommandType.Text) + 1;
        }

        /// <summary>
        /// Inserts when Id is 0 and updates otherwise, returning the same instance. State must have
        /// a value, because State.Value throws on an empty nullable.
        /// </summary>
        public ProjectSprint Save(ProjectSprint item)
        {
            ArgumentNullException.ThrowIfNull(item);

            var parameters = new
            {
                item.Id,
                item.StartDate,
                item.EndDate,
                item.Name,
                item.Description,
                item.Color,
                item.AuthorId,
                Type = (int)item.Type,
                Status = (int)item.Status,
                State = (int)item.State.Value,
                item.ProjectId,
                item.DeleteUserId,
                Flags = (int)item.Flags,
                item.Order,
                item.RootProjectId
            };

            using var connection = GetConnection();
            if (item.Id == 0)
            {
                // RETURNING hands back the generated key, which is written into item.Id so the
                // caller sees the new row's id. DeleteUserId is not part of the insert.
                const string query =
                    @"INSERT INTO public.""ProjectSprints""(""State"",""Order"",""Flags"",""Color"",""Name"",""Description"",""EndDate"",""StartDate"",""AuthorId"",""Type"",""ProjectId"",""Status"",""RootProjectId"") SELECT :State,:Order,:Flags,:Color,:Name,:Description,:EndDate,:StartDate,:AuthorId, :Type,:ProjectId,:Status, :RootProjectId " + "RETURNING \"Id\";";

                item.Id = connection.ExecuteScalar<long>(query, parameters, commandType: CommandType.Text);
            }
            else
            {
                // AuthorId and Type are not in the SET list, so they keep the values stored at
                // insert; Updated is stamped by the database clock.
                connection.Execute(
                    @"UPDATE public.""ProjectSprints"" SET ""DeleteUserId""=:DeleteUserId,""Order""=:Order,""State""=:State,""Flags""=:Flags,""Color"" = :Color,""Name"" = :Name,""Description"" = :Description,""EndDate"" = :EndDate,""StartDate"" =:StartDate,""ProjectId""=:ProjectId,""Status""=:Status, ""RootProjectId""=:RootProjectId,""Updated""=now() " +
                    @" WHERE ""Id""=:Id", parameters, commandType: CommandType.Text);
            }

            return item;
        }

        /// <summary>
        /// An empty ProjectIds list yields an empty result without touching the database.
        /// </summary>
        public async Task<IEnumerable<ProjectSprint>> GetAsync(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (!request.ProjectIds.FastAny())
            {
                return new List<ProjectSprint>(0);
            }

            var condition = new List<string>();
            var p = new DynamicParameters();
            var query = PrepareSelect(request, condition, p);

            using var connection = await GetConnectionAsync().ConfigureAwait(false);
            return await connection.QueryAsync<ProjectSprint>(query, p, commandType: CommandType.Text).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous twin of GetAsync. Buffering reads all rows before the using block disposes
        /// the connection.
        /// </summary>
        public IEnumerable<ProjectSprint> GetByRequest(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (!request.ProjectIds.FastAny())
            {
                return new List<ProjectSprint>(0);
            }

            var condition = new List<string>();
            var p = new DynamicParameters();
            var query = PrepareSelect(request, condition, p);

            using var connection = GetConnection();
            return connection.Query<ProjectSprint>(query, p, commandType: CommandType.Text, buffered: true);
        }

        /// <summary>
        /// Builds the full SELECT and WHERE text, appending filters to condition and bound values
        /// to p. SqlHelper.GetWhere then turns the condition list into the clause.
        /// </summary>
        private static string PrepareSelect(GetProjectTaskRequest request, List<string> condition, DynamicParameters p)
        {
            var query = Select;

            // With a user, the query adds an IsFavorite column that is true when UserFavorites
            // holds a Sprint entry for this sprint and that user.
            if (request.User != null)
            {
                p.Add(":entityType", (int)EntityTypes.Sprint);
                p.Add(":userId", request.User.Id);

                query =
                    @"SELECT ""Id"",""Updated"",""State"",""Order"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""RootProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"", ""DeleteUserId"",""RootProjectId"", " +
                    @"EXISTS(SELECT 1 FROM public.""UserFavorites"" favor WHERE favor.""EntityId"" = ""ProjectSprints"".""Id"" AND favor.""Type"" = :entityType AND favor.""UserId"" = :userId) AS ""IsFavorite"" " +
                    @"FROM public.""ProjectSprints""";
            }

            // A sprint matches when any requested id is either its direct project or its root
            // project.
            condition.Add(
                $@"(""ProjectId"" IN ({string.Join(",", request.ProjectIds)}) OR ""RootProjectId"" IN ({string.Join(",", request.ProjectIds)}))");

            if (request.States.FastAny())
            {
                // Requested states are cast to their integer values and inlined.
                condition.Add($@"""State"" IN({string.Join(",", request.States.Select(x => (int)x))})");
            }
            else
            {
                p.Add(":State", ProjectState.Deleted);
                condition.Add(@"""State"" =:State");
            }

            if (!string.IsNullOrEmpty(request.Like))
            {
                // The search text is wrapped for substring matching, so "api" becomes "%api%", and
                // ILIKE compares it without regard to case against name or description.
                p.Add(":like", "%" + request.Like + "%");
                condition.Add(@"(""Name"" ILIKE :like OR ""Description"" ILIKE :like)");
            }

            var where = SqlHelper.GetWhere(condition);
            return query + " " + where;
        }

        /// <summary>
        /// Returns the sprints whose ids are listed, in no set order; ids with no row are simply
        /// absent, and an empty collection returns an empty list.
        /// </summary>
        public List<ProjectSprint> Get(ICollection<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<ProjectSprint>(0);
            }

            var condition = SqlHelper.GetWhere(new List<string>
            {
                @$"""Id""IN ({string.Join(",", ids)})"
            });

            var query = @"SELECT ""Id"",""Updated"",""State"",""Order"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"", ""DeleteUserId"", ""RootProjectId"" " +
                        @"FROM public.""ProjectSprints"" " + condition;

            using var connection = GetConnection();
            return connection.Query<ProjectSprint>(query, commandType: CommandType.Text, buffered: true).ToList();
        }

        /// <summary>
        /// Moves a sprint to a new position, and optionally to a new project and state, by joining
        /// several statements into one command that runs in the order they were added.
        /// </summary>
        public void UpdateOrder(UpdateOrderRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            using var connection = GetConnection();

            var query = new List<string>();
            var columns = new List<string>();

            var parameters = new DynamicParameters();

            parameters.Add("id", request.Id);
            parameters.Add("newOrder", request.NewOrder);

            // Moving to a new project re-points the task performers and the tasks of this sprint
            // at that project; projectId then means the new parent, and it takes precedence over
            // ParentId.
            if (request.NewParentId != null)
            {
                parameters.Add("projectId", request.NewParentId.Value);

                query.Add(
                    @"UPDATE public.""ProjectTaskUserPerformer"" SET ""ProjectId""=@projectId WHERE ""TaskId"" IN (SELECT ""Id"" FROM public.""ProjectTasks"" WHERE ""SprintId""=@id);");

                query.Add(
                    @"UPDATE public.""ProjectTasks"" SET ""ProjectId""=@projectId WHERE ""SprintId""=@id;");
            }
            else
            {
                if (request.ParentId != null)
                {
                    parameters.Add("projectId", request.ParentId.Value);
                }
            }

            if (request.State != null)
            {
                parameters.Add("newState", request.State.Value);
            }

            // Opens a gap at newOrder by shifting every sprint at or after it in the projectId
            // project. With newOrder 3, orders 3 and 4 become 4 and 5. If the moved sprint is
            // itself shifted, the final update below overwrites its Order.
            if (request.ParentId != null)
            {
                query.Add(@"UPDATE public.""ProjectSprints"" SET ""Order""=""Order""+1 WHERE ""ProjectId""=@projectId AND ""Order"">=@newOrder;");
            }

            // The sprint's own update always sets Order; project and state are added only when
            // supplied.
            columns.Add(@"""Order""=@newOrder");

            if (request.NewParentId != null)
            {
                columns.Add(@"""ProjectId""=@projectId");
            }

            if (request.State != null)
            {
                columns.Add(@"""State""=@newState");
            }

            query.Add(@"UPDATE public.""ProjectSprints"" SET " + string.Join(" , ", columns) + @" WHERE ""Id""=@id;");

            var finalQuery = string.Join(" ", query);
            connection.Execute(finalQuery, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns null when no sprint has this id.
        /// </summary>
        public ProjectSprint GetById(long id)
        {
            var condition = SqlHelper.GetWhere(new List<string>
            {
                $@"""Id""={id}"
            });

            var query = @"SELECT ""Id"",""Updated"",""State"",""Order"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"", ""DeleteUserId"", ""RootProjectId"" " +
                        @"FROM public.""ProjectSprints"" " + condition;

            using var connection = GetConnection();
            return connection.Query<ProjectSprint>(query, commandType: CommandType.Text, buffered: true).FirstOrDefault();
        }

        /// <summary>
        /// Looks up a sprint by exact name within one project; returns null when none matches and
        /// the first row when several do.
        /// </summary>
        public ProjectSprint GetByName(string name, long projectId)
        {
            var condition = SqlHelper.GetWhere(new List<string>
            {
                @"""Name""=:name",
                $@"""ProjectId""= {projectId}"
            });

            var query = @"SELECT ""Id"",""Updated"",""State"",""Order"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"", ""DeleteUserId"", ""RootProjectId"" " +
                        @"FROM public.""ProjectSprints"" " +
                        condition;

            using var connection = GetConnection();
            return connection.Query<ProjectSprint>(query, new { name }, commandType: CommandType.Text, buffered: true).FirstOrDefault();
        }

        /// <summary>
        /// Removes only the sprint row; its tasks are not touched by this statement.
        /// </summary>
        public void Delete(long id)
        {
            var condition = SqlHelper.GetWhere(new List<string>
            {
                $@"""Id""={id}"
            });

            var query = @"DELETE FROM public.""ProjectSprints""" + " " + condition;

            using var connection = GetConnection();
            connection.Execute(query, commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes every sprint of a project together with the custom views attached to them.
        /// </summary>
        public void DeleteByProjectId(long id)
        {
            var condition = new List<string>();
            condition.Add($@"""ProjectId""= {id}");

            // The custom view delete runs first because its subquery finds the sprint ids, which
            // would no longer exist after the sprint delete.
            var queryCast = $@"DELETE FROM public.""CustomViews"" WHERE ""EntityType""={(int)EntityTypes.Sprint} " +
                            $@"and ""EntityId"" IN (SELECT ""Id"" FROM public.""ProjectSprints"" WHERE ""ProjectId""= {id}); ";

            var whereCond = SqlHelper.GetWhere(condition);
            var query = @"DELETE FROM public.""ProjectSprints""" + " " + whereCond + ";";

            var finalQuery = queryCast + " " + query;

            using var connection = GetConnection();
            connection.Execute(finalQuery, commandType: CommandType.Text);
        }
    }
}
