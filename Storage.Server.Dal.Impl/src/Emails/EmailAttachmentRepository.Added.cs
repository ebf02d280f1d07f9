using System.Data;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailAttachmentRepository
{
  /// <summary>
  /// Stores every attachment of the message, bound to the message and its owner.
  /// </summary>
  public void Create(EmailMessage message, ISessionContext sessionContext)
  {
    if (message?.Attachments == null)
      return;

    foreach (var attachment in message.Attachments)
    {
      attachment.OwnerId = message.OwnerId;
      attachment.MessageId = message.Id;
    }

    Insert(message.Attachments);
  }

  /// <summary>
  /// Sets the owner on every attachment of the message and stores the new ones (Id 0).
  /// </summary>
  public void Update(EmailMessage message, ISessionContext sessionContext)
  {
    if (message?.Attachments == null)
      return;

    var newItems = new List<EmailMessageAttachment>();
    foreach (var item in message.Attachments)
    {
      item.OwnerId = message.OwnerId;
      if (item.Id == 0)
      {
        item.MessageId = message.Id;
        newItems.Add(item);
      }
    }

    if (newItems.Count > 0)
      Insert(newItems);
  }

  /// <summary>
  /// Deletes the attachment rows with these ids.
  /// </summary>
  public void Delete(List<long> ids, ISessionContext sessionContext)
  {
    if (ids == null || ids.Count == 0)
      return;

    using (var connection = GetConnection())
    {
      connection.Execute("DELETE FROM [dbo].[EmailAttachments] WHERE [Id] IN (SELECT [Id] FROM @ids)", new { ids = ids.ToLongIds(x => x) });
    }
  }

  /// <summary>
  /// Attachments of the messages with the file of their preview, if any.
  /// </summary>
  public async Task<List<EmailMessageAttachment>> GetBatchAsync(IReadOnlyCollection<long> messageIds, ISessionContext sessionContext)
  {
    if (messageIds == null || messageIds.Count == 0)
      return new List<EmailMessageAttachment>();

    var sql = "SELECT at.[Id],at.[Hash],at.[FileId],at.[MessageId],at.[OwnerId],at.[FileName],at.[MimeType],at.[ContentType],at.[Timestamp],at.[Size],at.[Cid],at.[IsBodyPart],fp.[PreviewFileId] " +
              "FROM [dbo].[EmailAttachments] at with(nolock) " +
              $"LEFT JOIN [dbo].[FilePreviewLinks] fp with(nolock) ON fp.[EntityId] = at.[Id] AND fp.[EntityType] = {(int)EntityTypes.EmailAttachment} " +
              "WHERE at.[MessageId] IN (SELECT [Id] FROM @messageIds)";

    using (var connection = GetConnection())
    {
      var result = await connection.QueryAsync<EmailMessageAttachment>(sql, new { messageIds = messageIds.ToLongIds(x => x) }).ConfigureAwait(false);
      return result.ToList();
    }
  }

  /// <summary>
  /// Which of the files are attached to messages other than the given ones.
  /// </summary>
  public async Task<List<long>> GetFileIdsUsedByOtherMessagesAsync(IReadOnlyCollection<long> fileIds, IReadOnlyCollection<long> messageIds, ISessionContext sessionContext)
  {
    if (fileIds == null || fileIds.Count == 0)
      return new List<long>();

    const string sql = "SELECT DISTINCT [FileId] FROM [dbo].[EmailAttachments] with(nolock) WHERE [FileId] IN (SELECT [Id] FROM @fileIds) AND [MessageId] NOT IN (SELECT [Id] FROM @messageIds)";

    using (var connection = GetConnection())
    {
      var result = await connection.QueryAsync<long>(sql, new
      {
        fileIds = fileIds.ToLongIds(x => x),
        messageIds = (messageIds ?? Array.Empty<long>()).ToLongIds(x => x)
      }).ConfigureAwait(false);
      return result.ToList();
    }
  }

  /// <summary>
  /// Deletes the attachments of the messages and the preview links of those attachments.
  /// </summary>
  public async Task DeleteByMessageIdsAsync(IReadOnlyCollection<long> messageIds, ISessionContext sessionContext)
  {
    if (messageIds == null || messageIds.Count == 0)
      return;

    var sql = $"DELETE FROM [dbo].[FilePreviewLinks] WHERE [EntityType] = {(int)EntityTypes.EmailAttachment} " +
              "AND [EntityId] IN (SELECT [Id] FROM [dbo].[EmailAttachments] WHERE [MessageId] IN (SELECT [Id] FROM @messageIds)); " +
              "DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId] IN (SELECT [Id] FROM @messageIds);";

    using (var connection = GetConnection())
    {
      await connection.ExecuteAsync(sql, new { messageIds = messageIds.ToLongIds(x => x) }).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Inserts the attachments and sets their new ids; a missing hash is made from the message id
  /// and file name.
  /// </summary>
  private void Insert(List<EmailMessageAttachment> items)
  {
    const string sql = @"INSERT INTO [dbo].[EmailAttachments] ([Hash],[MessageId],[OwnerId],[FileName],[FileId],[MimeType],[ContentType],[Size],[Cid],[IsBodyPart])
                         OUTPUT INSERTED.[Id]
                         VALUES (@Hash,@MessageId,@OwnerId,@FileName,@FileId,@MimeType,@ContentType,@Size,@Cid,@IsBodyPart)";

    using (var connection = GetConnection())
    {
      foreach (var item in items)
      {
        if (string.IsNullOrEmpty(item.Hash))
        {
          item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
        }

        item.Id = connection.ExecuteScalar<long>(sql, new
        {
          item.Hash,
          item.MessageId,
          item.OwnerId,
          item.FileName,
          item.FileId,
          item.MimeType,
          item.ContentType,
          item.Size,
          item.Cid,
          item.IsBodyPart
        }, commandType: CommandType.Text);
      }
    }
  }
}
