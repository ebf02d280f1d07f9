/*
 * Reads and writes rows of the EmailServers table as EmailServer objects through Dapper, opening a
 * connection from the base class in each method and disposing it when the method ends. Lookups
 * filter by customer, by id or by domain plus customer. Save inserts or updates depending on the
 * item's Id, and after an update it clears IMAP authentication failure state on UserEmails rows
 * that point at the server. Delete removes the server together with the folders, messages,
 * attachments and UserEmails rows that hang off it.
 */
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class EmailServerRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IEmailServerRepository
{
    /// <summary>
    /// Unfiltered column list; only GetAll uses it, while the other reads repeat the same columns
    /// inline with their own WHERE clauses.
    /// </summary>
    private const string Select =
        """
        SELECT "Id" ,"ImapLoginType","SmtpLoginType","ImapServer" ,"ImapPort"  ,"SmtpServer" ,"SmtpPort" ,"PopServer" ,"PopPort" ,"Timestamp"  
        ,"CustomerId","SmtpConnectionType","PopConnectionType","ImapConnectionType","Json","Name","Domains" FROM public."EmailServers"
        """;

    public List<EmailServer> GetServer(int customerId)
    {
        // The anonymous property name supplies the value for the :customerId placeholder in the
        // query.
        var param = new
        {
            customerId
        };

        const string query =
            """
            SELECT "Id" ,"ImapLoginType","SmtpLoginType","ImapServer" ,"ImapPort"  ,"SmtpServer" ,"SmtpPort" ,"PopServer" ,"PopPort" ,"Timestamp"  
            ,"CustomerId","SmtpConnectionType","PopConnectionType","ImapConnectionType","Json","Name","Domains" FROM public."EmailServers" WHERE "CustomerId"=:customerId
            """;

        using var db = GetConnection();
        // The spread copies every mapped row into a new List, so a customer with no servers yields
        // an empty list rather than null.
        return [.. db.Query<EmailServer>(query, param)];
    }

    public EmailServer Get(long id)
    {
        var param = new
        {
            id
        };

        const string query =
            """
            SELECT "Id" ,"ImapLoginType","SmtpLoginType","ImapServer" ,"ImapPort"  ,"SmtpServer" ,"SmtpPort" ,"PopServer" ,"PopPort" ,"Timestamp"  
            ,"CustomerId","SmtpConnectionType","PopConnectionType","ImapConnectionType","Json","Name","Domains" FROM public."EmailServers" WHERE "Id"=:id LIMIT 1
            """;

        using var db = GetConnection();
        // QueryFirstOrDefault yields null when no row has this id.
        return db.QueryFirstOrDefault<EmailServer>(query, param);
    }

    /// <summary>
    /// Declared with new, so it hides a GetAll member inherited from RepositoryBase rather than
    /// overriding it.
    /// </summary>
    public new List<EmailServer> GetAll()
    {
        const string query = Select;

        using var db = GetConnection();
        return [.. db.Query<EmailServer>(query)];
    }

    public EmailServer Save(EmailServer item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // RETURNING hands the generated "Id" back as a single value, which ExecuteScalar reads
        // below.
        const string insertQuery =
            """
             INSERT INTO public."EmailServers"  ("ImapServer" ,"ImapPort"  ,"SmtpServer" ,"SmtpPort" ,"PopServer" ,"PopPort"   ,"CustomerId","SmtpConnectionType","PopConnectionType","ImapConnectionType","Json","Name","Domains","SmtpLoginType","ImapLoginType") 
             SELECT :ImapServer ,:ImapPort  ,:SmtpServer ,:SmtpPort ,:PopServer ,:PopPort  ,:CustomerId,:SmtpConnectionType,:PopConnectionType,:ImapConnectionType,:Json,:Name,:Domains,:SmtpLoginType,:ImapLoginType 
             RETURNING "Id"
            """;

        // The trailing SELECT gives ExecuteScalar a value to read on the update path; Save
        // discards that value when the item already has an Id.
        const string updateQuery =
            """
            UPDATE public."EmailServers"  
            SET "Json"=:Json,"ImapServer"=:ImapServer,"ImapConnectionType"=:ImapConnectionType, "ImapPort"=:ImapPort,"SmtpServer"=:SmtpServer,"SmtpPort"=:SmtpPort,"SmtpConnectionType"=:SmtpConnectionType,"PopServer"=:PopServer,"PopPort"=:PopPort,"PopConnectionType"=:PopConnectionType,"Name"=:Name,"Domains"=:Domains,"SmtpLoginType"=:SmtpLoginType,"ImapLoginType"=:ImapLoginType  WHERE "Id"=:Id; 
            SELECT :CustomerId 
            """;

        // A positive Id selects the update; for example, Id 0 runs the insert and the database
        // assigns the key.
        var query = item.Id > 0 ? updateQuery : insertQuery;

        using var db = GetConnection();
        var param = new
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
            item.Domains,
            item.SmtpLoginType,
            item.ImapLoginType
        };

        var id = db.ExecuteScalar<long>(query, param);

        // After an insert, the generated key is copied onto the item that is returned. After an
        // update, every mailbox on this server with a nonzero fail count or a blocked flag gets
        // its count reset to 0, its flag cleared and its error set to NULL.
        if (item.Id == 0)
            item.Id = id;
        else
            db.Execute(
                "UPDATE public.\"UserEmails\" SET \"ImapAuthFailCount\"=0,\"ImapAuthBlocked\"=false,\"ImapAuthError\"=NULL WHERE \"ServerId\"=:Id AND (\"ImapAuthFailCount\"<>0 OR \"ImapAuthBlocked\")",
                new { item.Id });

        return item;
    }


    public void Delete(long id)
    {
        using var db = GetConnection();
        // Children go first: attachments, then messages, then folders. UserEmails is deleted last
        // because every earlier subquery finds its rows through UserEmails."ServerId"; deleting it
        // sooner would make those subqueries match nothing and leave the child rows behind.
        db.Execute(
            "DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" IN (SELECT \"Id\" FROM public.\"EmailFolders\" WHERE \"UserEmailId\" IN (SELECT \"Id\" FROM public.\"UserEmails\" WHERE \"ServerId\"=:id)));" +
            "DELETE FROM public.\"EmailMessages\" WHERE \"FolderId\" IN (SELECT \"Id\" FROM public.\"EmailFolders\" WHERE \"UserEmailId\" IN (SELECT \"Id\" FROM public.\"UserEmails\" WHERE \"ServerId\"=:id));" +
            "DELETE FROM public.\"EmailFolders\" WHERE \"UserEmailId\" IN (SELECT \"Id\" FROM public.\"UserEmails\" WHERE \"ServerId\"=:id);" +
            "DELETE FROM public.\"EmailServers\" WHERE \"Id\"=:id;" +
            "DELETE FROM public.\"UserEmails\" WHERE \"ServerId\"=:id;",
            new { id });
    }

    public EmailServer? GetByDomain(string domain, int customerId)
    {
        // A null or empty domain returns null without opening a connection.
        if (string.IsNullOrEmpty(domain)) return null;

        // The domain must equal the whole "Domains" value for that customer, and LIMIT 1 returns a
        // single row even when several rows match.
        using (var db = GetConnection())
            return db.QueryFirstOrDefault<EmailServer>(
                "SELECT  \"Id\" ,\"ImapLoginType\",\"SmtpLoginType\",\"ImapServer\" ,\"ImapPort\"  ,\"SmtpServer\" ,\"SmtpPort\" ,\"PopServer\" ,\"PopPort\" ,\"Timestamp\"  ,\"CustomerId\",\"SmtpConnectionType\",\"PopConnectionType\",\"ImapConnectionType\",\"Json\",\"Name\",\"Domains\" FROM public.\"EmailServers\" WHERE \"Domains\"=:domain AND \"CustomerId\" = :customerId LIMIT 1",
                new { domain, customerId });
    }
}
