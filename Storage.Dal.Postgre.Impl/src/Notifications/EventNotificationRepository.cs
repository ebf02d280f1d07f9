/*
 * Stores and reads event notifications in the PostgreSQL "EventNotifications" table through
 * Dapper, with each row identified by a unique Hash. Every method opens its own connection from
 * the base class, except GetByIdForUpdate, which joins a caller's transaction so that its row lock
 * lasts until that transaction ends. Rows are written through two upsert paths, Save and
 * SaveReminderTask, and are read back through Get and GetNotifications. Once a row is due, its
 * Status is changed through UpdateStatus or UpdateStatuses. Enum fields are always written as
 * their integer values.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class EventNotificationRepository : RepositoryBase, IEventNotificationRepository
{
    public EventNotificationRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Inserts only the items whose Id is 0 and returns the same list instance with those Ids
    /// filled in. Items with any other Id are skipped and left as they are. A null list gives a new
    /// empty list without opening a connection.
    /// </summary>
    public List<EventNotification> Save(List<EventNotification>? items)
    {
        if (items == null)
        {
            return new List<EventNotification>(0);
        }

        using var connection = GetConnection();
        
        foreach (var item in items)
        {
            var param = new
            {
                item.Id,
                item.Date,
                item.EntityId,
                item.Hash,
                Status=(int)item.Status,
                item.Key,
                EntityType=(int)item.EntityType
            };
            // When the Hash already exists, the upsert changes only Date and returns the existing
            // row's Id, so the item takes over that row's Id while its other fields stay unsaved.
            if (item.Id == 0)
            {
                item.Id = connection.ExecuteScalar<long>(
                    "INSERT INTO public.\"EventNotifications\" " +
                    "(\"Date\" ,\"EntityId\" ,\"Hash\" ,\"Status\",\"Key\" ,\"EntityType\") VALUES " +
                    " (:Date  ,:EntityId ,:Hash  ,:Status ,:Key ,:EntityType) ON CONFLICT(\"Hash\") DO UPDATE SET \"Date\" = :Date RETURNING \"Id\";",
                    param, commandType: CommandType.Text);
            }
        }

        return items;
    }

    /// <summary>
    /// Upserts a reminder by Hash and always writes the Waiting status, whatever item.Status holds.
    /// On a conflict, Date is replaced and Status goes back to Waiting only when the stored date
    /// differs. If the date is unchanged, the current status is kept. IS DISTINCT FROM also counts
    /// a change between null and a value as a difference.
    /// </summary>
    public EventNotification SaveReminderTask(EventNotification item)
    {
        ArgumentNullException.ThrowIfNull(item);
        using var connection = GetConnection();

        item.Id = connection.ExecuteScalar<long>(
            """
            				INSERT INTO public."EventNotifications" AS task
            					("Date", "EntityId", "Hash", "Status", "Key", "EntityType")
            				VALUES (:Date, :EntityId, :Hash, :Status, :Key, :EntityType)
            				ON CONFLICT ("Hash") DO UPDATE SET
            					"Date" = EXCLUDED."Date",
            					"Status" = CASE
            						WHEN task."Date" IS DISTINCT FROM EXCLUDED."Date"
            						THEN EXCLUDED."Status"
            						ELSE task."Status"
            					END
            				RETURNING "Id";
            """,
            new
            {
                item.Date,
                item.EntityId,
                item.Hash,
                Status = (int)EventNotificationStatus.Waiting,
                item.Key,
                EntityType = (int)item.EntityType
            });

        return item;
    }

    /// <summary>
    /// Id is not selected, so the returned object keeps its default Id. Returns null when no row
    /// has the hash.
    /// </summary>
    public EventNotification? Get(string hash)
    {
         using var connection = GetConnection();
         var sql = "SELECT \"Date\" ,\"EntityId\" ,\"Hash\" ,\"Status\" ,\"Key\" ,\"EntityType\" " +
                   "FROM public.\"EventNotifications\"  WHERE \"Hash\"=:Hash ";
         return connection
             .Query<EventNotification>(sql, new { Hash = hash }, commandType: CommandType.Text).ToList().FirstOrDefault();
    }

    /// <summary>
    /// Removes every notification for the given entity id and entity type.
    /// </summary>
    public void Delete(long id, EntityTypes entityTypes)
    {
       using var connection = GetConnection();
       var sql = " DELETE FROM public.\"EventNotifications\"  WHERE \"EntityId\"=:id AND  \"EntityType\"=:entityType ";
       connection
           .Execute(sql, new { id , entityType=(int)entityTypes },commandType: CommandType.Text);
    }

    /// <summary>
    /// The id list goes in as an array and is expanded with unnest. An empty list matches no row.
    /// </summary>
    public void Delete(List<long> ids, EntityTypes entityTypes)
    {
        using var connection = GetConnection();
        var sql = " DELETE FROM public.\"EventNotifications\"  WHERE \"EntityId\" IN (SELECT unnest(:ids)) AND  \"EntityType\"=:entityType ";
        connection
            .Execute(sql, new { ids , entityType=(int)entityTypes },commandType: CommandType.Text);
    }

    /// <summary>
    /// Returns the rows with the given status whose Date is at or before the current UTC time, that
    /// is, the notifications that are already due.
    /// </summary>
    public List<EventNotification> GetNotifications(EventNotificationStatus status)
    {
        using var connection = GetConnection();
        const string sql = "SELECT \"Id\", \"Date\" ,\"EntityId\" ,\"Hash\" ,\"Status\" ,\"Key\" ,\"EntityType\" FROM public.\"EventNotifications\"  WHERE \"Date\"<=:date AND \"Status\"=@status";
        return connection
            .Query<EventNotification>(sql, new { date = DateTime.UtcNow, status = (int)status },commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// FOR UPDATE locks the row on the transaction's connection, so other writers wait until that
    /// transaction commits or rolls back. A null transaction throws.
    /// </summary>
    public EventNotification? GetByIdForUpdate(long id, ITransactionalSessionContext transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));
        using var connection = GetConnection(transaction);
        return connection.QuerySingleOrDefault<EventNotification>(
            """SELECT "Id", "Date", "EntityId", "Hash", "Status", "Key", "EntityType" FROM public."EventNotifications" WHERE "Id" = @id FOR UPDATE""", 
            new { id });
    }

    public void UpdateStatus(long id, EventNotificationStatus status)
    {
       using var connection = GetConnection();
       const string sql = "UPDATE  public.\"EventNotifications\" SET \"Status\"=:Status WHERE \"Id\"=:id ";
       connection
           .Query<EventNotification>(sql,new{ id, Status=(int)status},commandType: CommandType.Text);
    }

    /// <summary>
    /// Sets the same status on every row whose Id is in the list. An empty list updates nothing.
    /// </summary>
    public void UpdateStatuses(List<long> ids, EventNotificationStatus status)
    {
        using var connection = GetConnection();
        const string sql = "UPDATE  public.\"EventNotifications\" SET \"Status\"=:Status WHERE \"Id\" IN (SELECT unnest(:ids)) ";
        connection
            .Query<EventNotification>(sql,new{ ids, Status=(int)status},commandType: CommandType.Text);
    }
}
