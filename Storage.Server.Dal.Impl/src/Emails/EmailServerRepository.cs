/*
 * Reads and writes mail server settings rows in the EmailServers table through Dapper, opening one
 * connection per call. Every read reuses the shared _select column list and appends a WHERE
 * clause, and single-row reads return null when nothing matches. Save chooses INSERT or UPDATE
 * from the item's Id and writes the resulting key back into the item. Delete removes a server
 * together with its user mailboxes and the folders, messages and attachments reached through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails;

public sealed class EmailServerRepository : RepositoryBase, IEmailServerRepository
{
    public EmailServerRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }

    public List<EmailServer> GetServer(int customerId)
    {
        // Returns every server row of the customer, or an empty list when it has none.
        var script = _select + " WHERE [CustomerId]=@CustomerId";

        using var connection = GetConnection();
        return connection.Query<EmailServer>(script, new
        {
            CustomerId = customerId
        }).ToList();
    }

    /// <summary>
    /// with(nolock) reads without taking shared locks, so rows from uncommitted transactions can be
    /// returned.
    /// </summary>
    private static string _select = @"SELECT  [Id],[ImapServer],[ImapPort],[SmtpServer],[SmtpPort],[PopServer],[PopPort],[Timestamp] ,[CustomerId],[SmtpConnectionType],[PopConnectionType],[ImapConnectionType],[Json],[Name],[Domains] FROM [dbo].[EmailServers] with(nolock)";

    /// <summary>
    /// Returns null when no row has this Id.
    /// </summary>
    public EmailServer Get(long id)
    {
        var script = _select + " WHERE [Id]=@id";

        using var connection = GetConnection();
        return connection.Query<EmailServer>(script, new
        {
            id
        }).FirstOrDefault();
    }

    public List<EmailServer> GetAll()
    {
        var script = _select ?? "";
        using var connection = GetConnection();
        return connection.Query<EmailServer>(script).ToList();
    }

    public EmailServer Save(EmailServer item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // The insert ends with SCOPE_IDENTITY cast to BIGINT so that ExecuteScalar<long> receives
        // the key generated in this scope.
        var script = " INSERT INTO [dbo].[EmailServers] ([ImapServer],[ImapPort] ,[SmtpServer],[SmtpPort],[PopServer],[PopPort],[CustomerId],[SmtpConnectionType],[PopConnectionType],[ImapConnectionType],[Json],[Name],[Domains])  SELECT @ImapServer ,@ImapPort  ,@SmtpServer ,@SmtpPort ,@PopServer ,@PopPort ,@CustomerId,@SmtpConnectionType,@PopConnectionType,@ImapConnectionType,@Json,@Name,@Domains  SELECT CAST(SCOPE_IDENTITY() AS BIGINT)";
        // CustomerId is not in the SET list, so an update never moves a server to another
        // customer; the trailing SELECT @Id echoes the given key even when no row matched.
        var update =
            "UPDATE [dbo].[EmailServers]  SET [Json]=@Json,[ImapServer]=@ImapServer,[ImapConnectionType]=@ImapConnectionType, [ImapPort]=@ImapPort,[SmtpServer]=@SmtpServer,[SmtpPort]=@SmtpPort,[SmtpConnectionType]=@SmtpConnectionType,[PopServer]=@PopServer,[PopPort]=@PopPort,[PopConnectionType]=@PopConnectionType, [Name]=@Name, [Domains]=@Domains  WHERE [Id]=@Id; SELECT @Id ";

        using var connection = GetConnection();
        var scr = script;

        // An Id of 0 or below inserts, so Id 0 becomes the new identity value, while Id 7 updates
        // row 7 and stays 7.
        if (item.Id > 0)
        {
            scr = update;
        }

        item.Id = connection.ExecuteScalar<long>(scr, new
        {
            item.Id,
            item.SmtpServer,
            item.SmtpConnectionType,
            item.SmtpPort,
            item.ImapServer,
            item.ImapPort,
            item.ImapConnectionType,
            item.PopConnectionType,
            item.PopPort,
            item.PopServer,
            item.Json,
            item.CustomerId,
            item.Name,
            item.Domains
        });

        return item;
    }

    public void Delete(long id)
    {
        // Statements run child-first: attachments, messages, folders, the server, then UserEmails
        // last, because every earlier subquery finds its rows through UserEmails with this
        // ServerId and would match nothing once those rows were gone.
        var script =
            @"DELETE FROM  [dbo].[EmailAttachments] WHERE [MessageId] IN (SELECT [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id))); DELETE FROM  [dbo].[EmailMessages] WHERE [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id)); DELETE FROM  [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id);DELETE FROM [dbo].[EmailServers]  WHERE [Id]=@id;DELETE FROM [dbo].[UserEmails] WHERE [ServerId]=@id;";
       using var connection = GetConnection();
       connection.Query(script, new { id });
    }

    public EmailServer GetByDomain(string domain, int customerId)
    {
        // A null or empty domain returns null without opening a connection.
        if (string.IsNullOrEmpty(domain))
        {
            return null;
        }

        // The Domains value must equal domain exactly; no partial or list matching is done here.
        var script = _select + " WHERE [Domains]=@domain AND [CustomerId]=@customerId";
        using var connection = GetConnection();
        return connection.Query<EmailServer>(script, new { domain, customerId }).FirstOrDefault();
    }
}
