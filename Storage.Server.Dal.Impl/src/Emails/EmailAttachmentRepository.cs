/*
 * Reads and deletes email attachment rows with Dapper. Get returns every attachment of one message
 * using the shared column list, and DeleteByFileId removes all attachment rows that point at a
 * given file id.
 */
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using System.Data;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class EmailAttachmentRepository : RepositoryBase, IEmailAttachmentRepository
{
  public EmailAttachmentRepository()
      : base(ConstsRepositories.StorageServerConnection)
  {

  }

  /// <summary>
  /// Column list shared by the reads; the nolock hint lets them read without waiting on locks.
  /// </summary>
  private readonly string _selectAttachments = "SELECT [Id],[Hash],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Timestamp],[Size],[Cid] " +
    " FROM [dbo].[EmailAttachments] with(nolock)";

  public List<EmailMessageAttachment> Get(long messageId)
  {
    var sql = $"{_selectAttachments} WHERE [MessageId]=@messageId";
    using (var connection = GetConnection())
    {
      return connection.Query<EmailMessageAttachment>(sql, new { messageId }, commandType: CommandType.Text).ToList().ToList();
    }
  }

  public void DeleteByFileId(long id)
  {
    // The id is a long, so the interpolation yields only a numeric literal.
    var sql = $"DELETE  FROM [dbo].[EmailAttachments] WHERE [FileId]={id}";

    using (var connection = GetConnection())
    {
      connection.Execute(sql);
    }
  }
}
