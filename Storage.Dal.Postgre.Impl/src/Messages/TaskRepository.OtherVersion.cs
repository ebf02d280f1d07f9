/*
 * Reads and writes user task rows in the Tasks table and task-to-file links in TaskFiles through
 * Dapper, taking a connection from GetConnection in each call and disposing it. Most read methods
 * only collect SQL condition strings and an anonymous parameter object. They hand both to GetData,
 * which appends the conditions to one shared column list and maps each row to UserTask. The two
 * file lookups build their own join query instead. Save chooses insert or update by whether Id is
 * zero.
 */
using System.Data;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Messages;

public sealed class TaskRepository : RepositoryBase, ITaskRepository
{
    #region Methods

    /// <summary>
    /// This column list is shared by every GetData query, so UserTask properties are filled only
    /// from these eleven columns.
    /// </summary>
    private readonly string _select =
        "SELECT \"Id\", \"ParentId\"  ,\"UserId\"  ,\"OwnerId\" ,\"Status\"  ,\"Type\",\"Json\",\"DeviceUid\",\"Retry\",\"Percent\",\"Message\" FROM public.\"Tasks\"";

    public TaskRepository(IConnectionProvider connectionProvider) : base(connectionProvider
    , ConstsRepositories.StorageServerConnection)
    {
    }


    /// <summary>
    /// Создает или обновляет запись.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns></returns>
    public UserTask Save(UserTask item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        using var c = GetConnection();
        // A task saved without an owner is owned by its user, so owner-filtered reads such as
        // Get(userId, id) can still find it.
        if (item.OwnerId == default)
        {
            item.OwnerId = item.UserId;
        }

        // Enums are converted to ints, and one parameter object serves both the insert and the
        // update.
        var rar = new
        {
            item.Id,
            item.OwnerId,
            item.ParentId,
            Status = (int)item.Status,
            Type = (int)item.Type,
            item.UserId,
            item.Percent,
            item.Json,
            item.DeviceUid,
            item.Retry,
            item.Message,
        };

        // Id 0 marks a new row: the database assigns the id, RETURNING hands it back, and Save
        // writes it onto the same item it returns.
        if (item.Id == 0)
        {
            item.Id = c.ExecuteScalar<long>("INSERT INTO public.\"Tasks\"  (\"UserId\" ,\"ParentId\",\"OwnerId\" ,\"Status\",\"Percent\" ,\"Type\",\"Json\",\"DeviceUid\",\"Retry\",\"Message\" )  SELECT  :UserId ,:ParentId,:OwnerId,:Status,:Percent ,:Type ,:Json,:DeviceUid,:Retry, :Message RETURNING \"Id\";"
                , rar, commandType: CommandType.Text);
        }
        else
        {
            // Only Status, Percent, Json, Retry and Message change, while UserId, OwnerId,
            // ParentId, Type and DeviceUid keep their inserted values. An Id with no row updates
            // nothing and raises no error.
            c.Execute("UPDATE public.\"Tasks\" SET \"Status\"=:Status,\"Percent\"=:Percent, \"Json\"=:Json,\"Retry\"=:Retry,\"Message\"=:Message"
                + "   WHERE \"Id\"=:Id",
                rar,
                commandType: CommandType.Text);
        }


        return item;
    }

