/*
 * Stores and reads automatic-action records per mailbox, keyed by message hash, through Dapper on
 * the storage server connection. Save inserts rows one at a time, and Get and Delete both match a
 * set of hashes within one UserEmailId.
 */
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Dal.Impl.Emails;

public sealed class EmailMessageAutoActionsRepository : RepositoryBase, IEmailMessageAutoActionsRepository
{
    /// <summary>
    /// Column list shared by reads; Timestamp is read back here but never written by Save.
    /// </summary>
    private const string Select =
        "SELECT [HashCode] ,[UserEmailId] ,[ActionType],[ToSend],[Timestamp] FROM [dbo].[EmailMessageAutoActions]";

    public EmailMessageAutoActionsRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    public List<EmailMessageAutoActions> Save(List<EmailMessageAutoActions> items)
    {
        // A null list throws before a connection opens; an empty list inserts nothing.
        ArgumentNullException.ThrowIfNull(items);
        using var con = GetConnection();
        // Each item runs as its own statement with no transaction shown, so a failure midway keeps
        // the rows already inserted.
        foreach (var item in items)
        {
            var sql =
                " INSERT INTO [dbo].[EmailMessageAutoActions]  ([HashCode] ,[UserEmailId],[ActionType],[ToSend]) " +
                "SELECT @HashCode,@UserEmailId,@ActionType,@ToSend " +
                "on conflict ([UserEmailId], [HashCode] ,[ActionType],[ToSend]) " +
                "do nothing ;";
            con.Execute(sql,
                new
                {
                    item.HashCode,
                    item.UserEmailId,
                    item.ActionType,
                    item.ToSend
                },
                commandType: System.Data.CommandType.Text);
        }

        // Returns the caller's own list rather than rows read back.
        return items;
    }

    public List<EmailMessageAutoActions> Get(List<string> hashList, long userEmailId)
    {
        // Dapper expands hashList into one parameter per element for the IN clause.
        var sql = Select + " WHERE [HashCode] IN @hashList" +
                  " AND [UserEmailId]=@userEmailId ";


        using var con = GetConnection();
        return con.Query<EmailMessageAutoActions>(sql, new
        {
            hashList,
            userEmailId
        }).ToList();
    }

    public void Delete(List<string> hashList, long userEmailId)
    {
        var sql = "DELETE FROM [dbo].[EmailMessageAutoActions]" + " WHERE [HashCode] IN @hashList" +
                  " AND  [UserEmailId]=@userEmailId ";


        using var con = GetConnection();
        con.Execute(sql, new
        {
            hashList,
            userEmailId
        });
    }
}
