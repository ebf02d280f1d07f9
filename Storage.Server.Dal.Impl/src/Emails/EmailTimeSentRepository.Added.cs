using System.Data;
using Dapper;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails;

public partial class EmailTimeSentRepository
{
    private const string SelectItems = "SELECT [MessageId], [UserId], [SendTime], [IsCancelled], [Type] FROM [dbo].[EmailTimeSentItems]";

    /// <summary>
    /// Takes an update lock on the message row.
    /// </summary>
    public void LockMessage(long messageId, ISessionContext sessionContext)
    {
        using IDbConnection db = GetConnection();
        db.Execute("SELECT [Id] FROM [dbo].[EmailMessages] WITH (UPDLOCK, ROWLOCK) WHERE [Id]=@messageId", new { messageId });
    }

    /// <summary>
    /// Every scheduled sending.
    /// </summary>
    public List<EmailTimeSentItem> GetAllEmailTimeSentItems()
    {
        using IDbConnection db = GetConnection();
        return db.Query<EmailTimeSentItem>(SelectItems + " with(nolock)").ToList();
    }

    /// <summary>
    /// Scheduled sendings of the messages.
    /// </summary>
    public List<EmailTimeSentItem> GetItems(IEnumerable<long> messageIds, ISessionContext sessionContext)
    {
        using IDbConnection db = GetConnection();
        return db.Query<EmailTimeSentItem>(SelectItems + " WHERE [MessageId] IN (SELECT [Id] FROM @messageIds)",
            new { messageIds = messageIds.ToLongIds(x => x) }).ToList();
    }

    /// <summary>
    /// Adds the scheduled sending of the message, or updates its time and cancel flag.
    /// </summary>
    public void Save(EmailTimeSentItem item, ISessionContext sessionContext = null)
    {
        const string sql = @"MERGE [dbo].[EmailTimeSentItems] AS target
                             USING (SELECT @MessageId AS [MessageId]) AS source ON target.[MessageId] = source.[MessageId]
                             WHEN MATCHED THEN UPDATE SET [IsCancelled] = @IsCancelled, [SendTime] = @SendTime
                             WHEN NOT MATCHED THEN INSERT ([MessageId], [UserId], [SendTime], [IsCancelled], [Type]) VALUES (@MessageId, @UserId, @SendTime, @IsCancelled, @Type);";

        using IDbConnection db = GetConnection();
        db.Execute(sql, item);
    }

    /// <summary>
    /// Removes the scheduled sending of the message.
    /// </summary>
    public void Delete(long messageId, ISessionContext sessionContext = null)
    {
        using IDbConnection db = GetConnection();
        db.Execute("DELETE FROM [dbo].[EmailTimeSentItems] WHERE [MessageId]=@messageId", new { messageId });
    }

    /// <summary>
    /// Removes the scheduled sendings of the messages.
    /// </summary>
    public void Delete(IEnumerable<long> messageIds, ISessionContext sessionContext)
    {
        using IDbConnection db = GetConnection();
        db.Execute("DELETE FROM [dbo].[EmailTimeSentItems] WHERE [MessageId] IN (SELECT [Id] FROM @messageIds)",
            new { messageIds = messageIds.ToLongIds(x => x) });
    }
}