    public List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type)
    {
        var param = new { userId, Status = (int)status, type = (int)type };
        var c = new List<string>();

        c.Add("\"Status\"=:Status");
        c.Add("\"UserId\"=:userId");
        c.Add("\"Type\"=:type");

        return GetData(c, param);
    }

    public List<UserTask> Get(long userId, UserTaskStatus status)
    {
        var param = new { userId, Status = (int)status };
        var c = new List<string>();

        c.Add("\"Status\"=:Status");
        c.Add("\"UserId\"=:userId");

        return GetData(c, param);
    }

    public List<UserTask> GetActive(long userId)
    {
        var param = new { userId };
        var c = new List<string>();
        var list = new List<int>
           {
               (int)UserTaskStatus.Active,
               (int)UserTaskStatus.Waiting,
           };

        // The status values are joined into the SQL text as integer literals rather than passed as
        // parameters.
        c.Add("\"Status\" IN (" + string.Join(",", list) + ")");
        c.Add("\"UserId\"=:userId");

        return GetData(c, param);
    }

    public List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null)
    {
        // A null filter still travels as a parameter but adds no condition, so that filter matches
        // every value.
        var param = new { userId, type = (int?)type, parentId };
        var c = new List<string>();

        c.Add("\"UserId\"=:userId");
        if (type.HasValue) c.Add("\"Type\"=:type");

        if (parentId.HasValue)
        {
            c.Add("\"ParentId\" =:parentId");
        }


        return GetData(c, param);
    }

    public ICollection<UserTask> GetTasksByParentId(long parentId)
    {
        var param = new { parentId };

        var c = new List<string>()
        {
            "\"ParentId\" = :parentId",
        };

        return GetData(c, param);
    }

    public ICollection<UserTask> GetTasksByType(UserTaskType taskType)
    {
        // The enum is passed as is, while the other methods cast to int first.
        var param = new { taskType };

        var c = new List<string>()
        {
            "\"Type\" = :taskType",
        };

        return GetData(c, param);
    }



    public UserTask Get(long userId, long id)
    {
        var param = new { userId, id = (int)id };

        var c = new List<string>();
        c.Add("\"UserId\"=:userId");
        // Both UserId and OwnerId must equal userId, so a task whose owner differs from its user
        // is not returned here.
        c.Add("\"OwnerId\"=:userId");
        c.Add("\"Id\"=:id");

        return GetData(c, param).FirstOrDefault();
    }

    public List<UserTask> GetByDeviceUid(string deviceUid, long? id = null, UserTaskStatus? status = null)
    {
        var param = new { deviceUid, id = (int?)id, status = (int?)status };

        var c = new List<string>();
        c.Add("\"DeviceUid\"=:deviceUid");

        if (id.HasValue)
        {
            c.Add("\"Id\"=:id");
        }

        if (status.HasValue)
        {
            c.Add("\"Status\"=:status");
        }

        return GetData(c, param);
    }

    public void AddLink(TaskLinked item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        using var c = GetConnection();
        // The row is added only when the task has no link yet. Through this method a task
        // therefore keeps its first linked file, and a later call for the same task inserts
        // nothing, even with a different file.
        c.ExecuteScalar<long>("INSERT INTO public.\"TaskFiles\" (\"TaskId\",\"FileId\",\"UserId\")  SELECT :taskId,:fileId,:userId  WHERE (NOT EXISTS(SELECT \"TaskId\" FROM public.\"TaskFiles\" AS dd                     where dd.\"TaskId\"=:taskId)); "
             , new { taskId = item.TaskId, fileId = item.FileId, userId = item.UserId }, commandType: CommandType.Text);

        return;
    }

    public List<TaskLinked> GetLinks(long id, long userId)
    {
        using var c = GetConnection();

        var par = new DynamicParameters();
        // Links are matched by both task and user, so another user's link to the same task is left
        // out.
        par.Add(":userId", userId);
        par.Add(":id", id);

        return c.Query<TaskLinked>("SELECT \"FileId\",\"UserId\",\"TaskId\"  FROM public.\"TaskFiles\" AS entity  WHERE entity.\"TaskId\"=:id AND entity.\"UserId\"=:userId"
             , param: par, commandType: CommandType.Text)
            .ToList();
    }

    public UserTask Get(long id)
    {
        var param = new { id = (int)id };

        var c = new List<string>();
        c.Add("\"Id\"=:id");

        return GetData(c, param).FirstOrDefault();
    }

    /// <summary>
    /// Возвращает последнюю задачу
    /// </summary>
    /// <param name="fileId"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public UserTask GetActiveTaskByFile(long fileId, UserTaskType type)
    {

        var param = new { fileId = fileId, type = (int)type };
        var list = new List<int>
           {
               (int)UserTaskStatus.Active,
               (int)UserTaskStatus.Waiting,
           };

        var c = new List<string>();
        c.Add("t.\"Status\" IN (" + string.Join(",", list) + ")");
        c.Add("tf.\"FileId\"=:fileId");
        c.Add("t.\"Type\"=:type");

        // Joins each task to its file links and keeps only active or waiting tasks. With no ORDER
        // BY, which match LIMIT 1 returns is up to the database.
        var query = "select * from public.\"Tasks\" t join public.\"TaskFiles\" tf on tf.\"TaskId\" = t.\"Id\" " + SqlHelper.GetWhere(c) + " limit 1;";

        using var repo = GetConnection();
        // select * pulls columns from both tables, and Dapper fills the UserTask properties whose
        // names match.
        return repo.Query<UserTask>(query, param, commandType: CommandType.Text).FirstOrDefault();
    }

    public UserTask GetTaskByFileId(long fileId, UserTaskType type)
    {

        var param = new { fileId = fileId, type = (int)type };
        var c = new List<string>();
        c.Add("tf.\"FileId\"=:fileId");
        c.Add("t.\"Type\"=:type");

        // This is the same join without a status filter, so a task in any status can be returned.
        var query = "select * from public.\"Tasks\" t join public.\"TaskFiles\" tf on tf.\"TaskId\" = t.\"Id\" " + SqlHelper.GetWhere(c) + " limit 1;";

        using var repo = GetConnection();
        return repo.Query<UserTask>(query, param, commandType: CommandType.Text).FirstOrDefault();
    }


    /// <summary>
    /// Each condition needs a matching property in o, since Dapper binds parameters by name. ToList
    /// reads every row before the connection is disposed.
    /// </summary>
    private List<UserTask> GetData(List<string> condition, object o)
    {
        var q = _select + " " + SqlHelper.GetWhere(condition);
        using var c = GetConnection();
        return c.Query<UserTask>(q, o, commandType: CommandType.Text).ToList();
    }

    #endregion Methods
}
