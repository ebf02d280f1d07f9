/*
 * Stores disk quotas and per-user usage metrics in SQL Server through Dapper, and assigns quotas
 * to users. Each method opens its own connection from the inherited GetConnection and disposes it
 * before returning, so no state is shared between calls. Quotas live in UserQuotas, and a user's
 * usage counters and assigned QuotaId share one UserMetrics row keyed by UserId. SaveMetrics and
 * SetUserQuota each create that row when it is missing. Delete and the SetByDefault methods move
 * users off a quota by rewriting QuotaId there.
 */
using System.Globalization;

namespace Storage.Server.Dal.Impl.UserQuotas;

using Contracts.Helpers;
using Contracts.Models;
using Dal.UserQuotas;
using Dal.UserQuotas.Entities;

using Dapper;

using Storage.Server.Contracts;

/// <summary>
/// Репозиторий для работы с квотами на диске
/// </summary>
public sealed partial class UserQuotasRepository : RepositoryBase, IUserQuotasRepository
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public UserQuotasRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Добавить квоту
    /// </summary>
    public UserQuota Add(UserQuota quota)
    {
        // The identity returned by the batch is written back onto the caller's object, and that
        // same instance is returned.
        ArgumentNullException.ThrowIfNull(quota);

        // The trailing SELECT in the same batch returns the new row's identity, which QueryFirst
        // reads as a long; QueryFirst throws if no row comes back.
        const string sql = @"INSERT INTO [dbo].[UserQuotas](Name,Size,CustomerId,IsDefault) VALUES(@name,@size,@customerId,@isDefault) SELECT @@IDENTITY";

        using var connection = GetConnection();
        quota.Id = connection.QueryFirst<long>(sql, new { name = quota.Name, size = quota.Size, customerId = quota.CustomerId, isDefault = quota.IsDefault }, commandType: System.Data.CommandType.Text);

        return quota;
    }

    /// <summary>
    /// Получить метрики по клиенту
    /// </summary>
    /// <param name="customerId">Id клиента</param>
    public CustomerQuotaMetrics GetMetricsByCustomer(int customerId)
    {
        // Sums the metrics of every non-deleted user of the customer. The enum value of Deleted is
        // written into the SQL text as an integer, so only customerId is a parameter.
        var sql = $@"SELECT SUM([FilesCount]) as FilesCount , SUM([DocumentsCount]) as DocumentsCount, SUM([UsedMemory]) as UsedMemory" +
                  $" FROM [dbo].[Users] u " +
                  $" JOIN [dbo].[UserMetrics] as m   ON u.[Id] =m.[UserId] " +
                  $" WHERE  u.[CustomerId] =@customerId AND u.[Status] != {(int)UserStatus.Deleted}  ";

        using var connection = this.GetConnection();

        // An aggregate with no matching users still yields one row, with NULL sums.
        return connection.Query<CustomerQuotaMetrics>(sql, new { customerId }, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Сохранить метрики по пользователю
    /// </summary>
    /// <param name="metrics">Метрики</param>
    public UserMetrics SaveMetrics(UserMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        const string sql =
            "INSERT INTO [dbo].[UserMetrics](UserId, FilesCount, DocumentsCount, UsedMemory) VALUES( @UserId, @FilesCount, @DocumentsCount, @UsedMemory); SELECT @@Identity ";

        const string updSql= "UPDATE [dbo].[UserMetrics] SET UserId = @UserId, FilesCount = @FilesCount, DocumentsCount =@DocumentsCount, UsedMemory=@UsedMemory WHERE UserId = @UserId;";
        
        using var connection = this.GetConnection();
        
        // Id decides the branch: a metrics object with Id 0 is inserted and receives its new Id,
        // while Id 5 triggers the update. The update matches on UserId, not on Id.
        if (metrics.Id > 0)
        {
            connection.Query(updSql, new {metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory }, commandType: System.Data.CommandType.Text);
        }
        else
        {
            metrics.Id = connection.Query<long>(sql, new {metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory }, commandType: System.Data.CommandType.Text).First();    
        }
        
        return metrics;
    }

    /// <summary>
    /// Получить используемое пространство документами пользователя
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="excludeFolders">Коллекция идентификаторов папок которые нужно исключить из расчета</param>
    public UserMetrics GetDocumentMetrics(long userId, ICollection<long> excludeFolders)
    {
        using var connection = this.GetConnection();

        // FilesCount counts file rows reached through document versions, so a document with three
        // versions adds three files and the size of each.
        var sql = @"SELECT  count(f.[Id]) as FilesCount, SUM(f.[Size]) as UsedMemory FROM [dbo].[Files] f with(nolock) JOIN [dbo].[DocumentVersions] dv with(nolock) ON dv.FileId =  f.Id JOIN [dbo].[Documents] d with(nolock) ON d.Id = dv.DocumentId WHERE d.OwnerId = @userId ";
        // The folder ids are longs formatted with the invariant culture and joined into the SQL
        // text, and the same filter is repeated for the document count below.
        if (excludeFolders.FastAny())
        {
            sql += " AND d.DirectoryId NOT IN (" + excludeFolders.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
        }
        
        var metrics = connection.Query<UserMetrics>(sql, new {userId}, commandType: System.Data.CommandType.Text).FirstOrDefault();

        // Documents are counted in a separate query because the join above yields one row per
        // version, not per document.
        sql = @"SELECT  count([Id])   FROM [dbo].[Documents] with(nolock) WHERE OwnerId = @userId ";
        if (excludeFolders.FastAny())
        {
            sql += " AND DirectoryId NOT IN (" + excludeFolders.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
        }
        
        // Guards against a missing first row so the document count and UserId can still be set.
        metrics ??= new UserMetrics();
        
        metrics.DocumentsCount = connection.Query<int>(sql, new {userId}, commandType: System.Data.CommandType.Text).FirstOrDefault();
        metrics.UserId = userId;
        
        return metrics;
    }

    /// <summary>
    /// Удалить квоту
    /// </summary>
    /// <param name="id">Идентификатор</param>
    public void Delete(long id)
    {
        // Both statements run in one batch, so users that pointed to the removed quota are left
        // with a NULL QuotaId.
        const string sql = @"DELETE FROM [dbo].[UserQuotas] WHERE Id = @id; UPDATE [dbo].[UserMetrics] SET [QuotaId] = NULL WHERE [QuotaId] = @id; ";
        using var connection = this.GetConnection();

        connection.Query(sql, new {id}, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Получить квоту по id
    /// </summary>
    public UserQuota GetById(long id)
    {
        const string sql = @"SELECT Id, Name, Size, CustomerId,IsDefault FROM [dbo].[UserQuotas] WHERE Id = @id";
        using var connection = this.GetConnection();


        // Returns null when no quota has this id.
        return connection.Query<UserQuota>(sql, new {id}, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Получить все
    /// </summary>
    public IEnumerable<UserQuota> GetAll()
    {
        const string sql = @"SELECT Id, Name, Size, CustomerId,IsDefault FROM [dbo].[UserQuotas]";
        using var connection = this.GetConnection();


        // Dapper buffers results by default, so rows are read before the connection is disposed.
        return connection.Query<UserQuota>(sql, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Получить метрики пользователя
    /// </summary>
    public UserMetrics GetMetricsByUser(long userId)
    {
        const string sql = @"SELECT Id, UserId, FilesCount, DocumentsCount, UsedMemory, QuotaId FROM [dbo].[UserMetrics] WHERE UserId = @userId";
        using var connection = this.GetConnection();

        // Returns null when the user has no metrics row yet.
        return connection.Query<UserMetrics>(sql, new {userId}, commandType: System.Data.CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Получить количество пользователей для коллекции квот
    /// </summary>
    public IEnumerable<CounterContainer<long>> GetUsersCount(ICollection<long> ids, ICollection<int> customerIds)
    {
        // An empty id list returns an empty result without a query, since an empty IN list is not
        // valid SQL.
        if (!ids.FastAny())
        {
            return new List<CounterContainer<long>>();
        }

        var customerSql = string.Empty;

        // Without customer ids, users of every customer are counted.
        if (customerIds.FastAny())
        {
            customerSql = "AND u.CustomerId IN (" + customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) + ")";
        }

        // The customer filter sits in the JOIN condition; for an inner join this filters the same
        // as a WHERE clause. Rows group by QuotaId into Count and Entity, so quotas with no
        // matching users are absent from the result.
        var sql = $"SELECT Count(*) as Count, m.QuotaId as Entity FROM [dbo].[UserMetrics] m with(nolock) " +
                  $"JOIN [dbo].[Users] u with(nolock) ON u.Id = m.UserId {customerSql} AND u.[Status] != {(int)UserStatus.Deleted} " +
                  $"WHERE m.QuotaId IN ({ids	.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))}) GROUP BY m.QuotaId ";
        using var connection = this.GetConnection();

        return connection.Query<CounterContainer<long>>(sql, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Установить значение дефолтной квоты
    /// </summary>
    /// <param name="quotaId">Id квоты</param>
    public void SetByDefaultQuota(long quotaId)
    {
        // Every user on the given quota is moved to the quota with Id 1.
        var sql = @"UPDATE [dbo].[UserMetrics] SET QuotaId = 1 WHERE QuotaId = @quotaId";
        using var connection = this.GetConnection();

        connection.Query(sql, new {quotaId}, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Установить значение дефолтной квоты пользователям заказчика
    /// </summary>
    /// <param name="quotaId">Id квоты</param>
    public void SetByDefaultQuotaByCustomer(long quotaId, int customerId)
    {
        // Users on the given quota move to the customer's quota marked IsDefault. If the customer
        // has none, the subquery yields NULL and those users end up with no quota.
        var sql =
            @"UPDATE [dbo].[UserMetrics] SET [QuotaId] = (SELECT TOP 1 [Id] FROM [dbo].[UserQuotas] WHERE [CustomerId]=@customerId AND [IsDefault] = 1) WHERE [QuotaId] = @quotaId";

        using var connection = this.GetConnection();
        connection.Query(sql, new {quotaId, customerId}, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Установить квоту пользователю
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="quotaId">Id квоты</param>
    public void SetUserQuota(long quotaId, long userId)
    {
        // The insert adds a zeroed metrics row only when the user has none. The update then sets
        // QuotaId in both cases, including for a user whose row already existed.
        var sql = @"INSERT INTO [dbo].[UserMetrics](UserId, FilesCount, DocumentsCount,UsedMemory, QuotaId) " +
                  @" SELECT @UserId, 0,0,0, @QuotaId WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[UserMetrics] WHERE UserId = @UserId); " +
                  @"UPDATE [dbo].[UserMetrics] SET QuotaId = @QuotaId WHERE UserId = @UserId;";
        using var connection = this.GetConnection();
        connection.Query(sql, new { userId, quotaId }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Обновить данные квоты
    /// </summary>
    public UserQuota Update(UserQuota quota)
    {
        ArgumentNullException.ThrowIfNull(quota);

        // Only Name and Size change; CustomerId and IsDefault keep their stored values.
        const string sql = @"UPDATE [dbo].[UserQuotas] SET Name =@name, Size = @size WHERE Id = @id";

        using var connection = GetConnection();
        connection.Query(sql, new {quota.Name, quota.Size, id = quota.Id}, commandType: System.Data.CommandType.Text);

        return quota;
    }

    /// <summary>
    /// Удаляет квоту у пользователя (Устанавливает значение по умолчанию)
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    public void DeleteQuotaFromUser(long userId)
    {
        // Clears the user's quota reference to NULL; the usage counters in the row stay as they
        // are.
        const string sql = @"UPDATE [dbo].[UserMetrics] SET QuotaId = NULL WHERE UserId = @userId";
        using var connection = this.GetConnection();

        connection.Query(sql, new {userId}, commandType: System.Data.CommandType.Text);
    }
}
