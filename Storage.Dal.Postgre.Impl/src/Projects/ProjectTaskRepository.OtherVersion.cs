/*
 * Reads and writes project tasks, task types, links between tasks and assigned performers in
 * PostgreSQL through Dapper, with each public method opening its own connection. Task reads share
 * one select that left-joins the caller's read marker, so every such query must bind userId.
 * GetCondition turns a request into condition strings and parameters, and PrepareSelect adds
 * joins, ordering, paging and column changes on top of them. Writes keep the task flags
 * HasChildren and HasLinks in step with child rows and link rows, either in the same SQL batch or
 * through a recompute statement. State changes cascade to direct children with a mapped state. Id
 * lists are mostly joined into the SQL text as numbers, while labels, performers and some ids go
 * as array parameters.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Helpers;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectTaskRepository : RepositoryBase, IProjectTaskRepository
    {
        /// <summary>
        /// This is the base task select, with no WHERE. ReadId is the UserReads row of the bound
        /// userId for the task, and is null when that user has no read row. PrepareSelect edits
        /// copies of this text by string replacement, so the spellings ,entity."Description" and
        /// entity."HasChildren" must stay exactly as they are.
        /// </summary>
        private readonly string Select = "SELECT entity." +
                                         "\"State\"" +
                                         ",entity." +
                                         "\"HasChildren\"" +
                                         ",entity." +
                                         "\"Order\"" +
                                         ",entity." +
                                         "\"HasAttachments\"" +
                                         ",entity." +
                                         "\"Id\"" +
                                         ",entity." +
                                         "\"Key\"" +
                                         ",entity." +
                                         "\"ProjectId\"" +
                                         ",entity." +
                                         "\"TypeId\"" +
                                         ",entity." +
                                         "\"AuthorId\"" +
                                         ",entity." +
                                         "\"ParentId\"" +
                                         ",entity." +
                                         "\"PerformerId\"" +
                                         ",entity." +
                                         "\"PerformerRoleId\"" +
                                         ",entity." +
                                         "\"Priority\"" +
                                         ",entity." +
                                         "\"Status\"" +
                                         ",entity." +
                                         "\"Title\"" +
                                         ",entity." +
                                         "\"Description\"" +
                                         ",entity." +
                                         "\"SprintId\"" +
                                         ",entity." +
                                         "\"Updated\"" +
                                         ",entity." +
                                         "\"Estimated\"" +
                                         ",entity." +
                                         "\"TimeLeft\"" +
                                         ",entity." +
                                         "\"TimeSpent\"" +
                                         ",entity." +
                                         "\"HasLinks\"" +
                                         ",entity." +
                                         "\"HasAttributes\"" +
                                         ",entity." +
                                         "\"Timestamp\"" +
                                         ",entity." +
                                         "\"StartDate\"" +
                                         ",entity." +
                                         "\"EndDate\"" +
                                         ",entity." +
                                         "\"DueDate\"" +
                                         ",ur." +
                                         "\"Id\"" +
                                         " as ReadId, entity." +
                                         "\"DeleteUserId\"" +
                                         ",entity." +
                                         "\"RootProjectId\"" +
                                         " FROM public." +
                                         "\"ProjectTasks\" entity" +
                                         " LEFT JOIN public." +
                                         "\"UserReads\" ur " +
                                         " ON ur." +
                                         "\"EntityId\" = entity." +
                                         "\"Id\"" +
                                         " " +
                                         " AND ur." +
                                         "\"UserId\" = :userId AND ur." +
                                         "\"Type\" = " + (int)EntityTypes.ProjectTask + "";

        /// <summary>
        /// These are type selects with no WHERE; callers append their own, and deleted types are
        /// included unless the caller filters on IsDeleted.
        /// </summary>
        private static readonly string SelectTypes = "SELECT " +
                                                     "\"Id\"" +
                                                     ",\"Name\"," +
                                                     " \"Color\", " +
                                                     "\"ImageId\"," +
                                                     "\"IconId\"," +
                                                     "\"Icon\"," +
                                                     " \"ProjectId\"," +
                                                     "\"Type\"," +
                                                     "\"PatternId\"," +
                                                     "\"Order\"," +
                                                     " \"IsDeleted\"" +
                                                     " FROM public.\"ProjectTaskTypes\"";
        private static readonly string SelectDistinctTypes = "SELECT DISTINCT " +
                                                             "\"Id\"" +
                                                             ",\"Name\"," +
                                                             " \"Color\", " +
                                                             "\"ImageId\"," +
                                                             "\"IconId\"," +
                                                             "\"Icon\"," +
                                                             " \"ProjectId\"," +
                                                             "\"Type\"," +
                                                             "\"PatternId\"," +
                                                             "\"Order\"," +
                                                             " \"IsDeleted\"" +
                                                             " FROM public.\"ProjectTaskTypes\"";
        
        /// <summary>
        /// Sets HasChildren to whether a task has any child outside the three deleted states. The
        /// statement has no WHERE of its own, and every caller here appends one; run bare, it would
        /// recompute every task.
        /// </summary>
        private readonly string _updateChildren = "UPDATE public." +
                                                  "\"ProjectTasks\"" +
                                                  " SET \"HasChildren\"=EXISTS(SELECT pt.\"Id\" FROM public.\"ProjectTasks\" pt" +
                                                  " where pt.\"ParentId\"=public." +
                                                  "\"ProjectTasks\"" +
                                                  ".\"Id\" AND pt.\"State\" NOT IN(" + (int)ProjectState.Deleted +
                                                  "," + (int)ProjectState.ArchivedDeleted  + "," + (int)ProjectState.ClosedDeleted + 
                                                  "))";

        public ProjectTaskRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        public ProjectTask Save(ProjectTask item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            // The state is sent as an int; both statements bind what they need from this one
            // object.
            var args = new
            {
                item.Id,
                item.TypeId,
                item.AuthorId,
                item.ParentId,
                item.PerformerId,
                item.PerformerRoleId,
                item.Priority,
                item.Key,
                item.Status,
                State = (int)item.State,
                item.Title,
                item.Description,
                item.SprintId,
                item.ProjectId,
                item.Timestamp,
                item.Updated,
                item.Estimated,
                item.TimeLeft,
                item.TimeSpent,
                item.HasLinks,
                item.HasAttributes,
                item.HasChildren,
                item.HasAttachments,
                item.StartDate,
                item.EndDate,
                item.Order,
                item.DueDate,
                item.RootProjectId
                
            };
            using (var connection = GetConnection())
            {
                // An Id of zero inserts the task and takes the new Id from RETURNING; any other Id
                // updates that row.
                if (item.Id == 0)
                {
                    // Timestamp and DeleteUserId are not in the insert list, so they are not
                    // written on insert.
                    const string sql = "INSERT INTO public." +
                                       "\"ProjectTasks\"" +
                                       "(" +
                                       "\"HasChildren\"" +
                                       ",\"State\"" +
                                       ",\"Order\"" +
                                       ",\"Key\",\"ProjectId\",\"TypeId\",\"AuthorId\",\"ParentId\",\"PerformerId\"," +
                                       "\"PerformerRoleId\",\"Priority\",\"Status\",\"Title\",\"Description\"," +
                                       "\"SprintId\",\"Updated\",\"Estimated\",\"TimeLeft\"," +
                                       "\"TimeSpent\",\"HasAttachments\",\"HasLinks\",\"HasAttributes\",\"StartDate\"," +
                                       "\"EndDate\",\"DueDate\",\"RootProjectId\") SELECT " +
                                       ":HasChildren" +
                                       ",:State" +
                                       ",:Order" +
                                       ",:Key,:ProjectId, " +
                                       ":TypeId,:AuthorId,:ParentId,:PerformerId,:PerformerRoleId, :Priority,:Status,:Title,:Description," +
                                       ":SprintId,:Updated,:Estimated,:TimeLeft,:TimeSpent,:HasAttachments,:HasLinks,:HasAttributes,:StartDate," +
                                       ":EndDate,:DueDate, :RootProjectId" +
                                       " RETURNING \"Id\";";

                    item.Id = connection.ExecuteScalar<long>(sql, args);
                }
                else
                {
                    // The update leaves State, Order, AuthorId, Timestamp and the HasChildren,
                    // HasLinks and HasAttributes flags alone; State, Order and those flags have
                    // their own methods in this class. Updated is set to the server's UTC time
                    // rather than to item.Updated.
                    const string sql = "UPDATE public." +
                                       "\"ProjectTasks\"" +
                                       " SET \"Key\"=:Key,\"ProjectId\"=:ProjectId,\"TypeId\" = :TypeId,\"Description\" = :Description,\"ParentId\" = :ParentId," +
                                       "\"PerformerRoleId\"=:PerformerRoleId,\"PerformerId\" =:PerformerId,\"Status\"=:Status," +
                                       "\"Priority\"=:Priority,\"Title\"=:Title,\"SprintId\"=:SprintId,\"Updated\"= timezone('utc', now())," +
                                       "\"Estimated\"=:Estimated,\"TimeLeft\"=:TimeLeft,\"TimeSpent\"=:TimeSpent,\"HasAttachments\"=:HasAttachments," +
                                       "\"StartDate\"=:StartDate,\"EndDate\"=:EndDate,\"DueDate\"=:DueDate," +
                                       " \"RootProjectId\" = :RootProjectId  " +
                                       " WHERE \"Id\"=:Id";
                    connection.Execute(sql, args);
                }
            }

            return item;
        }

        public void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId)
        {
            // Nothing is sent when FastAny finds no ids.
            if (!ids.FastAny()) return;
            var inStringIds = string.Join(",", ids);
            // The first statement sets the tasks themselves. The second cascades to their direct
            // children with state2, skipping children that are already Deleted or ArchivedDeleted.
            // Both statements stamp the given user as DeleteUserId.
            var update = "UPDATE public." +
                         "\"ProjectTasks\"" +
                         $" SET \"State\"=:state, \"Updated\"=now(),\"DeleteUserId\"=:userId WHERE " +
                         "\"Id\" IN" +
                         $" ({inStringIds});" +
                         "UPDATE public." +
                         "\"ProjectTasks\"" +
                         $" SET \"State\"=:state2, \"Updated\"=now(),\"DeleteUserId\"=:userId  WHERE " +
                         "\"ParentId\" IN" +
                         $" ({inStringIds}) and \"State\" NOT IN({(int)ProjectState.Deleted},{(int)ProjectState.ArchivedDeleted});";
            // Selects the parents of the changed tasks, so their HasChildren can be recomputed
            // after a delete-like change.
            var select =
                $"SELECT pt1.\"ParentId\" FROM public.\"ProjectTasks\" pt1 WHERE pt1.\"Id\" IN ({inStringIds}) AND pt1.\"ParentId\" IS NOT NULL";
            var update2 = _updateChildren + $" WHERE \"Id\" IN({select});";
            // Children get Zombie unless a case below picks another state.
            var state2 = ProjectState.Zombie;
            switch (projectState)
            {
                // Deleted: children become Zombie, and the parents' HasChildren is recomputed
                // because the deleted tasks no longer count as children.
                case ProjectState.Deleted:
                    update += update2;
                    break;
                // Archived or Closed: children become Closed, and the parents' flags are left
                // alone because these states still count as children.
                case ProjectState.Archived:
                case ProjectState.Closed:
                    state2 = ProjectState.Closed;
                    break;
                // ArchivedDeleted: children become ClosedDeleted, and the parents are recomputed.
                case ProjectState.ArchivedDeleted:
                    state2 = ProjectState.ClosedDeleted;
                    update += update2;
                    break;
                // Opened replaces the whole batch. The tasks are reopened, children in Zombie,
                // Closed, ArchivedDeleted or ClosedDeleted are reopened with DeleteUserId cleared,
                // and the parents are recomputed so the restored tasks count again.
                case ProjectState.Opened:
                    List<int> state = new List<int> { (int)ProjectState.Zombie, (int)ProjectState.Closed, (int)ProjectState.ArchivedDeleted, (int)ProjectState.ClosedDeleted };
                    string wrappedState = string.Join(",", state);
                    update = "UPDATE public." +
                        "\"ProjectTasks\"" +
                        $" SET \"State\"=:state, \"Updated\"=now()  WHERE " +
                        "\"Id\" IN" +
                        $" ({inStringIds});" +
                        "UPDATE public." +
                        "\"ProjectTasks\"" +
                        $" SET \"State\"=:state, \"Updated\"=now(), \"DeleteUserId\" = NULL  WHERE " +
                        "\"ParentId\" IN" +
                        $" ({inStringIds}) AND \"State\" IN({wrappedState});{update2}";
                    break;
                // Draft and any other value keep the default batch, so children get Zombie and the
                // parents are not recomputed.
                case ProjectState.Draft:
                default:
                    break;
            }

            // The enums are sent as ints; the Opened batch uses only :state.
            var values = new {state = (int)projectState, state2 = (int)state2, userId};
            using (var connection = GetConnection())
            {
                connection.Execute(update, values);
            }
        }

        public List<(long,long)> UpdateType(ICollection<long> oldTypeIds, long newTypeId)
        {
            // An empty id set returns an empty list without a query.
            if (!oldTypeIds.FastAny())
            {
                return new List<(long,long)>();
            }

            // The FROM subquery captures each row's TypeId before the update, so RETURNING pairs
            // the task id with its former type. For example, tasks 7 (type 2) and 9 (type 3) moved
            // to type 5 give (7,2) and (9,3).
            const string sql = "UPDATE public.\"ProjectTasks\" t SET \"TypeId\" = :newTypeId " +
                               "FROM (SELECT \"Id\", \"TypeId\" FROM public.\"ProjectTasks\" WHERE \"TypeId\" = ANY(:OldTypeIds)) old " +
                               "WHERE t.\"Id\" = old.\"Id\" RETURNING t.\"Id\", old.\"TypeId\" AS \"OldTypeId\";";

            var param = new
            {
                newTypeId,
                OldTypeIds = oldTypeIds,
            };
            using (var connection = GetConnection())
            {
                // The tuple is filled by column position: Id first, then OldTypeId.
                return connection.Query<(long,long)>(sql, param).ToList();
            }
        }

        public List<long> UpdateStatus(long oldStatusId, long? newStatusId)
        {
            var param = new
            {
                oldStatusId,
                newStatusId
            };
            // A null newStatusId clears the status. The ids of every changed task come back.
            const string sql = "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"Status\"=:newStatusId" +
                               " WHERE \"Status\"=:oldStatusId RETURNING \"Id\";";
            using (var connection = GetConnection())
            {
                return connection.Query<long>(sql, param).ToList();
            }
        }

        public List<long> UpdateStatus(long? oldStatusId, long newStatusId, long? projectId, long? sprintId)
        {
            // Only non-null filters become conditions, joined with AND. For example, giving only
            // projectId 4 and sprintId 8 sets the status of every task of project 4 in sprint 8,
            // whatever its status was.
            var condition = new List<string>();

            if (oldStatusId != null)
                condition.Add("\"Status\"=:oldStatusId");
            if (projectId != null)
                condition.Add("\"ProjectId\"=:projectId");
            if (sprintId != null)
                condition.Add("\"SprintId\"=:sprintId");

            var param = new
            {
                oldStatusId,
                newStatusId,
                projectId,
                sprintId
            };

            var sql = "UPDATE public." +
                      "\"ProjectTasks\"" +
                      " SET \"Status\"=:newStatusId " +
                      "" + SqlHelper.GetWhere(condition, " AND ") + " RETURNING \"Id\";";

            using (var connection = GetConnection())
            {
                return connection.Query<long>(sql, param).ToList();
            }
        }

        public void ResetUser(ICollection<long> projectIds, long oldUserId, long? newUserId = null)
        {
            if (!projectIds.FastAny()) return;
            
            // Performer rows in the given projects move from the old user to the new one.
            var sql = "UPDATE public." +
                               "\"ProjectTaskUserPerformer\"" +
                               " SET \"UserId\"=:newUserId" +
                               " WHERE \"UserId\"=:oldUserId" +
                               $" AND \"ProjectId\" IN ({string.Join(",", projectIds)});";

            // Without a new user, the performer rows are deleted instead.
            if (newUserId == null)
            {
                sql = "DELETE FROM public." +
                      "\"ProjectTaskUserPerformer\"" +
                      " WHERE \"UserId\"=:oldUserId" +
                      $" AND \"ProjectId\" IN ({string.Join(",", projectIds)});";

            }

            // Task PerformerId is reassigned first in the same batch; when newUserId is null it
            // becomes NULL.
            var sql2 = "UPDATE public." +
                       "\"ProjectTasks\"" +
                       " SET \"PerformerId\"=:newUserId" +
                       " WHERE \"PerformerId\"=:oldUserId" +
                       $" AND \"ProjectId\" IN ({string.Join(",", projectIds)});" + sql;

            var param = new
            {
                oldUserId,
                newUserId
            };

            using (var connection = GetConnection())
            {
                connection.Execute(sql2, param);
            }
        }

        public void ResetRole(ICollection<long> projectIds, ICollection<long> roleIds, long? newId = null)
        {
            if (!projectIds.FastAny()) return;
            if (!roleIds.FastAny()) return;
            
            // Tasks in the given projects whose PerformerRoleId is in roleIds get newId, or NULL
            // when newId is null. Both lists must be non-empty, or nothing is sent.
            var sql = "UPDATE public." +
                      "\"ProjectTasks\"" +
                      $" SET \"PerformerRoleId\"=:newId" +
                      $" WHERE \"PerformerRoleId\" IN ({string.Join(",", roleIds)})" +
                      $" AND \"ProjectId\" IN ({string.Join(",", projectIds)});";

            var param = new
            {
                newId
            };

            using (var connection = GetConnection())
            {
                connection.Execute(sql, param);
            }
        }
        
        public List<ProjectTask> GetBatchWithFileStreamLinks(long lastId, int batchSize)
        {
            // Keyset paging: pass the last Id of the previous batch to get the next one, in Id
            // order; an empty result means every matching task has been read. Only Id, ProjectId,
            // Description and HasAttachments are filled in the returned tasks.
            var sql = "SELECT" +
                " \"Id\", " +
                "\"ProjectId\", " +
                "\"Description\", " +
                "\"HasAttachments\" " +
                "FROM public.\"ProjectTasks\" " +
                $"WHERE \"Id\" > :LastId " + 
                $"  AND \"Description\" IS NOT NULL " +
                $"  AND \"Description\" LIKE '%/api/v1/files/stream?id=%' " +
                $"ORDER BY \"Id\" LIMIT :BatchSize;";
            
            var param = new
            {
                LastId = lastId,
                BatchSize = batchSize
            };
    
            using var connection = GetConnection();
            return connection.Query<ProjectTask>(sql, param).ToList();
        }

        public int UpdateDescription(long taskId, string newDescription, bool hasAttachments, string oldDescription)
        {
            // The update applies only while the stored description still equals oldDescription. A
            // task edited after it was read is left alone.
            var sql = "UPDATE public." +
                      "\"ProjectTasks\"" +
                      $" SET \"Description\" = :NewDescription, " +
                      $"    \"HasAttachments\" = :HasAttachments, " +
                      $"    \"Updated\" = timezone('utc'::text, now()) " +
                      $"WHERE \"Id\" = :Id AND \"Description\" = :OldDescription;";

            var param = new
            {
                Id = taskId,
                NewDescription = newDescription,
                HasAttachments = hasAttachments,
                OldDescription = oldDescription
            };
            
            using var connection = GetConnection();
            // Returns the affected row count: 1 when written, 0 when the task is missing or its
            // description has changed.
            return connection.Execute(sql, param);
        }

        public void UpdateHasAttachment(long id, bool has)
        {
            var sql = "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"HasAttachments\"=:HasAttachments" +
                               " WHERE \"Id\"=:Id";
            using (var connection = GetConnection())
            {
                // The flag is set as given; nothing here checks it against attachment data.
                connection.Execute(sql, new{Id=id,HasAttachments=has});
            }
        }

        public void UpdateHasChildren(ICollection<long> ids)
        {
            // Nothing is sent when FastAny finds no ids.
            if (!ids.FastAny()) return;

            var inStringIds = string.Join(",", ids);
            // Recomputes HasChildren for the listed tasks themselves, counting only children
            // outside the deleted states.
            var update = _updateChildren + " WHERE \"Id\" IN(" + inStringIds + ")";
            var param = new { };
            using (var connection = GetConnection())
            {
                connection.Execute(update, param);
            }
        }

        public void UpdateHasLink(long id, bool has)
        {
           const string sql = "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"HasLinks\"=:HasLinks" +
                               " WHERE \"Id\"=:Id";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new{Id=id,HasLinks=has});
            }
        }

        public void UpdateProject(long sprintId, long projectId)
        {
            // Activities, links and the tasks are all matched through the tasks' SprintId, which
            // this batch does not change, so the order of the statements does not alter which rows
            // move. A link moves when either of its ends is a task in the sprint.
            const string sql = "UPDATE public." +
                               "\"ProjectTaskActivities\"" +
                               " SET \"ProjectId\"=:projectId" +
                               " WHERE \"TaskId\" IN (SELECT \"Id\" FROM public." +
                               "\"ProjectTasks\"" +
                               " WHERE \"SprintId\"=:sprintId);" +

                               "UPDATE public." +
                               "\"ProjectTaskLinks\"" +
                               " SET \"ProjectId\"=:projectId" +
                               " WHERE \"FromId\" IN (SELECT \"Id\" FROM public." +
                               "\"ProjectTasks\"" +
                               " WHERE \"SprintId\"=:sprintId);" +

                               "UPDATE public." +
                               "\"ProjectTaskLinks\"" +
                               " SET \"ProjectId\"=:projectId" +
                               " WHERE \"ToId\" IN (SELECT \"Id\" FROM public." +
                               "\"ProjectTasks\"" +
                               " WHERE \"SprintId\"=:sprintId);" +

                               "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"ProjectId\"=:projectId" +
                               " WHERE \"SprintId\"=:sprintId;";
            var param = new
            {
                sprintId,
                projectId
            };
            using (var connection = GetConnection())
            {
                connection.Execute(sql, param);
            }
        }

        public void UpdateHasAttribute(long id, bool has)
        {
            const string sql = "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"HasAttributes\"=:HasAttributes" +
                               " WHERE \"Id\"=:Id";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new{Id=id,HasAttributes=has});
            }
        }

        public async Task<IEnumerable<ProjectTask>> GetAsync(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var query = "";
            // The SQL and parameters are the same as in GetByRequest; only the connection is
            // opened asynchronously.
            var p = PrepareSelect(request, out query);
            using var connection = await GetConnectionAsync().ConfigureAwait(false);

            return await connection.QueryAsync<ProjectTask>(
                query, p).ConfigureAwait(false);
        }

        public IEnumerable<ProjectTask> GetByRequest(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var query = "";
            var p = PrepareSelect(request, out query);
            using var connection = GetConnection();

            // Dapper buffers the rows by default, so the result is complete before the connection
            // is disposed.
            return connection.Query<ProjectTask>(
                query, p);
        }

        private DynamicParameters PrepareSelect(GetProjectTaskRequest request, out string query)
        {
            // This instance is replaced by the one GetCondition creates through its out parameter.
            var p = new DynamicParameters();
            var condition = GetCondition(request, out p);
            var where = SqlHelper.GetWhere(condition, " AND ");
            // Only one join string is kept. A performer join overwrites it, while the tag join is
            // appended, so grouping by performer and sorting by tag gives both joins.
            var join = string.Empty;
            var orderList = new List<string>();
            
            // Group, subgroup and sort each add one ORDER BY term, in that order, with the
            // request's direction text appended as given. Unknown keys add nothing.
            if (!string.IsNullOrEmpty(request.GroupBy))
            {
                var field = string.Empty;
                switch (request.GroupBy)
                {
                    case "type":
                        {
                            field = "entity.\"TypeId\"";
                            break;
                        }
                    case "priority":
                        {
                            field = "entity.\"Priority\"";
                            break;
                        }
                    case "status":
                        {
                            field = "entity.\"Status\"";
                            break;
                        }
                    case "performer":
                        {
                            field = "ptup.\"UserId\"";
                            // Joining performers gives one row per performer, so a task with two
                            // performers appears twice and a task with none appears once with a
                            // null UserId.
                            join = "left join public.\"ProjectTaskUserPerformer\" ptup on ptup.\"TaskId\" = entity.\"Id\"";
                            break;
                        }
                }
                if (!string.IsNullOrEmpty(field))
                {
                    orderList.Add($"{field} {request.GroupOrderField}");
                }
            }
            
            if (!string.IsNullOrEmpty(request.SubGroupBy))
            {
                var field = string.Empty;
                switch (request.SubGroupBy)
                {
                    case "type":
                        {
                            field = "entity.\"TypeId\"";
                            break;
                        }
                    case "priority":
                        {
                            field = "entity.\"Priority\"";
                            break;
                        }
                    case "status":
                        {
                            field = "entity.\"Status\"";
                            break;
                        }
                    case "performer":
                        {
                            field = "ptup.\"UserId\"";
                            join = "left join public.\"ProjectTaskUserPerformer\" ptup on ptup.\"TaskId\" = entity.\"Id\"";
                            break;
                        }
                }
                if (!string.IsNullOrEmpty(field))
                {
                    orderList.Add($"{field} {request.SubGroupField}");
                }
            }

            if (!string.IsNullOrEmpty(request.SortBy))
            {
                var field = string.Empty;
                switch (request.SortBy)
                {
                    case "type":
                        {
                            field = "entity.\"TypeId\"";
                            break;
                        }
                    case "priority":
                        {
                            field = "entity.\"Priority\"";
                            break;
                        }
                    case "tag":
                        {
                            field = "ptl.\"LabelId\"";
                            // The tag join likewise repeats a task once for each label it has.
                            join = $"{join} left join public.\"ProjectTaskLabelLinks\" ptl on ptl.\"EntityId\" = entity.\"Id\" and ptl.\"EntityType\" = {(int)EntityTypes.ProjectTask}";
                            break;
                        }
                    case "performer":
                        {
                            field = "ptup.\"UserId\"";
                            join = "left join public.\"ProjectTaskUserPerformer\" ptup on ptup.\"TaskId\" = entity.\"Id\"";
                            break;
                        }
                }
                if (!string.IsNullOrEmpty(field))
                {
                    orderList.Add($"{field} {request.SortOrderField}");
                }
            }
            
            // This fixed tail orders by project, order and Id, after any requested terms.
            orderList.Add("entity.\"ProjectId\", entity.\"Order\" EVBERA,  entity.\"Id\" EVBERA ");

            var query1 = Select;
            // The replacement needs Select's exact column text; if that text changes, the
            // description stays in the result.
            if (!request.IncludeDescription)//отключить выгрузку Description, он очень много весит
                query1 = query1.Replace(",entity.\"Description\"", "");
            //вместо использования HasChildren в обычном запросе
            //позволяет включить запрос HasChildren как подзапрос 
            if (request.IncludeHasChildrenExecute.GetValueOrDefault())
            {
                // The subquery copies the request's conditions with entity. renamed to c., so a
                // child counts only if it passes the same filters. WHERE TRUE gives the trailing
                // AND a clause to attach to when there are no conditions.
                var hasChildsSubQuery =
                    " EXISTS (SELECT 1 FROM public.\"ProjectTasks\" c  "+(string.IsNullOrWhiteSpace(where) ? " WHERE TRUE" : where.Replace("entity.","c.")) +" AND c.\"ParentId\" = entity.\"Id\") AS \"HasChildren\" ";
                query1 = query1.Replace("entity.\"HasChildren\"", hasChildsSubQuery);
            }
            // Size and Offset go into the SQL only when above zero. For example, Size 20 and
            // Offset 40 give the third page of 20.
            var query2 = request.Size > 0 ? $" LIMIT({request.Size}) " : string.Empty;
            var query3 = request.Offset > 0 ? $" OFFSET {request.Offset} " : string.Empty;
            // The pieces are joined in the fixed SQL order: select, joins, WHERE, ORDER BY, LIMIT,
            // OFFSET. The parameters come from GetCondition.
            query = $"{query1} {join} {where} {SqlHelper.GetOrder(orderList)} {query2} {query3}";
            return p;
        }
        
        public List<ProjectCounters> GetCounters(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var p = new DynamicParameters();
            var condition = GetCondition(request, out p);
            var where = SqlHelper.GetWhere(condition, " AND ");
            // Returns one row per sprint of the filtered tasks. TotalCount counts all of them, and
            // PerformerCount counts those where the user is a performer, because entity2 is null
            // otherwise. ReadCount counts the tasks among those that the user has read, because
            // the read join hangs off entity2.
            var query = "SELECT entity.\"SprintId\" as Id, Count(*) as TotalCount, Count(ur.\"Id\") as" +
                        " ReadCount, Count(entity2.\"Id\") as PerformerCount " + " FROM public.\"ProjectTasks\"" +
                        " entity " +
                        " LEFT JOIN public.\"ProjectTasks\"" +
                        " entity2 " +
                        " ON entity2.\"Id\" = entity.\"Id\" AND" +
                        " EXISTS (SELECT ptup.\"TaskId\" " +
                        "FROM public.\"ProjectTaskUserPerformer\" ptup " +
                        "WHERE  ptup.\"TaskId\"= entity2.\"Id\" AND ptup.\"UserId\"= :userId LIMIT 1) " +
                        $" LEFT JOIN public.\"UserReads\" ur " +
                        " ON ur.\"EntityId\" = entity2.\"Id\"" +
                        $" AND ur.\"Type\" = {(int)EntityTypes.ProjectTask}" +
                        $" AND" +
                        $" ur.\"UserId\" = :userId" +
                        $" " + where + " GROUP BY entity.\"SprintId\"";

            using (var connection = GetConnection())
            {
                return connection.Query<ProjectCounters>(query, p).ToList();
            }
        }

        private static List<string> GetCondition(GetProjectTaskRequest request, out DynamicParameters p)
        {
            var condition = new List<string>();

            p = new DynamicParameters();
            // Each filter is added only when present, and all of them are later joined with AND.
            // Id lists are written into the SQL as joined numbers.
            if (request.Ids.FastAny())
                condition.Add("entity.\"Id\" IN (" + string.Join(",", request.Ids) + ")");
            // A project id matches both tasks of that project and tasks whose RootProjectId equals
            // it.
            if (request.ProjectIds.FastAny())
                condition.Add($"(entity.\"ProjectId\" IN ({string.Join(",", request.ProjectIds)}) OR entity.\"RootProjectId\" IN ({string.Join(",", request.ProjectIds)}))");
            if (request.SprintIds.FastAny())
                condition.Add("entity.\"SprintId\" IN (" +
                              string.Join(",", request.SprintIds) + ")");
            // A ParentId filter takes precedence and is bound as a parameter. Otherwise,
            // ExcludeSubItems limits the result to top-level tasks.
            if (request.ParentId.HasValue)
            {
                condition.Add("entity.\"ParentId\"=:parentId");
                p.Add(":parentId", request.ParentId.Value);
            }
            else if (request.Exclude.HasFlag(ItemsExcludeFilter.ExcludeSubItems))
            {
                condition.Add("entity.\"ParentId\" IS NULL");
            }
            if (request.AuthorIds.FastAny())
                condition.Add("entity.\"AuthorId\" IN (" +
                              string.Join(",", request.AuthorIds) + ")");
            if (request.TypeIds.FastAny())
                condition.Add("entity.\"TypeId\" IN (" +
                              string.Join(",", request.TypeIds) + ")");
            if (request.Priorities.FastAny())
                condition.Add("entity.\"Priority\" IN (" +
                              string.Join(",", request.Priorities) + ")");
            if (request.Statuses.FastAny())
                condition.Add("entity.\"Status\" IN (" +
                              string.Join(",", request.Statuses.Select(x => x)) + ")");
            // With no explicit States, only Opened tasks are kept unless NotCheckState switches
            // that filter off.
            if (request.States.FastAny())
                condition.Add("entity.\"State\" IN(" + string.Join(",", request.States.Select(x => (int)x)) + ")");
            else
            {
                if (!request.NotCheckState)
                {
                    p.Add(":State", ProjectState.Opened);
                    condition.Add("entity.\"State\" =:State");
                }
            }
            // Each date filter keeps tasks on or after the given value; EndDate is a lower bound
            // too.
            if (request.StartDate.HasValue)
            {
                p.Add(":StartDate", request.StartDate);
                condition.Add("entity.\"StartDate\">=:StartDate");
            }
            if (request.EndDate.HasValue)
            {
                p.Add(":EndDate", request.EndDate);
                condition.Add("entity.\"EndDate\">=:EndDate");
            }
            if (request.DueDate.HasValue)
            {
                p.Add(":DueDate", request.DueDate);
                condition.Add("entity.\"DueDate\">=:DueDate");
            }
            if (request.Updated.HasValue)
            {
                p.Add(":Updated", request.Updated);
                condition.Add("entity.\"Updated\">=:Updated");
            }
            FillFilterConditions(request, condition);
            
            // Label ids are deduplicated and passed as an array. Without MatchAllLabels, a task
            // with any of them matches; with it, the task needs all of them. For example, labels
            // [3,5,5] become [3,5] with LabelCount 2, and a task linked only to 3 is dropped.
            if (request.LabelIds.FastAny()) 
            {
                p.Add(":TaskEntityType",EntityTypes.ProjectTask);
                var labelIdsFiltered = request.LabelIds.Distinct().ToList();
                p.Add(":LabelIds",labelIdsFiltered);
                var labelsQuery = @"SELECT ptll.""EntityId"" FROM public.""ProjectTaskLabelLinks"" ptll WHERE ptll.""EntityType"" = :TaskEntityType AND ptll.""LabelId"" IN (SELECT unnest(:LabelIds))";
                if (request.MatchAllLabels)
                {
                    p.Add(":LabelCount", labelIdsFiltered.Count);
                    labelsQuery += @" GROUP BY ptll.""EntityId"" HAVING COUNT(DISTINCT ptll.""LabelId"") = :LabelCount";
                }
                condition.Add(@"entity.""Id"" IN (" + labelsQuery + ")");
            }

            // With NotAssigned also set, tasks with no performer rows and no performer role match
            // as well, alongside tasks assigned to any listed user.
            if (request.PerformerIds.FastAny())
            {
                var notAssigned = request.NotAssigned ? "(NOT exists (SELECT 1 FROM public.\"ProjectTaskUserPerformer\" ptup WHERE ptup.\"TaskId\" = entity.\"Id\") AND entity.\"PerformerRoleId\" IS NULL)  OR " : "";
                condition.Add("(" + notAssigned + 
                              "entity.\"Id\" IN " +
                              "(SELECT ptup.\"TaskId\" FROM public.\"ProjectTaskUserPerformer\" ptup " +
                              "WHERE ptup.\"UserId\" IN(SELECT unnest(:PerformerIds))))");
                p.Add(":PerformerIds", request.PerformerIds);
            }
            else if (request.NotAssigned)
            {
                // NotAssigned alone keeps only tasks with no performer rows and no performer role.
                condition.Add("NOT exists (SELECT 1 FROM public.\"ProjectTaskUserPerformer\" ptup WHERE ptup.\"TaskId\" = entity.\"Id\") AND entity.\"PerformerRoleId\" IS NULL");
            }

            if (!string.IsNullOrWhiteSpace(request.Like))
            {
                // The search text is wrapped in % and matched case-insensitively against the
                // title, description and key.
                p.Add(":like", "%" + request.Like + "%");
                condition.Add(
                    "(entity.\"Title\" ILIKE :like OR entity.\"Description\" ILIKE :like OR entity.\"Key\" ILIKE :like)");
            }
            // userId is always bound because Select's read join and GetCounters use it; -1 is
            // bound when there is no user.
            if (request.User is not null)
                p.Add(":userId", request.User.Id);
            else
                p.Add(":userId", -1);

            // Tags filter like the any-label case, through an array parameter.
            if (request.Tags.FastAny())
            {
                condition.Add("entity.\"Id\" IN (select ptll.\"EntityId\" from public.\"ProjectTaskLabelLinks\" ptll where ptll.\"EntityType\" = "+(int)EntityTypes.ProjectTask+" and ptll.\"LabelId\" in (SELECT unnest(:Tags)))");
                p.Add(":Tags", request.Tags);
            }
            
            // Only when IncludeClosed equals false are tasks excluded whose status row has Type 5
            // and is not deleted.
            if(request.IncludeClosed == false)
                condition.Add("NOT EXISTS (SELECT 1 FROM public.\"ProjectStatuses\" ps WHERE ps.\"Id\" = entity.\"Status\" AND ps.\"Type\" = 5 " +
                                " AND ps.\"IsDeleted\" = false )");

            return condition;
        }
        
        private static void FillFilterConditions(GetProjectTaskRequest request, List<string> condition)
        {
            if (request.Filters.FastAny())
            {
                foreach (var additionalTaskFilter in request.Filters)
                {
                    // The field name goes through ToLowerInvariantLocal and is compared with the
                    // lowercase names below. A name that matches none adds no condition.
                    switch (additionalTaskFilter.FieldName.ToLowerInvariantLocal())
                    {
                        case "id":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Id"""));
                            break;
                        }
                        case "typeid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""TypeId"""));
                            break;
                        }
                        case "authorid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""AuthorId"""));
                            break;
                        }
                        case "parentid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""ParentId"""));
                            break;
                        }
                        case "priority":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Priority"""));
                            break;
                        }
                        case "order":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Order"""));
                            break;
                        }
                        case "status":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Status"""));
                            break;
                        }
                        case "state":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""State"""));
                            break;
                        }
                        case "key":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Key"""));
                            break;
                        }
                        case "title":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Title"""));
                            break;
                        }
                        case "description":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Description"""));
                            break;
                        }
                        case "sprintid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""SprintId"""));
                            break;
                        }
                        case "projectid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""ProjectId"""));
                            break;
                        }
                        case "timestamp":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Timestamp"""));
                            break;
                        }
                        case "updated":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Updated"""));
                            break;
                        }
                        case "startdate":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""StartDate"""));
                            break;
                        }
                        case "enddate":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""EndDate"""));
                            break;
                        }
                        case "duedate":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""DueDate"""));
                            break;
                        }
                        case "estimated":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""Estimated"""));
                            break;
                        }
                        case "timeleft":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""TimeLeft"""));
                            break;
                        }
                        case "timespent":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""TimeSpent"""));
                            break;
                        }
                        case "haslinks":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""HasLinks"""));
                            break;
                        }
                        case "hasattributes":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""HasAttributes"""));
                            break;
                        }
                        case "hasattachments":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""HasAttachments"""));
                            break;
                        }
                        case "haschildren":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""HasChildren"""));
                            break;
                        }
                        // readid filters on the ur alias, so it applies only in queries that join
                        // UserReads under that name.
                        case "readid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"ur.""Id"""));
                            break;
                        }
                        case "deleteuserid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""DeleteUserId"""));
                            break;
                        }
                        
                        case "performerid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""PerformerId"""));
                            break;
                        }
                        
                        case "performerroleid":
                        {
                            condition.Add(GetFieldCondition(additionalTaskFilter, @"entity.""PerformerRoleId"""));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one comparison, with the filter's Value written into the SQL text as it stands.
        /// For example, Great on entity."Priority" with Value 2 gives entity."Priority"&gt;2.
        /// </summary>
        private static string GetFieldCondition(AdditionalTaskFilter additionalTaskFilter, string field)
        {
            string condition;
            switch (additionalTaskFilter.Compare)
            {
                case TaskFilterCompare.Equal:
                    condition = $"{field}={additionalTaskFilter.Value}";
                    break;
                // Null matches both SQL NULL and the empty string.
                case TaskFilterCompare.Null:
                    condition = $"({field} IS NULL OR {field}='')";
                    break;
                case TaskFilterCompare.NotNull:
                    condition = $"({field} IS NOT NULL OR {field}<>'')";
                    break;
                case TaskFilterCompare.Great:
                    condition = $"{field}>{additionalTaskFilter.Value}";
                    break;
                case TaskFilterCompare.Less:
                    condition = $"{field}<{additionalTaskFilter.Value}";
                    break;
                case TaskFilterCompare.GreatEqual:
                    condition = $"{field}>={additionalTaskFilter.Value}";
                    break;
                case TaskFilterCompare.LessEqual:
                    condition = $"{field}<={additionalTaskFilter.Value}";
                    break;
                case TaskFilterCompare.NoEquals:
                    condition = $"{field}<>{additionalTaskFilter.Value}";
                    break;
                // An unknown comparison yields an empty string.
                default:
                    condition = string.Empty;
                    break;
            }

            return condition;
        }

        public ProjectTask GetById(long id, User user)
        {
            var condition = new List<string> {"entity.\"Id\"=:id"};
            var where = SqlHelper.GetWhere(condition, " AND ");

            var query = Select + " " + where;
            // -1 is bound as userId when there is no user. No state filter applies, so deleted
            // tasks are returned too, and the result is null when no task has the id.
            var param = new
            {
                id,
                userId = user?.Id ?? -1
            };
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTask>(query, param).FirstOrDefault();
            }
        }

        public List<ProjectTask> GetByIds(ICollection<long> ids, User user)
        {
            // An empty id set returns an empty list without a query. As in GetById, no state
            // filter applies.
            if (!ids.FastAny())
                return new List<ProjectTask>(0);
            var condition = new List<string>();

            condition.Add("entity.\"Id\" IN (" + string.Join(",", ids) + ")");

            var where = SqlHelper.GetWhere(condition, " AND ");

            var query = Select + " " + where;

            var param = new
            {
                userId = user?.Id ?? -1
            };

            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTask>(
                    query, param).ToList();
            }
        }

        public List<long> GetProjectIdsByIds(ICollection<long> ids)
        {
            if (!ids.FastAny())
                return new List<long>(0);
            var condition = new List<string>();

            var idsString = string.Join(",", ids);
            condition.Add("entity.\"Id\" IN (" + idsString + ")");

            var where = SqlHelper.GetWhere(condition, " AND ");

            // Returns the distinct project ids of the given tasks.
            var query = "SELECT DISTINCT entity.\"ProjectId\" FROM public.\"ProjectTasks\" entity " + where;

            using (var connection = GetConnection())
            {
                return connection.Query<long>(
                    query,
                    null,
                    null,
                    true
                ).ToList();
            }
        }

        public void UpdateOrder(UpdateOrderRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var list = new List<string>();
            var set = new List<string>();
            var p = new DynamicParameters();
            p.Add("id", request.Id);
            p.Add("newOrder", request.NewOrder);
            p.Add("newParentId", request.NewParentId);
            p.Add("parentId", request.ParentId);

            if (request.State != null)
            {
                p.Add("newState", request.State);
                list.Add(
                    "UPDATE public.\"ProjectTasks\" SET \"Order\"=\"Order\"+1 WHERE \"ParentId\"=@newParentId AND \"Order\">=@newOrder;");
            }

            set.Add("\"Order\"=@newOrder");

            // Makes room at NewOrder under the new parent, or among top-level tasks when it is
            // null, by moving later siblings down one place. For example, with no State, siblings
            // at 1, 2 and 3 with NewOrder 2 become 1, 3 and 4, and the task takes 2; the gap at
            // its old place is not closed.
            if (request.NewParentId is not null)
                list.Add(
                    $"UPDATE public.\"ProjectTasks\" SET \"Order\"=\"Order\"+1 WHERE \"ParentId\"= {request.NewParentId.Value} AND \"Order\">=@newOrder;");
            else
                list.Add(
                    "UPDATE public.\"ProjectTasks\" SET \"Order\"=\"Order\"+1 WHERE \"ParentId\" is null AND \"Order\">=@newOrder;");
            // ParentId is written only when it changes; comparing two nullable values treats null
            // and null as equal.
            if (request.NewParentId != request.ParentId) //parentId != newparentid 
                set.Add("\"ParentId\"=@newParentId");
            if (request.State != null)
                set.Add("\"State\"=@newState");
            list.Add($"UPDATE public.\"ProjectTasks\" SET {string.Join(" , ", set)} WHERE \"Id\"=@id;");

            // All statements go as one batch with the shifts first, so any shift of the moved task
            // itself is overwritten by the final update.
            var sql = string.Join(" ", list);
            using (var connection = GetConnection())
            {
                connection.Execute(sql, p);
            }
        }

        public long GetNextOrder(long projectId)
        {
            var sql = "" +
                      "SELECT MAX(\"Order\") " +
                      "FROM public.\"ProjectTasks\" " +
                      $"  WHERE  \"ProjectId\"={projectId}; ";
            using (var connection = GetConnection())
            {
                // With no tasks, MAX is NULL, which Dapper reads as 0 for a long, so the first
                // order is 1.
                return connection.ExecuteScalar<long>(sql) + 1;
            }
        }

        public ProjectTask GetByKey(string key, User user)
        {
            var condition = new List<string> {"entity.\"Key\"=:key"};
            var where = SqlHelper.GetWhere(condition, " AND ");

            var query = Select + " " + where;
            var param = new
            {
                key,
                userId = user?.Id ?? -1
            };
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTask>(
                    query, param).FirstOrDefault();
            }
        }

        public void Delete(ICollection<long> ids)
        {
            // Only the task rows are removed; links, performers and the parents' HasChildren are
            // not touched here.
            if (!ids.FastAny()) return;
            var condition = new List<string> {$"\"Id\" IN(" + string.Join(",", ids) + ")"};
            var where = SqlHelper.GetWhere(condition, " AND ");
            //какие таски удаляем
            var delete2 = "DELETE FROM public." +
                                      "\"ProjectTasks\"" +
                                      " " + where;
            using (var connection = GetConnection())
            {
                connection.Execute(delete2);
            }
        }

        public void DeleteByProjectId(long id)
        {
            // The same condition removes the project's tasks and then its links.
            var condition = new List<string> {$"\"ProjectId\"={id}"};
            var where = SqlHelper.GetWhere(condition, " AND ");
            var delete1 = "DELETE FROM public." +
                                      "\"ProjectTasks\"" +
                                      $" {where};";
            var delete2 = "DELETE FROM public." +
                                      "\"ProjectTaskLinks\"" +
                                      $" {where};";
            //exec delete1+delete2 sql
            using (var connection = GetConnection())
            {
                connection.Execute(delete1 + delete2);
            }
        }

        public List<ProjectTaskType> GetTypes(long projectId)
        {
            var condition = new List<string>();
            // Returns the project's own types plus the shared ones with no ProjectId, joined with
            // OR. A projectId of zero or below gives only the shared types, and deleted types are
            // included.
            if (projectId > 0)
                condition.Add($"\"ProjectId\"={projectId}");
            condition.Add($"\"ProjectId\" IS NULL");

            var where = SqlHelper.GetWhere(condition, " OR ") ?? "";
            var sql = SelectTypes + " " + where;

            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTaskType>(sql, null, null, true)
                    .ToList();
            }
        }

        public List<ProjectTaskType> GetTypes(ProjectIdsRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            // An IsDeleted of true adds no filter, so deleted types come back as well; false adds
            // IsDeleted = False. Shared types are always included, and project types only when Ids
            // are given.
            var condition = $@"(""ProjectId"" IS NULL {(request.Ids.FastAny() ? @" OR ""ProjectId"" IN(SELECT unnest(:projectIds))" : string.Empty)}) {(request.IsDeleted ? string.Empty : $@" AND ""IsDeleted"" = {request.IsDeleted}")} ";
            var sql = SelectDistinctTypes + " WHERE " + condition + " ;";
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTaskType>(sql, new { projectIds = request.Ids.ToArray() }, null, true)
                                 .ToList();
            }
        }

        /// <summary>
        /// Получить список типов задач только по переданным ID
        /// </summary>
        public List<ProjectTaskType> GetTypesByIds(ProjectIdsRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            // Returns only the listed ids, without the shared types; the IsDeleted flag works as
            // in GetTypes.
            if (!request.Ids.FastAny())
                return new List<ProjectTaskType>(0);
            var ids = string.Join(",", request.Ids);
            var sql = $@"{SelectTypes} WHERE ""Id"" IN({ids}) {(request.IsDeleted ? string.Empty : $@" AND ""IsDeleted"" = {request.IsDeleted}")} ;";
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTaskType>(sql, null, null, true)
                    .ToList();
            }
        }

        public void DeleteTypes(ICollection<long> ids)
        {
            if (!ids.FastAny()) return;
            // Types are only marked deleted, so tasks keep their TypeId.
            var inIds = string.Join(",", ids);
            //только становим заглушку
            var update2 = "UPDATE public." +
                                      "\"ProjectTaskTypes\" SET \"IsDeleted\" = true WHERE \"Id\" IN(" + inIds + ");";

            using (var connection = GetConnection())
            {
                connection.Execute(update2);
            }
        }

        public ProjectTaskLink SaveLink(ProjectTaskLink item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));
            var parameters = new
            {
                item.Id,
                item.FromId,
                Type = (int)item.Type,
                item.ToId,
                item.ProjectId,
            };
            using (var connection = GetConnection())
            {
                // An Id of zero inserts the link; otherwise the existing link row is updated.
                if (item.Id == 0)
                {
                    // One statement inserts the link and, only when a row was actually inserted,
                    // sets HasLinks on both ends where it was not yet true. A duplicate with the
                    // same from, to, project and type inserts nothing, the final select returns no
                    // row, and the Id is read as 0.
                    const string sql = "WITH inserted AS (" +
                                       "   INSERT INTO public.\"ProjectTaskLinks\"(\"ToId\", \"FromId\", \"ProjectId\", \"Type\")" +
                                       "   SELECT :ToId, :FromId, :ProjectId, :Type" +
                                       "   ON CONFLICT (\"FromId\", \"ToId\", \"ProjectId\", \"Type\") DO NOTHING" +
                                       "   RETURNING \"Id\", \"FromId\", \"ToId\"" +
                                       " ), updated AS (UPDATE public.\"ProjectTasks\" SET \"HasLinks\" = true WHERE \"Id\" IN (SELECT \"FromId\" FROM inserted UNION SELECT \"ToId\" FROM inserted)" +
                                       "   AND (\"HasLinks\" = false OR \"HasLinks\" IS NULL))" +
                                       " SELECT \"Id\" FROM inserted;";

                    item.Id = connection.ExecuteScalar<long>(sql, parameters);
                }
                else
                {
                    const string sql = "UPDATE public." +
                                       "\"ProjectTaskLinks\"" +
                                       " SET \"ToId\" = :ToId, \"FromId\" = :FromId, \"Type\" = :Type, \"ProjectId\" = :ProjectId" +
                                       " WHERE \"Id\" = :Id RETURNING \"FromId\", \"ToId\";";

                    // QueryFirst throws when no link has this Id. The pair is the row's FromId and
                    // ToId as RETURNING gives them.
                    var oldLinks = connection.QueryFirst<(long fromId, long toId)>(sql, parameters);

                    if (oldLinks.fromId != 0 || oldLinks.toId != 0)
                    {
                        // HasLinks is recomputed from the links table for every id here; Distinct
                        // stops an id from being repeated.
                        var ids = new long[] { oldLinks.fromId, oldLinks.toId, item.FromId, item.ToId }
                                  .Distinct()
                                  .ToArray();

                        const string syncSql = "UPDATE public.\"ProjectTasks\" t SET \"HasLinks\" = (" +
                                               "    EXISTS (SELECT 1 FROM public.\"ProjectTaskLinks\" l WHERE l.\"FromId\" = t.\"Id\")" +
                                               "     OR " +
                                               "    EXISTS (SELECT 1 FROM public.\"ProjectTaskLinks\" l WHERE l.\"ToId\" = t.\"Id\")" +
                                               " ) WHERE t.\"Id\" = ANY(:TaskIds);";

                        connection.Execute(syncSql, new { TaskIds = ids });
                    }
                }
            }

            return item;
        }

        public List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, IEnumerable<ProjectState> states = null)
        {
            // When no states are given, a link is kept only if both of its ends are Opened,
            // Archived or Closed.
            if (!states.FastAny())
            {
                states = new List<ProjectState>()
                {
                    ProjectState.Opened,
                    ProjectState.Archived,
                    ProjectState.Closed
                };
            }

            //отфильтровывает ProjectTaskLinks с zombie status
            var sql =
                "SELECT l.\"Id\", l.\"ToId\", l.\"FromId\", l.\"ProjectId\", l.\"Type\" " +
                "FROM public.\"ProjectTaskLinks\" l " +
                "JOIN public.\"ProjectTasks\" " +
                "pt_from ON l.\"FromId\" = pt_from.\"Id\" " +
                "JOIN public.\"ProjectTasks\" " +
                "pt_to ON l.\"ToId\" = pt_to.\"Id\" " +
                "WHERE (l.\"FromId\" IN (SELECT unnest(:taskIds)) OR " +
                "l.\"ToId\" IN (SELECT unnest(:taskIds))) AND " +
                "pt_from.\"State\" IN (SELECT unnest(:taskStates)) AND " +
                "pt_to.\"State\" IN (SELECT unnest(:taskStates)); ";

            // A link is returned when either end is in taskIds; the states are sent as ints.
            var p = new
            {
                taskIds,
                taskStates = states.Select(x => (int)x).ToList()
            };
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTaskLink>(sql, p, null, true)
                    .ToList();
            }
        }

        public ProjectTaskLink GetLinkById(long id)
        {
            var sql =
                "SELECT \"Id\",\"ToId\",\"FromId\",\"ProjectId\",\"Type\" " +
                "FROM public." + "\"ProjectTaskLinks\"  " + $" WHERE \"Id\"={id}";

            using (var connection = GetConnection())
            {
                // The result is null when no link has the id.
                return connection.Query<ProjectTaskLink>(sql, null, null, true)
                    .FirstOrDefault();
            }
        }

        public void DeleteLink(ICollection<long> ids)
        {
            if (!ids.FastAny())
                return;
            var inIds = string.Join(",", ids);
            // All statements in a WITH share one snapshot, so the final update still sees the rows
            // being deleted. Excluding the deleted ids is what lets HasLinks turn false for a task
            // whose last link is removed.
            var sql = $"" +

                      $" WITH deleted AS (" +
                      $" DELETE FROM public.\"ProjectTaskLinks\" " +
                      $" WHERE \"Id\" IN({inIds}) " +
                      $" RETURNING \"Id\", \"FromId\", \"ToId\"), " +

                      $" affected AS (" +
                      $" SELECT \"FromId\" AS \"TaskId\" FROM deleted " +
                      $" UNION " +
                      $" SELECT \"ToId\" AS \"TaskId\" FROM deleted)"
                      +
                      $"UPDATE public.\"ProjectTasks\" t SET \"HasLinks\" = EXISTS ( " +
                      $"    SELECT 1 FROM public.\"ProjectTaskLinks\" l " +
                      $"    WHERE (l.\"FromId\" = t.\"Id\" OR l.\"ToId\" = t.\"Id\") " +
                      $"      AND l.\"Id\" NOT IN (SELECT \"Id\" FROM deleted) " +
                      $") FROM affected a WHERE t.\"Id\" = a.\"TaskId\";";

            using (var connection = GetConnection())
            {
                connection.Execute(sql);
            }
        }

        public void DeleteLinks(long projectId)
        {
            // HasLinks on the tasks is not recomputed here.
            var sql = $"DELETE FROM public.\"ProjectTaskLinks\" WHERE \"ProjectId\"={projectId}";

            using (var connection = GetConnection())
            {
                connection.Execute(sql);
            }
        }

        public void DeleteLinkByTaskIds(ICollection<long> ids)
        {
            if (!ids.FastAny())
                return;
            var inIds = string.Join(",", ids);
            // The same snapshot rule applies here. Links touching any listed task are excluded in
            // the EXISTS, so an affected task keeps HasLinks true only through links between other
            // tasks.
            var delete2 = $"" +
                          $"WITH deleted_links AS (" +
                          $"DELETE FROM public.\"ProjectTaskLinks\" " +
                          $" WHERE \"FromId\" IN({inIds}) OR \"ToId\" IN({inIds}) " +
                          $" RETURNING \"FromId\", \"ToId\" ), " +

                          $" affected_tasks AS (" +
                          $"SELECT \"FromId\" AS \"TaskId\" FROM deleted_links " +
                          $" UNION " +
                          $" SELECT \"ToId\" AS \"TaskId\" FROM deleted_links) " +

                          $"UPDATE public.\"ProjectTasks\" t " +
                          $" SET \"HasLinks\" = EXISTS (" +
                          $"SELECT 1 FROM public.\"ProjectTaskLinks\" l " +
                          $" WHERE (l.\"FromId\" = t.\"Id\" OR l.\"ToId\" = t.\"Id\") " +
                          $" AND l.\"FromId\" NOT IN({inIds}) AND l.\"ToId\" NOT IN({inIds})) " +
                          $" FROM affected_tasks a WHERE t.\"Id\" = a.\"TaskId\" ";
            using (var connection = GetConnection())
            {
                connection.Execute(delete2);
            }
        }
        
        public List<ProjectTaskType> Save(List<ProjectTaskType> items)
        {
            // A null list gives null, and an empty list comes back as it is. Each item opens its
            // own connection.
            if (items == null)
                return null;
            if (!items.FastAny())
                return items;
            foreach (var item in items)
            {
                var args = new
                {
                    item.Id,
                    item.Name,
                    item.ProjectId,
                    item.Color,
                    item.Icon,
                    item.IconId,
                    item.ImageId,
                    Type = (int)item.Type,
                    item.Order,
                    item.PatternId,
                };
                using (var connection = GetConnection())
                {
                    // An Id of zero inserts the type and takes the new Id.
                    if (item.Id == 0)
                    {
                        const string sql = "INSERT INTO public." +
                                           "\"ProjectTaskTypes\"" +
                                           "(\"PatternId\",\"Order\",\"Name\", \"Color\", \"IconId\"," +
                                           "\"Icon\",\"ImageId\", " +
                                           "\"ProjectId\",\"Type\") SELECT :PatternId,:Order," +
                                           ":Name, :Color, " +
                                           ":IconId,:Icon,:ImageId, " +
                                           ":ProjectId,:Type RETURNING \"Id\";";

                        item.Id = connection.ExecuteScalar<long>(sql, args);
                    }
                    else
                    {
                        // The update touches only project types, so a shared type with a null
                        // ProjectId is left unchanged; IsDeleted is never written here.
                        const string sql = "UPDATE public." +
                                           "\"ProjectTaskTypes\"" +
                                           " SET  \"PatternId\"=:PatternId" +
                                           ",\"Order\"=:Order" +
                                           ",\"IconId\"=:IconId" +
                                           ",\"Name\"=:Name, \"Color\"=:Color, \"Icon\"=:Icon" +
                                           ",\"ImageId\"=:ImageId, " +
                                           "\"ProjectId\"=:ProjectId,\"Type\"=:Type " +
                                           " WHERE \"Id\"=:Id " +
                                           " AND \"ProjectId\" is not null";

                        connection.Execute(sql, args);
                    }
                }
            }

            return items;
        }

        public void SavePerformers(List<ProjectTaskUserPerformer> items)
        {
            if (items == null)
                return;
            if (!items.FastAny())
                return;
            foreach (var item in items)
            {
                // Each item is saved in its own call and connection.
                SavePerformersByIds(item.TaskId, item.ProjectId, item.UserId, item.RootProjectId);
            }
        }

        public ProjectTaskUserPerformer SavePerformersByIds(long taskId, long projectId, long userId, long? rootProjectId)
        {
            // A zero user id or task id throws ArgumentNullException.
            if (userId == 0)
                throw new ArgumentNullException(nameof(userId));
            if (taskId == 0)
                throw new ArgumentNullException(nameof(taskId));

            var item = new ProjectTaskUserPerformer
            {
                UserId = userId,
                ProjectId = projectId,
                TaskId = taskId,
                RootProjectId = rootProjectId
            };

            using var connection = GetConnection();

            // The performer row is inserted only when that user is not yet on the task, so a
            // repeat adds nothing; the task's Updated is stamped either way. The item also serves
            // as the parameter object.
            const string sql = "INSERT INTO public." +
                               "\"ProjectTaskUserPerformer\" (\"UserId\",\"TaskId\",\"ProjectId\", \"RootProjectId\") SELECT :UserId, :TaskId,:ProjectId, :RootProjectId WHERE " +
                               "NOT EXISTS (SELECT ra.\"UserId\" FROM public." +
                               "\"ProjectTaskUserPerformer\"" +
                               " ra where ra.\"TaskId\" = " +
                               ":TaskId AND ra.\"UserId\" = :UserId LIMIT 1);" +
                               "UPDATE public." +
                               "\"ProjectTasks\"" +
                               " SET \"Updated\"=now() WHERE \"Id\"=:TaskId;";

            connection.Execute(sql, item);

            return item;

        }

        public void DeletePerformer(long taskId, ICollection<long> ids = null)
        {
            string andString = string.Empty;
            // Without ids, every performer of the task is removed. The task's Updated is stamped
            // in the same batch.
            if (ids.FastAny())
                andString += " AND \"UserId\" IN (SELECT unnest(:ids) )";
            var sql = "DELETE FROM public." +
                      "\"ProjectTaskUserPerformer\"" +
                      " WHERE" +
                      " \"TaskId\" = :taskId " + andString + ";" +
                      "UPDATE public." +
                      "\"ProjectTasks\"" +
                      " SET \"Updated\"=now() WHERE \"Id\"=:taskId;";
            var param = new
            {
                taskId,
                ids
            };
            using (var connection = GetConnection())
            {
                connection.Execute(sql, param);
            }
        }

        public List<long> GetPerformersIdsByTaskId(long taskId)
        {
            var sql = "SELECT \"UserId\" " +
                      "FROM public." +
                      "\"ProjectTaskUserPerformer\"" +
                      $" ptup " +
                      " WHERE ptup.\"TaskId\"=:taskId ";
            var param = new
            {
                taskId
            };
            using (var connection = GetConnection())
            {
                return connection.Query<long>(sql, param, null, true).ToList();
            }
        }

        public List<ProjectTaskUserPerformer> GetPerformersByTaskId(long taskId)
        {
            return GetPerformersByTaskId(new List<long> { taskId });
        }

        public List<ProjectTaskUserPerformer> GetPerformersByTaskId(ICollection<long> taskIds)
        {
            // RootProjectId is not selected, so it stays at its default in the results.
            var sql = "SELECT ptup.\"UserId\", ptup.\"TaskId\" , ptup.\"ProjectId\" FROM public." +
                      "\"ProjectTaskUserPerformer\"" +
                      " ptup left join public.\"ProjectTasks\" pt on pt.\"Id\" = ptup.\"TaskId\"" +
                      $"" +
                      " WHERE ptup.\"TaskId\" IN (SELECT unnest(:taskIds)) ";

            var param = new
            {
                taskIds
            };
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectTaskUserPerformer>(sql, param, null, true).ToList();
            }
        }
        
        public async Task<List<ProjectTaskUserPerformer>> GetPerformersByTaskIdsAsync(ICollection<long> taskIds)
        {
            // An empty id set returns an empty list without opening a connection.
            if (!taskIds.FastAny())
                return new List<ProjectTaskUserPerformer>(0);
            var param = new{taskIds};
            using var connection = await GetConnectionAsync().ConfigureAwait(false);
            return (await connection.QueryAsync<ProjectTaskUserPerformer>(
                "SELECT \"UserId\", \"TaskId\", \"ProjectId\" FROM public.\"ProjectTaskUserPerformer\" WHERE \"TaskId\" = ANY(:taskIds)",
                param).ConfigureAwait(false)).ToList();
        }

        public async Task<List<ProjectTaskUserPerformer>> GetPerformersByProjectIdsAsync(ICollection<long> projectIds)
        {
            if (!projectIds.FastAny())
                return new List<ProjectTaskUserPerformer>(0);
            var param = new{projectIds};
            using var connection = await GetConnectionAsync().ConfigureAwait(false);
            // A performer row matches when either its ProjectId or its RootProjectId is among the
            // given ids.
            return (await connection.QueryAsync<ProjectTaskUserPerformer>(
                "SELECT \"UserId\", \"TaskId\", \"ProjectId\" FROM public.\"ProjectTaskUserPerformer\" WHERE \"ProjectId\" = ANY(:projectIds) or \"RootProjectId\" = ANY(:projectIds)",
                param).ConfigureAwait(false)).ToList();
        }
    }
}
