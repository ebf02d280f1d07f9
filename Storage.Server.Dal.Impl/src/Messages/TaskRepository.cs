/*
 * Persists user tasks in dbo.Tasks and their file links in dbo.TaskFiles. Save inserts or updates
 * a task depending on its Id. All the query methods build a list of WHERE conditions and a
 * parameter object, then pass them to GetData. GetData joins the conditions with AND and runs a
 * single SELECT, so adding a new filter only needs another condition string and a matching
 * parameter.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.UserTasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Storage.Server.Dal.Impl.Messages
{
	public sealed partial class TaskRepository : RepositoryBase, ITaskRepository
	{
		public TaskRepository()
			: base(ConstsRepositories.StorageServerConnection)
		{
		}

		public UserTask Save(UserTask item)
		{
			const string insertStr = @"INSERT INTO [dbo].[Tasks]
				   ([UserId],[ParentId],[OwnerId]
				   ,[Status],[Percent]
				   ,[Type],[Json]			   
				   )
			 SELECT 
				  @UserId,@ParentId,@OwnerId
				   ,@Status,@Percent
				   ,@Type,@Json;select @@identity;";

			// An update writes only Status and Percent. ParentId, Type, Json and the ids keep
			// their stored values.
			const string updateStr =
				@"UPDATE [dbo].[Tasks] SET [Status]=@Status,[Percent]=@Percent  WHERE [Id]=@Id";
			ArgumentNullException.ThrowIfNull(item, nameof(item));
			using (var conn = GetConnection())
			{
				// A task saved without an owner gets its UserId as owner. This changes the item
				// passed in before the insert or update.
				if (item.OwnerId==0)
				{
					item.OwnerId = item.UserId;
				}
				var parameters = new
				{
					item.Id,
					item.ParentId,
					item.OwnerId,

					Status = (int)item.Status,

					Type = (int)item.Type,

					item.UserId,

					item.Percent,
					item.Json,
				};
				// An Id of 0 means a new task, and the identity returned by select @@identity
				// becomes its Id.
				if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>(insertStr, parameters, commandType: CommandType.Text);
				}

				else
				{
					conn.Execute(updateStr, parameters, commandType: CommandType.Text);
				}

			}
			return item;
		}

		public void AddLink(TaskLinked item)
		{
			// A link is inserted only when the task has no TaskFiles row yet, so this method
			// records at most one file per task and ignores later calls for the same task.
			const string sql =
					@"INSERT INTO [dbo].[TaskFiles] ([TaskId],[FileId],[UserId])
					 SELECT @taskId,@fileId,@userId  WHERE (NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[TaskFiles] AS dd with(nolock) where dd.TaskId=@taskId)); ";
			ArgumentNullException.ThrowIfNull(item, nameof(item));

			using (var conn = GetConnection())
			{

				conn.ExecuteScalar<long>(sql, new
				{
					taskId = item.TaskId,
					fileId = item.FileId,
					userId = item.UserId,
				}, commandType: CommandType.Text);
			}
		}


		public List<TaskLinked> GetLinks(long id, long userId)
		{
			var param = new DynamicParameters();

			param.Add("@userId", userId);
			param.Add("@id", id);
			using (var conn = GetConnection())
			{
				// Returns only the links that belong to both the given task and the given user.
				return conn.Query<TaskLinked>(
						 @"SELECT [FileId],[OwnerId],[UserId],[TaskId] FROM [dbo].[TaskFiles] AS entity with(nolock)  WHERE entity.TaskId=@id  AND entity.[UserId]=@userId",
					 param, commandType: CommandType.Text).ToList();
			}

		}

		public List<UserTask> Get(long userId, UserTaskStatus status)
		{
			var p = new
			{
				UserId = userId,
				Status = (int)status,
			};
			// Each entry is one SQL predicate. GetData combines them with AND.
			var con = new List<string>
			{
				"[Status]=@Status",
				"[UserId]=@userId",
			};

			return GetData(con, p);
		}

		public List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type)
		{
			var p = new
			{
				UserId = userId,
				Status = (int)status,
				Type = (int)type
			};
			var con = new List<string>
			{
				"[Status]=@Status",
				"[UserId]=@userId",
				"[Type]=@type",
			};

			return GetData(con, p);
		}

		public List<UserTask> GetActive(long userId)
		{
			var p = new
			{
				UserId = userId,
			};
			var con = new List<string>();

			// The two status values are integer enum constants, so they are written straight into
			// the IN list instead of being passed as parameters. For example, the result is
			// "[Status] IN (x,y)" with the two enum numbers.
			var statuses = new List<int>() { (int)UserTaskStatus.InProgress, (int)UserTaskStatus.Waiting };
			con.Add("[Status] IN (" + string.Join(",", statuses) + ")");
			con.Add("[UserId]=@userId");
			return GetData(con, p);
		}

		public List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null)
		{
			// The parameter object always carries Type and parentId, even when they are null, but
			// the matching predicates are added only for non-null filters, so a null filter does
			// not restrict the result.
			var p = new
			{
				UserId = userId,
				Type = type != null ? (int?)type : null,
				parentId
			};

			var con = new List<string>
			{
				"[UserId]=@userId",
            };

			if (type != null) con.Add("[Type]=@type");
			if (parentId != null) con.Add("[ParentId] =@parentId");

			return GetData(con, p);
		}

		public ICollection<UserTask> GetTasksByParentId(long parentId)
		{
			var p = new
			{
				parentId,
			};
			var condition = new List<string>()
			{
				"[ParentId] = @parentId"
			};

			return GetData(condition, p);
		}

		public ICollection<UserTask> GetTasksByType(UserTaskType taskType)
		{
			// Dapper sends the enum value as its underlying integer when it binds the parameter.
			var p = new
			{
				taskType,
			};
			var condition = new List<string>()
			{
				"[Type] = @taskType"
			};

			return GetData(condition, p);
		}

		public UserTask Get(long userId, long id)
		{
			var p = new
			{
				UserId = userId,
				Id = (int)id,

			};
			var con = new List<string>
			{
				"[userId]=@userId",
				"[id]=@id"
			};

			// Returns null when the task does not exist or belongs to another user.
			return GetData(con, p).FirstOrDefault();
		}

		public UserTask Get(long id)
		{
			var p = new
			{
				Id = (int)id,

			};
			var con = new List<string>
			{
				"[id]=@id"
			};

			return GetData(con, p).FirstOrDefault();
		}

		private List<UserTask> GetData(List<string> condition, object o)
		{

			// The SELECT does not read OwnerId or Percent, so tasks returned by any query leave
			// those properties at their defaults.
			var sql = "SELECT [Id], [ParentId],[UserId]  ,[Status]  ,[Type],[Json] FROM [dbo].[Tasks] WITH(nolock) " + SqlHelper.GetWhere(condition, " AND ");
			using (var conn = GetConnection())
			{
				return conn.Query<UserTask>(sql, o, commandType: CommandType.Text).ToList();
			}
		}
	}
}
