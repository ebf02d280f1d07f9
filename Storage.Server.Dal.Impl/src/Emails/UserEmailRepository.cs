/*
 * Stores a user's mailbox credentials in UserEmails and rebuilds UserEmail objects with their mail
 * server attached. Each read selects rows as UserEmailData and passes them through MapUserEmail.
 * That method either loads a shared server through the injected IEmailServerRepository when
 * ServerId is positive, or builds an inline EmailServer from the row's own host, port and
 * connection type columns. Save writes the server settings alongside the mailbox, so both forms
 * are persisted, and returns the item with its key set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class UserEmailRepository : RepositoryBase, IUserEmailRepository
{
    /// <summary>
    /// Used by MapUserEmail to resolve ServerId into a full EmailServer, at the cost of one extra
    /// query for each mapped row that has a ServerId.
    /// </summary>
    private readonly IEmailServerRepository _serverService;

    public List<UserEmail> GetAll()
    {
        var script = _select ?? "";
        using var connection = GetConnection();
        return connection.Query<UserEmailData>(script).Select(MapUserEmail).ToList();
    }

    public UserEmailRepository(IEmailServerRepository serverService) : base(ConstsRepositories.StorageServerConnection)
    {
        _serverService = serverService;
    }


    public List<UserEmail> GetByIds(List<long> ids, ISessionContext session = null)
    {
        // When FastAny reports no ids, an empty list is returned without any query.
        if (!ids.FastAny())
        {
            return new List<UserEmail>();
        }

        // The ids are longs, so they are joined straight into the IN list; for example, [3, 5]
        // yields IN (3,5).
        var script = _select + " WHERE [Id] IN (" + string.Join(",", ids) + ")";

        using var connection = GetConnection();
        return connection.Query<UserEmailData>(script).Select(MapUserEmail).ToList();
    }

    public List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null)
    {
        var script = _select + " WHERE [UserId]=@userId";

        using var connection = GetConnection();
        return connection.Query<UserEmailData>(script, new { userId }).Select(MapUserEmail).ToList();
    }

    private UserEmail MapUserEmail(UserEmailData x)
    {
        var item = new UserEmail
        {
            Email = x.Email,
            Password = x.Password,
            Id = x.Id,
            UserId = x.UserId
        };

        // A positive ServerId takes precedence over any inline columns; the server is fetched by
        // Get and comes back null if that row no longer exists.
        if (x.ServerId != null && x.ServerId > 0)
        {
            item.EmailServer = _serverService.Get(x.ServerId.Value);
        }
        else if (!string.IsNullOrEmpty(x.ImapServer))
        {
            // Without a linked server, a non-empty ImapServer column is treated as inline
            // settings, with CustomerId fixed to 0; otherwise EmailServer stays null.
            item.EmailServer = new EmailServer { CustomerId = 0, ImapPort = x.ImapPort, ImapServer = x.ImapServer, PopPort = x.PopPort, PopServer = x.PopServer, SmtpPort = x.SmtpPort, SmtpServer = x.SmtpServer, SmtpConnectionType = x.SmtpConnectionType, PopConnectionType = x.PopConnectionType, ImapConnectionType = x.ImapConnectionType };
        }

        return item;
    }

    public UserEmail Save(UserEmail item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // The insert is skipped when a row with the same Id or Email already exists. The final
        // SELECT returns the Id of the row holding this Email, so saving an existing address
        // returns its current key instead of adding a duplicate.
        var script =
            @" INSERT INTO [dbo].[UserEmails]  ([Email] ,[Password],[UserId],[ImapServer],[ImapConnectionType],[ImapPort],[SmtpServer],[SmtpPort],[SmtpConnectionType],[PopServer],[PopPort],[PopConnectionType],[ServerId]) SELECT @Email,@Password,@UserId,@ImapServer,@ImapConnectionType,@ImapPort,@SmtpServer,@SmtpPort,@SmtpConnectionType,@PopServer,@PopPort,@PopConnectionType,@ServerId WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[UserEmails] AS c  WHERE c.[Id]=@Id OR [Email]=@Email); SELECT [Id] FROM [dbo].[UserEmails] AS c   WHERE c.[Email]=@Email";
        var update =
            "UPDATE [dbo].[UserEmails]  SET [Email]=@Email ,[Password]=@Password,[UserId]=@UserId,[ImapServer]=@ImapServer,[ImapConnectionType]=@ImapConnectionType, [ImapPort]=@ImapPort,[SmtpServer]=@SmtpServer,[SmtpPort]=@SmtpPort,[SmtpConnectionType]=@SmtpConnectionType,[PopServer]=@PopServer,[PopPort]=@PopPort,[PopConnectionType]=@PopConnectionType,[ServerId]=@ServerId  WHERE [Id]=@Id; SELECT @Id ";
        using (var connection = GetConnection())
        {
            var scr = script;

            if (item.Id > 0)
            {
                scr = update;
            }

            var server = item.EmailServer;
            // With no server, ServerId is null and all ports and connection types default to 0;
            // with a saved server, its values are copied along with its Id.
            object param = new
            {
                item.Email,
                item.Id,
                item.Password,
                item.UserId,
                serverId = server?.Id,
                server?.SmtpServer,
                server?.ImapServer,
                SmtpConnectionType = server?.SmtpConnectionType ?? 0,
                ImapConnectionType = server?.ImapConnectionType ?? 0,
                PopConnectionType = server?.PopConnectionType ?? 0,
                SmtpPort = server?.SmtpPort ?? 0,
                ImapPort = server?.ImapPort ?? 0,
                PopPort = server?.PopPort ?? 0,
                server?.PopServer
            };
            // An unsaved server (Id 0) stores ServerId as 0 rather than null. On reading back, 0
            // fails the positive check in MapUserEmail, so the inline ImapServer columns are used
            // instead.
            if (server != null && server.Id == 0)
            {
                param = new
                {
                    item.Email,
                    item.Id,
                    item.Password,
                    item.UserId,
                    serverId = server.Id,
                    SmtpServer = server.SmtpServer,
                    SmtpConnectionType = server.SmtpConnectionType,
                    SmtpPort = server.SmtpPort,
                    ImapServer = server.ImapServer,
                    ImapPort = server.ImapPort,
                    ImapConnectionType = server.ImapConnectionType,
                    PopConnectionType = server.PopConnectionType,
                    PopPort = server.PopPort,
                    PopServer = server.PopServer
                };
            }
            item.Id = connection.ExecuteScalar<long>(scr,
                param);
        }

        return item;
    }

    public void Delete(long id)
    {
        // Removes just the UserEmails row; unlike the server delete, this script deletes no
        // folders, messages or attachments.
        var script = @"DELETE FROM [dbo].[UserEmails] WHERE Id = @id";

        using var connection = GetConnection();
        connection.Query(script, new { id });
    }

    private static string _select = @"SELECT [Id],[Email],[Password],[UserId],[Timestamp],[ImapServer],[ImapConnectionType],[ImapPort],[SmtpServer],[SmtpPort],[SmtpConnectionType],[PopServer],[PopPort],[PopConnectionType],[ServerId] FROM [dbo].[UserEmails]  with(nolock)";


    public UserEmail GetById(long id, ISessionContext sessionContext = null)
    {
        var script = _select + " WHERE [Id]=@id";

        using var connection = GetConnection();
        // Returns null when no row has this Id.
        return connection.Query<UserEmailData>(script, new { id }).Select(MapUserEmail).FirstOrDefault();
    }

    public UserEmail GetByEmail(string email, long userId)
    {
        // Matches the address only within the given user, and returns null when that user has no
        // such mailbox.
        var script = _select + " WHERE [Email]=@email  AND [UserId]=@userId";

        using var connection = GetConnection();
        return connection.Query<UserEmailData>(script, new { email, userId }).Select(MapUserEmail).FirstOrDefault();
    }
}
