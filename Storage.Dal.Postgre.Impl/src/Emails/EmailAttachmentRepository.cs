/*
 * Stores e-mail attachment rows and reads them back alone or with preview-file links. Create and
 * Update stamp owner and message ids onto attachments, then the private Insert writes each row and
 * copies the generated Id back. Batch reads and deletes bind id collections as PostgreSQL arrays
 * compared with ANY. Most methods hand their ISessionContext to GetConnection; Get and
 * DeleteByFileId open a connection without one.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Common;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class EmailAttachmentRepository: RepositoryBase, IEmailAttachmentRepository
{
    /// <summary>
    /// Shared column list used by Get; GetBatchAsync spells out its own aliased list so it can add
    /// PreviewFileId.
    /// </summary>
    private const string SelectAttachments =
        """
        SELECT 
            "Id",
            "Hash",
            "FileId",
            "MessageId",
            "OwnerId",
            "FileName",
            "MimeType",
            "ContentType",
            "Timestamp",
            "Size",
            "Cid",
            "IsBodyPart"
        FROM public."EmailAttachments" 
        """;

    public EmailAttachmentRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public void Create(EmailMessage message, ISessionContext sessionContext)
    {
        // A null message or null attachment list does nothing.
        if(message?.Attachments==null)
            return;
        
        // MessageId must be set before Insert, which both writes it and uses it in the fallback
        // hash.
        foreach (var attachment in message.Attachments)
        {
            attachment.OwnerId = message.OwnerId;
            attachment.MessageId = message.Id;
        }

        using (var connection = GetConnection(sessionContext))
        {
            // Insert takes an NpgsqlConnection, obtained from the connection GetConnection
            // returned.
            Insert(message.Attachments,GetUnderlyingPgConnection(connection));
        }
    }

    public void Update(EmailMessage message, ISessionContext sessionContext)
    {
        if (message?.Attachments == null)
            return;

        using (var connection = GetConnection(sessionContext))
        {
            // Only attachments with Id 0 count as new; existing rows are neither updated nor
            // deleted here.
            var newItems = new List<EmailMessageAttachment>();
            foreach (var item in message.Attachments)
            {
                // OwnerId is set on every item in memory, but only new items are written to the
                // table.
                item.OwnerId = message.OwnerId;
                if (item.Id == 0)
                {
                    item.MessageId = message.Id;
                    newItems.Add(item);
                }
            }

            if (newItems.Count > 0)
                Insert(newItems,GetUnderlyingPgConnection(connection));
        }
    }

    public void Delete(List<long> ids, ISessionContext sessionContext)
    {
        using (var connection = GetConnection(sessionContext))
        {
            // Ids are written inline, e.g. [4,9] gives in (4,9).
            connection.Execute($@"delete from public.""EmailAttachments"" where ""Id"" in ({String.Join(',',ids)})");   
        }   
    }

    public List<EmailMessageAttachment> Get(long messageId)
    {
        var sql = $"{SelectAttachments} WHERE \"MessageId\"=:messageId";
        
        using (var connection = GetConnection())
        {
            return connection
                .Query<EmailMessageAttachment>(sql, new {messageId})
                .ToList();
        }
    }

    public async Task<List<EmailMessageAttachment>> GetBatchAsync(IReadOnlyCollection<long> messageIds, ISessionContext? sessionContext)
    {
        // A null or empty id set returns an empty list without querying.
        if (messageIds == null || messageIds.Count == 0)
            return new List<EmailMessageAttachment>();

        // The LEFT JOIN keeps attachments that have no preview link, leaving PreviewFileId null;
        // an attachment with several matching links appears once per link.
        var sql =
            $"SELECT at.\"Id\",at.\"Hash\",at.\"FileId\",at.\"MessageId\",at.\"OwnerId\",at.\"FileName\",at.\"MimeType\",at.\"ContentType\",at.\"Timestamp\",at.\"Size\",at.\"Cid\",at.\"IsBodyPart\",fp.\"PreviewFileId\" " +
            "FROM public.\"EmailAttachments\" at " +
            $"LEFT JOIN public.\"FilePreviewLinks\" fp ON fp.\"EntityId\" = at.\"Id\" AND fp.\"EntityType\" = {(int)Storage.Server.Contracts.SessionUserType.EmailAttachment} " +
            "WHERE at.\"MessageId\" = ANY(:messageIds)";

        using (var connection = GetConnection(sessionContext))
        {
            var result = await connection.QueryAsync<EmailMessageAttachment>(
                sql,
                new { messageIds = messageIds.ToArray() }).ConfigureAwait(false);
            return result.ToList();
        }
    }

    /// <summary>
    /// Returns the given files that are also attached to messages outside messageIds; e.g. fileIds
    /// {10,11} and messageIds {1}, where file 10 is also on message 2, gives [10].
    /// </summary>
    public async Task<List<long>> GetFileIdsUsedByOtherMessagesAsync(IReadOnlyCollection<long> fileIds, IReadOnlyCollection<long> messageIds, ISessionContext? sessionContext)
    {
        if (fileIds == null || fileIds.Count == 0)
            return new List<long>();

        var sql = "SELECT DISTINCT \"FileId\" FROM public.\"EmailAttachments\" WHERE \"FileId\" = ANY(:fileIds) AND NOT (\"MessageId\" = ANY(:messageIds))";

        using (var connection = GetConnection(sessionContext))
        {
            var result = await connection.QueryAsync<long>(
                sql,
                new { fileIds = fileIds.ToArray(), messageIds = (messageIds ?? Array.Empty<long>()).ToArray() }).ConfigureAwait(false);
            return result.ToList();
        }
    }

    public async Task DeleteByMessageIdsAsync(IReadOnlyCollection<long> messageIds, ISessionContext? sessionContext)
    {
        if (messageIds == null || messageIds.Count == 0)
            return;

        // Preview links go first because their subquery finds attachment ids through the
        // EmailAttachments rows the second statement deletes.
        var sql =
            $"DELETE FROM public.\"FilePreviewLinks\" " +
            $"WHERE \"EntityType\" = {(int)Storage.Server.Contracts.SessionUserType.EmailAttachment} " +
            "AND \"EntityId\" IN (SELECT \"Id\" FROM public.\"EmailAttachments\" WHERE \"MessageId\" = ANY(:messageIds)); " +
            "DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" = ANY(:messageIds);";

        using (var connection = GetConnection(sessionContext))
        {
            await connection.ExecuteAsync(
                sql,
                new { messageIds = messageIds.ToArray() }).ConfigureAwait(false);
        }
    }
    
    public void DeleteByFileId(long id)
    {
        // The id is written inline; every attachment row pointing at that file is removed.
        var sql = $"DELETE  FROM public.\"EmailAttachments\" WHERE \"FileId\"={id}";

        using (var connection = GetConnection())
        {
            connection.Execute(sql);
        }        
    }

    /// <summary>
    /// Writes one row per round trip and assigns each returned Id to the item.
    /// </summary>
    private static void Insert(List<EmailMessageAttachment> items, NpgsqlConnection conn)
    {
        foreach (var item in items)
        {
            // Without a hash, one is derived from message id and file name, e.g. MessageId 5 and
            // "a.pdf" hash "5_a.pdf".
            if (string.IsNullOrEmpty(item.Hash))
            {
                item.Hash=StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
            }

            item.Id = conn.ExecuteScalar<int>(
                @"insert into public.""EmailAttachments"" (""Hash"",""MessageId"",""OwnerId"",""FileName"",""FileId"",""MimeType"",""ContentType"",""Size"",""Cid"",""IsBodyPart"") values(:Hash,:MessageId,:OwnerId,:FileName,:FileId,:MimeType,:ContentType,:Size,:Cid,:IsBodyPart) returning ""Id"";",
                item);
        }
    }
}
