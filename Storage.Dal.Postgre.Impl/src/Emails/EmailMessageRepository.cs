/*
 * Stores and reads email messages and their attachments in PostgreSQL through Dapper and Npgsql,
 * building SQL from constant column lists plus conditions assembled for each request. The bulk
 * Save splits messages into inserts and updates inside one transaction. New rows are bulk-copied
 * in binary form into a temporary table and upserted, the returned Ids are written back onto the
 * models, and their attachments are then bulk-saved. EnsureFromAccountResolved runs both before
 * writes and after reads. It normalizes the sender address, links it to a Contacts row, and
 * updates the stored row for messages that already have an Id. Folder counters are written to
 * EmailFolderCounters by RecalcFolderCounters and read back by GetCountersFromTable, while several
 * batch methods page through rows by Id, status and folder version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using Storage.Dal.Postgre.Impl.Helpers;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using ShortEmailMessage = Storage.Server.Dal.Emails.Entities.ShortEmailMessage;

namespace Storage.Dal.Postgre.Impl.Emails;

/// <summary>
/// Email message repository PostgreSQL realization.
/// </summary>
public sealed partial class EmailMessageRepository : RepositoryBase, IEmailMessageRepository
{
    /// <summary>
    /// The table fields for select.
    /// </summary>
    private const string Select =
        """
        SELECT em."HasThreadAttachments", em."MessageId", em."IsDeleted", em."Id", em."Subject", em."From", 
        em."FromAccount", em."FromAddress", em."FromDisplayName", em."To", em."Cc", 
        em."Bcc", em."Body", em."HtmlBody", em."FolderId", em."OwnerId", em."Uid", 
        em."WasSent", em."WasRead", em."Date", em."HasAttachments", em."Important", 
        em."Size", em."ParentId", em."HasChildren", em."Labels", em."ThreadId", 
        em."Timestamp", ei."Method" AS "Method", ei."State" AS "InviteStatus", em."ReplyToId", em."ReplyTo", 
        em."AutoSubmitted", em."IsDispositionNotificationTo", em."IsReturnReceiptTo", em."MdnSent" 
        FROM public."EmailMessages" em 
        LEFT JOIN public."EventEmailInvite" ei ON ei."MessageId" = em."Id" 
        """;

    /// <summary>
    /// Column list for API reads. It holds the same message and invite columns as Select, plus the
    /// sender contact's FullName as FromName and the send-item status and error columns. It has no
    /// FROM clause, so callers can append extra columns first and then SelectWithContactSources.
    /// </summary>
    private const string SelectWithContactFields =
        """
        SELECT em."HasThreadAttachments", em."MessageId", em."IsDeleted", em."Id", em."Subject", em."From", 
        em."FromAccount", em."FromAddress", em."FromDisplayName", em."To", em."Cc", 
        em."Bcc", em."Body", em."HtmlBody", em."FolderId", em."OwnerId", em."Uid", 
        em."WasSent", em."WasRead", em."Date", em."HasAttachments", em."Important", 
        em."Size", em."ParentId", em."HasChildren", em."Labels", em."ThreadId", 
        em."Timestamp", ei."Method" AS "Method", ei."State" AS "InviteStatus", em."ReplyToId", em."ReplyTo", 
        em."AutoSubmitted",em."IsDispositionNotificationTo", em."IsReturnReceiptTo", em."MdnSent",c."FullName" AS "FromName", si."Status" AS "SendStatus", si."LastSmtpError", si."LastImapError", si."SmtpStatus", si."ImapStatus" 
        """;

    /// <summary>
    /// FROM part that matches SelectWithContactFields. Contacts and send items are left joined, so
    /// missing rows come back as nulls. The inner join to EmailFolders also requires
    /// em."FolderVersion" to equal the folder's "Version", so messages whose version differs from
    /// the folder's current one are dropped. Select does not apply this filter.
    /// </summary>
    private const string SelectWithContactSources =
        """
        FROM public."EmailMessages" em 
        LEFT JOIN public."EventEmailInvite" ei ON ei."MessageId" = em."Id" 
        LEFT JOIN public."Contacts" c ON c."Id" = em."FromAccount" 
        LEFT JOIN public."EmailMessageSendItems" si ON si."EmailMessageId" = em."Id" 
        INNER JOIN public."EmailFolders" ef ON ef."Id" = em."FolderId" AND ef."Version" = em."FolderVersion"
        """;

    /// <summary>
    /// Maximum subject length applied in InsertMessages. A longer subject is cut with Substring
    /// before it is copied.
    /// </summary>
    private const int MaxSubjectLength = 4000;

    /// <summary>
    /// Id аккаунтов (Contacts.Id) по email'ам — используется при записи писем для проставления
    /// FromAccount / FromDisplayName по полю "From".
    /// </summary>
    private const string AccountsSelectSql =
        """
        SELECT "Id", "Email", "FullName"
        FROM public."Contacts"
        WHERE lower("Email") = ANY(:emailsLower)
        """;

    /// <summary>
    /// Run by EnsureFromAccountResolved with a list of parameter objects, so Dapper executes it
    /// once per element. It writes the resolved contact Id, the normalized address and the display
    /// name to a message that already exists.
    /// </summary>
    private const string UpdateFromAccountSql =
        """
        UPDATE public."EmailMessages" SET "FromAccount" = :accountId, "FromAddress" = :fromAddress,
                                          "FromDisplayName" = :fromDisplayName
        WHERE "Id" = :id
        """;

    /// <summary>
    /// Attachment columns plus the preview file Id. The left join keeps attachments that have no
    /// preview link, whose PreviewFileId is then null, and it is limited to one EntityType value.
    /// Callers append their own WHERE clause to this text.
    /// </summary>
    private const string SelectAttachments =
        """
        SELECT at."Id",at."Hash",at."FileId",at."MessageId",at."OwnerId",at."FileName",at."MimeType",at."ContentType",at."Timestamp",at."Size",at."Cid",at."IsBodyPart",fp."PreviewFileId" 
        FROM public."EmailAttachments" at LEFT JOIN public."FilePreviewLinks" fp ON fp."EntityId" = at."Id" and fp."EntityType" = 33
        """;

    /// <summary>
    /// Replaces <c>em."HtmlBody"</c> in a SELECT fragment with <c>NULL::text AS "HtmlBody"</c>,
    /// so the resulting row never materializes the (potentially multi-megabyte) body text.
    /// </summary>
    private static string WithoutHtmlBodyColumn(string select, bool withoutHtmlBody)
    {
        if (!withoutHtmlBody) return select;
        // Ordinal Replace changes every occurrence. Select and SelectWithContactFields each
        // contain em."HtmlBody" once, so exactly one column is swapped and the column keeps its
        // name for mapping.
        return select.Replace("em.\"HtmlBody\"", "NULL::text AS \"HtmlBody\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmailMessageRepository"/> class.
    /// </summary>
    /// <param name="connectionProvider">The connection provider.</param>
    public EmailMessageRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    #region public methods

    /// <inheritdoc />
    public void Delete(long id) => Delete([id]);

    /// <inheritdoc />
    public void Delete(IList<long> ids)
    {
        // Returns before any SQL when the list is empty, because an empty IN () list is not valid
        // SQL.
        if (!ids.Any()) return;
        // Ids are joined as plain numbers, so [5, 9] becomes "5,9" in every IN list below.
        string idString = string.Join(",", ids);
        // The order of the statements matters. The Files delete selects FileIds through
        // EmailAttachments, so it must run before those attachment rows are removed. Invites and
        // attachments go before the messages they point to. All four statements run as one
        // command.
        string q = $"""
            DELETE FROM public."EventEmailInvite" WHERE "MessageId" IN ({idString});
            DELETE FROM public."Files" WHERE "Id" IN (SELECT "FileId" FROM public."EmailAttachments" WHERE "MessageId" IN ({idString}));
            DELETE FROM public."EmailAttachments" WHERE "MessageId" IN ({idString});
            DELETE FROM public."EmailMessages" WHERE "Id" IN ({idString});
            """;
        using var connection = GetConnection();
        connection.Execute(q, ids);
    }

    /// <inheritdoc />
    public void MarkAsRead(long ownerId, long[] ids, bool wasRead)
    {
        // An empty or null array returns without touching the database.
        if (!ids.FastAny()) return;
        string idString = string.Join(",", ids);
        // Matches the listed messages and also any message whose ParentId is one of them, so
        // marking a thread root also marks its children. The OwnerId condition limits the update
        // to that owner's rows. For example, ids [10] updates row 10 and every child with ParentId
        // 10.
        string query = $"UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead WHERE (\"Id\" IN ({idString}) OR \"ParentId\" IN ({idString})) AND \"OwnerId\" = :ownerId";
        using var connection = GetConnection();
        connection.Execute(query, new { ownerId, wasRead }, commandType: CommandType.Text);
    }

    /// <inheritdoc />
    public void MarkFolderAsRead(long ownerId, long folderId, bool wasRead)
    {
        // Updates every message in the folder for that owner, deleted ones included, because there
        // is no IsDeleted filter.
        string query = "UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead WHERE \"FolderId\" = :folderId AND \"OwnerId\" = :ownerId";
        using var connection = GetConnection();

        connection.Execute(query, new { folderId, ownerId, wasRead }, commandType: CommandType.Text);
    }

    /// <inheritdoc />
    public void Save(List<EmailMessage> items)
    {
        // Splits the batch by Id, writes inserts, updates and newly collected attachments in one
        // transaction, and fills in the Ids of inserted models.
        ArgumentNullException.ThrowIfNull(items);

        // Filled by InsertMessages with the attachments of newly inserted messages once their Ids
        // are known. Attachments on messages in updateItems are not saved here.
        var attachments = new List<EmailMessageAttachment>();
        var insertItems = new List<EmailMessage>(items.Count);
        // The list sizes are capacity hints only and do not limit how many items each list can
        // hold.
        var updateItems = new List<EmailMessage>(items.Count / 2);
        foreach (var item in items)
        {
            // A positive Id means the row already exists. Zero or a negative Id sends the item to
            // the insert path.
            if (item.Id > 0)
                updateItems.Add(item);
            else
                insertItems.Add(item);
        }

        using IDbConnection connection = GetConnection();
        using IDbTransaction transaction = connection.BeginTransaction();
        // Any failure in the three steps rolls back everything, including the temporary tables
        // created inside the transaction, since PostgreSQL DDL is transactional.
        try
        {
            // Inserts must run before attachments are saved, because InsertMessages is what
            // assigns MessageId and OwnerId to the attachments it collects.
            if (insertItems.Count > 0)
                InsertMessages(insertItems, attachments, GetUnderlyingPgConnection(connection));

            // Updates run on the same connection and transaction as the inserts.
            if (updateItems.Count > 0)
                UpdateMessages(updateItems, GetUnderlyingPgConnection(connection));

            // Only attachments gathered during the insert step reach this call.
            if (attachments.Count > 0)
                SaveAttachments(attachments, GetUnderlyingPgConnection(connection));

            transaction.Commit();
        }
        catch (Exception)
        {
            transaction.Rollback();
            // The exception is rethrown after the rollback, so the caller sees the original
            // failure.
            throw;
        }
    }

    /// <summary>
    /// Bulk insert path. It resolves sender accounts, binary-copies the messages into a temporary
    /// table, upserts them into EmailMessages, and then matches the returned rows back to the
    /// models by FolderId and Uid to set Ids and queue attachments.
    /// </summary>
    private static void InsertMessages(
        List<EmailMessage> messages,
        List<EmailMessageAttachment> attachments,
        NpgsqlConnection conn)
    {
        // Resolution runs first so that the normalized From, FromAccount, FromAddress and
        // FromDisplayName are the values that get copied. These models have no positive Id, so no
        // UPDATE is issued for them.
        EnsureFromAccountResolved(messages, conn);
        // The temporary table's column order and types must match the Write calls below exactly.
        // Binary COPY is positional and type-strict, so a missing, extra or differently typed
        // value makes the import fail.
        conn.Execute(
            """
            CREATE TEMPORARY TABLE "tmp_insert_email_messages" (
            	"Id" bigint,
            	"Subject" text NULL,
            	"From" character varying(1024) NULL,
            	"FromAccount" BIGINT NULL,
            	"FromAddress" character varying(512) NULL,
            	"FromDisplayName" character varying(512) NULL,
            	"To" text NULL,
            	"Cc" text NULL,
            	"Bcc" text NULL,
            	"Body" text NULL,
            	"HtmlBody" text NULL,
            	"FolderId" BIGINT NOT NULL,
            	"Labels" character varying(1024) NULL,
            	"Uid" BIGINT NOT NULL,
            	"WasRead" boolean DEFAULT false,
            	"WasSent" boolean DEFAULT false,
            	"WasReplied" boolean DEFAULT false,
            	"HasAttachments" boolean DEFAULT false,
            	"HasThreadAttachments" boolean DEFAULT false,
            	"IsDeleted" boolean DEFAULT false,
            	"OwnerId" BIGINT NOT NULL,
            	"ParentId" BIGINT NULL,
            	"ReplyToId" BIGINT NULL,
            	"ReplyTo" text NULL,
            	"HasChildren" boolean DEFAULT false,
            	"Size" BIGINT NOT NULL,
            	"Date" timestamp NULL,
            	"Important" boolean DEFAULT false,
            	"MessageId" character varying(1024) NULL,
            	"AutoSubmitted" INT NULL,
            	"IsDispositionNotificationTo" boolean DEFAULT false,
            	"IsReturnReceiptTo" boolean DEFAULT false);
            """);

        // COPY without a column list fills every column of the temporary table in declared order,
        // one row for each StartRow call.
        using (NpgsqlBinaryImporter importer = conn.BeginBinaryImport("copy tmp_insert_email_messages from STDIN (FORMAT BINARY)"))
        {
            foreach (EmailMessage item in messages)
            {
                importer.StartRow();
                // The Id is copied but is left out of the final INSERT column list, so the
                // database assigns the new Ids.
                importer.Write(item.Id);

                // A null subject is stored as SQL NULL. Null Body and HtmlBody become empty
                // strings instead, because they go through EscapeString.
                if (item.Subject == null)
                {
                    importer.WriteNull();
                }
                else
                {
                    // EscapeString strips NUL characters, which PostgreSQL text cannot hold. The
                    // cleaned subject is also written back onto the model.
                    item.Subject = EscapeString(item.Subject);
                    // For example, a 4500-character subject becomes Substring(0, 3999), which is
                    // 3999 characters.
                    if (item.Subject.Length > MaxSubjectLength)
                        item.Subject = item.Subject.Substring(0, MaxSubjectLength - 1);

                    importer.Write(item.Subject);
                }

                // EscapeString turns a null or empty From into an empty string, so this column is
                // never NULL here.
                importer.Write(EscapeString(item.From?.ToString()));
                if (item.FromAccount.HasValue)
                    importer.Write(item.FromAccount.Value);
                else
                    importer.WriteNull();
                // An empty address is stored as NULL rather than as an empty string.
                if (string.IsNullOrEmpty(item.FromAddress))
                    importer.WriteNull();
                else
                    importer.Write(item.FromAddress);

                // The display name is cleaned first. An empty result is stored as NULL.
                string fromDisplayName = EscapeString(item.FromDisplayName);
                if (string.IsNullOrEmpty(fromDisplayName))
                    importer.WriteNull();
                else
                    importer.Write(fromDisplayName);

                // The address lists and, below, Labels are written with ';' as the separator.
                // Create joins the same lists with ';' as well.
                importer.WriteEnumerable(';', item.To);
                importer.WriteEnumerable(';', item.Cc);
                importer.WriteEnumerable(';', item.Bcc);
                importer.Write(EscapeString(item.Body));
                importer.Write(EscapeString(item.HtmlBody));
                importer.Write(item.FolderId);
                importer.WriteEnumerable(';', item.Labels);
                importer.Write(item.Uid);
                importer.Write(item.WasRead);
                importer.Write(item.WasSent);
                importer.Write(item.WasReplied);
                importer.Write(item.HasAttachments);
                // A null HasThreadAttachments is stored as false, the same as the column default.
                importer.Write(item.HasThreadAttachments ?? false);
                importer.Write(item.IsDeleted);
                importer.Write(item.OwnerId);
                if (item.ParentId.HasValue)
                    importer.Write(item.ParentId.Value);
                else
                    importer.WriteNull();
                if (item.ReplyToId.HasValue)
                    importer.Write(item.ReplyToId.Value);
                else
                    importer.WriteNull();
                importer.Write(item.ReplyTo);
                importer.Write(item.HasChildren);
                importer.Write(item.Size);
                if (item.Date.HasValue)
                    importer.Write(item.Date.Value);
                else
                    importer.WriteNull();

                importer.Write(item.Important);
                importer.Write(item.MessageId);
                // The enum is written as int to match the INT column. A different CLR type would
                // break the binary COPY.
                importer.Write((int)item.AutoSubmitted);
                importer.Write(item.IsDispositionNotificationTo);
                importer.Write(item.IsReturnReceiptTo);
            }

            // Complete finishes the COPY. If the importer is disposed without it, the import is
            // cancelled and no rows reach the temporary table.
            importer.Complete();
            importer.Close();
        }

        // Upserts from the temporary table. When the row conflicts with UIDX_EmailMessages, only
        // WasRead is overwritten. RETURNING reports both newly inserted rows and conflicting
        // existing rows, so messages already stored get their existing Id back. buffered: true
        // reads all rows before the mapping loop starts.
        IEnumerable<InsertedMessageMap> inserted = conn.Query<InsertedMessageMap>(
            """
            with ins as(
            	insert into public."EmailMessages" (
            		"Subject",
            		"From",
            		"FromAccount",
            		"FromAddress",
            		"FromDisplayName",
            		"To",
            		"Cc",
            		"Bcc",
            		"Body",
            		"HtmlBody",
            		"FolderId",
            		"Labels",
            		"Uid",
            		"WasRead",
            		"WasSent",
            		"WasReplied",
            		"HasAttachments",
            		"HasThreadAttachments",
            		"IsDeleted",
            		"OwnerId",
            		"ParentId",
            		"ReplyToId",
            		"ReplyTo",
            		"HasChildren",
            		"Size",
            		"Date",
            		"Important",
            		"MessageId",
            		"AutoSubmitted",
            		"IsDispositionNotificationTo",
            		"IsReturnReceiptTo")
            	select
            		"Subject",
            		"From",
            		"FromAccount",
            		"FromAddress",
            		"FromDisplayName",
            		"To",
            		"Cc",
            		"Bcc",
            		"Body",
            		"HtmlBody",
            		"FolderId",
            		"Labels",
            		"Uid",
            		"WasRead",
            		"WasSent",
            		"WasReplied",
            		"HasAttachments",
            		"HasThreadAttachments",
            		"IsDeleted",
            		"OwnerId",
            		"ParentId",
            		"ReplyToId",
            		"ReplyTo",
            		"HasChildren",
            		"Size",
            		"Date",
            		"Important",
            		"MessageId",
            		"AutoSubmitted",
            		"IsDispositionNotificationTo",
            		"IsReturnReceiptTo"
            	from tmp_insert_email_messages
            	on conflict on constraint "UIDX_EmailMessages" do update set "WasRead" = EXCLUDED."WasRead"
            	returning "Id", "FolderId", "Uid"
            )
            select "Id", "FolderId", "Uid" from ins;
            """,
            buffered: true);

        foreach (InsertedMessageMap row in inserted)
        {
            // Each returned row is matched to a model by FolderId and Uid, because the database
            // Ids were not known when the rows were copied.
            EmailMessage? model = messages.FirstOrDefault(x => x.FolderId == row.FolderId && x.Uid == row.Uid);
            // A returned row without a matching model is skipped.
            if (model == null) continue;

            model.Id = row.Id;
            if (model.Attachments != null)
            {
                foreach (EmailMessageAttachment attachment in model.Attachments)
                {
                    // OwnerId and MessageId are set here because the attachment temporary table
                    // declares both as NOT NULL.
                    attachment.OwnerId = model.OwnerId;
                    attachment.MessageId = model.Id;

                    attachments.Add(attachment);
                }
            }
        }
    }

    /// <summary>
    /// Updates existing rows in one statement. Only the listed columns change. Subject, bodies,
    /// recipients, Date, Size and IsDeleted keep their stored values.
    /// </summary>
    private static void UpdateMessages(List<EmailMessage> messages, NpgsqlConnection conn)
    {
        // Resolves accounts before the payload is built, so the update carries the resolved sender
        // fields. Rows with a positive Id also get UpdateFromAccountSql here when a contact
        // matches.
        EnsureFromAccountResolved(messages, conn);
        // Labels are joined with ',' here, and a null list becomes an empty string.
        var data = messages.Select(item => new
        {
            item.Id,
            item.MessageId,
            From = EscapeString(item.From?.ToString()),
            item.FromAccount,
            item.FromAddress,
            item.FromDisplayName,
            Labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty,
            item.HasChildren,
            item.WasSent,
            item.HasThreadAttachments,
            item.WasRead,
            item.FolderId,
            item.Important,
            item.Uid,
            item.WasReplied
        }).ToArray();

        // jsonb_to_recordset turns the serialized array into typed rows, so the whole batch is one
        // UPDATE ... FROM. JSON keys are matched to the quoted record columns by name.
        // System.Text.Json keeps the PascalCase property names by default, which is why the
        // anonymous type's names must equal the column names. Items whose Id has no row are
        // ignored.
        const string query =
            """
            UPDATE public."EmailMessages" AS em
            SET "MessageId"=src."MessageId", "From"=src."From", "FromAccount"=src."FromAccount",
                "FromAddress"=src."FromAddress", "FromDisplayName"=src."FromDisplayName", "Labels"=src."Labels",
                "HasChildren"=src."HasChildren", "WasSent"=src."WasSent", "HasThreadAttachments"=src."HasThreadAttachments",
                "WasRead"=src."WasRead", "FolderId"=src."FolderId", "Important"=src."Important",
                "Uid"=src."Uid", "WasReplied"=src."WasReplied"
            FROM jsonb_to_recordset(CAST(:json AS jsonb)) AS src(
                "Id" bigint, "MessageId" text, "From" text, "FromAccount" bigint, "FromAddress" text, "FromDisplayName" text,
                "Labels" text, "HasChildren" boolean, "WasSent" boolean, "HasThreadAttachments" boolean, "WasRead" boolean,
                "FolderId" bigint, "Important" boolean, "Uid" bigint, "WasReplied" boolean)
            WHERE em."Id" = src."Id";
            """;
        conn.Execute(query, new { json = System.Text.Json.JsonSerializer.Serialize(data) });
    }

    /// <inheritdoc />
    public void Create(EmailMessage item, ISessionContext sessionContext)
    {
        // Inserts one message on the session's connection and stores the generated Id on the item.
        ArgumentNullException.ThrowIfNull(item);

        const string query =
            """
            insert into public."EmailMessages" ("ReplyToId","Subject","From","FromAccount","FromAddress","FromDisplayName","To","Cc","Bcc","Body","HtmlBody","FolderId","Labels","Uid","WasRead","WasSent","WasReplied","HasAttachments","HasThreadAttachments","IsDeleted","OwnerId","ParentId","HasChildren","Size","Date","Important","MessageId","ReplyTo","AutoSubmitted","IsDispositionNotificationTo","IsReturnReceiptTo")VALUES(:ReplyToId,:Subject,:From,:FromAccount,:FromAddress,:FromDisplayName,:To,:Cc,:Bcc,:Body,:HtmlBody,:FolderId,:Labels,:Uid,:WasRead,:WasSent,:WasReplied,:HasAttachments,:HasThreadAttachments,:IsDeleted,:OwnerId,:ParentId,:HasChildren,:Size,:Date,:Important,:MessageId,:ReplyTo,:AutoSubmitted,:IsDispositionNotificationTo,:IsReturnReceiptTo) RETURNING "Id"
            """;
        // A null list becomes an empty string. Otherwise the entries are joined with ';', for
        // example [a, b] gives "a;b".
        var email = string.Join(";", item.Cc ?? []);
        var bcc = string.Join(";", item.Bcc ?? []);
        var to = string.Join(";", item.To ?? []);
        var htmlBody = EscapeString(item.HtmlBody);
        var labels = string.Join(";", item.Labels ?? []);
        using var connection = GetConnection(sessionContext);
        // Runs before the insert so the resolved sender fields are part of the INSERT. The
        // rewritten From also feeds the From parameter below.
        EnsureFromAccountResolved([item], connection);
        // An empty display name is stored as NULL, and any other value is stripped of NUL
        // characters.
        string? fromDisplayName = string.IsNullOrEmpty(item.FromDisplayName) ? null : EscapeString(item.FromDisplayName);
        // ExecuteScalar reads the value from RETURNING "Id" and assigns it to the model.
        item.Id = connection.ExecuteScalar<long>(query, new
        {
            item.MessageId,
            Body = EscapeString(item.Body),
            item.FolderId,
            HtmlBody = htmlBody,
            item.OwnerId,
            Subject = EscapeString(item.Subject),
            item.ParentId,
            item.Uid,
            item.WasRead,
            item.WasSent,
            Bcc = bcc,
            Cc = email,
            To = to,
            item.Size,
            From = EscapeString(item.From?.ToString()),
            item.FromAccount,
            item.FromAddress,
            FromDisplayName = fromDisplayName,
            item.Date,
            item.HasAttachments,
            item.HasThreadAttachments,
            item.Important,
            item.WasReplied,
            item.HasChildren,
            item.IsDeleted,
            Labels = labels,
            item.ReplyToId,
            item.ReplyTo,
            item.AutoSubmitted,
            item.IsDispositionNotificationTo,
            item.IsReturnReceiptTo
        });
    }

    /// <summary>
    /// Returns an empty string for null or empty input, so callers never get null back from it.
    /// Otherwise it removes every NUL character, for example "a\0b" becomes "ab".
    /// </summary>
    private static string? EscapeString(string? itemHtmlBody)
    {
        if (string.IsNullOrEmpty(itemHtmlBody))
        {
            return string.Empty;
        }

        return itemHtmlBody.Replace("\0", "");
    }

    /// <inheritdoc />
    public void Save(List<EmailMessageAttachment> items)
    {
        // Saves attachments one at a time, opening a connection for each item, and sets Ids on
        // inserted items.
        ArgumentNullException.ThrowIfNull(items);

        foreach (var item in items)
        {
            using var connection = GetConnection();
            // The default hash is GetSha1Hash of "{MessageId}_{FileName}". For message 42 and file
            // "a.pdf", that is the hash of "42_a.pdf".
            if (string.IsNullOrEmpty(item.Hash))
            {
                item.Hash = $"{item.MessageId}_{item.FileName}".GetSha1Hash();
            }

            var data = new
            {
                item.Cid,
                item.FileId,
                item.Hash,
                item.MessageId,
                item.Id,
                item.FileName,
                item.OwnerId,
                item.MimeType,
                item.Size
            };
            // A positive Id updates the row in place. The UPDATE leaves Cid unchanged.
            if (item.Id > 0)
            {
                connection.ExecuteScalar(@" UPDATE public.""EmailAttachments"" SET ""FileId""=:FileId,""MessageId""=:MessageId,""OwnerId""=:OwnerId,""FileName""=:FileName,""MimeType""=:MimeType,""Hash""=:Hash,""Size""=:Size WHERE ""Id""=:id ",
                    data
                );
            }
            else
            {
                // The INSERT is skipped when any attachment row, on any message, already has this
                // Hash. The trailing SELECT then returns the Id of a row with that Hash, so the
                // item gets the existing row's Id in that case too. If several rows share the
                // hash, the first one returned is used.
                item.Id = connection.ExecuteScalar<long>(
                    @" INSERT INTO public.""EmailAttachments""  (""Cid"",""FileId"",""MessageId"",""OwnerId"",""FileName"",""MimeType"",""Hash"",""Size"") SELECT :Cid,:FileId,:MessageId,:OwnerId,:FileName,:MimeType,:Hash,:Size WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailAttachments"" AS c  WHERE c.""Hash""=:Hash) ON CONFLICT DO NOTHING;  SELECT ""Id"" FROM public.""EmailAttachments"" AS c  WHERE c.""Hash""=:Hash",
                    data
                );
            }
        }
    }

    /// <inheritdoc />
    public void UpdateDraft(EmailMessage item, ISessionContext sessionContext)
    {
        // Rewrites a draft in place by Id, keeping OwnerId, WasRead, WasSent, MessageId, IsDeleted
        // and AutoSubmitted as stored, since the SET list does not include them.
        ArgumentNullException.ThrowIfNull(item);

        // A draft without a server Uid gets the negative of its Id, for example Id 150 gives Uid
        // -150. This keeps it apart from positive server Uids, and GetExternalIds drops
        // non-positive Uids.
        if (item.Uid == 0)
            item.Uid = -item.Id;

        // Labels are joined with ',' here, while the address lists below use ';'.
        string labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
        string cc = string.Join(";", item.Cc ?? []);
        string bcc = string.Join(";", item.Bcc ?? []);
        string to = string.Join(";", item.To ?? []);

        using var connection = GetConnection(sessionContext);
        // Resolution happens before the parameters are built. For a stored draft with a matching
        // contact, it also issues UpdateFromAccountSql for that row.
        EnsureFromAccountResolved([item], connection);
        string? fromDisplayName = string.IsNullOrEmpty(item.FromDisplayName) ? null : EscapeString(item.FromDisplayName);
        var data = new
        {
            Subject = EscapeString(item.Subject),
            From = EscapeString(item.From?.ToString()),
            item.FromAccount,
            item.FromAddress,
            FromDisplayName = fromDisplayName,
            To = to,
            Cc = cc,
            Bcc = bcc,
            Body = EscapeString(item.Body),
            HtmlBody = EscapeString(item.HtmlBody),
            item.HasAttachments,
            item.IsDeleted,
            item.Size,
            item.Date,
            item.MessageId,
            item.HasChildren,
            item.WasSent,
            item.HasThreadAttachments,
            item.WasRead,
            item.FolderId,
            item.Id,
            item.ParentId,
            item.Uid,
            item.Important,
            item.WasReplied,
            Labels = labels,
            item.ReplyTo,
            item.IsDispositionNotificationTo
        };

        // Parameters that the SQL text does not reference, such as WasRead, WasSent, MessageId and
        // IsDeleted, are not written.
        const string query = @"UPDATE public.""EmailMessages"" SET ""Subject""=:Subject, ""From""=:From, ""FromAccount""=:FromAccount, ""FromAddress""=:FromAddress, ""FromDisplayName""=:FromDisplayName, ""To""=:To, ""Cc""=:Cc,""Bcc""=:Bcc, ""Body""=:Body, ""HtmlBody""=:HtmlBody, ""HasAttachments""=:HasAttachments,""Size""=:Size,""Date""=:Date,""Labels""=:labels, ""HasChildren""=:HasChildren,""HasThreadAttachments""=:HasThreadAttachments,""Important""=:Important,""Uid""=:Uid,""WasReplied""=:WasReplied,""ParentId""=:ParentId,""FolderId""=:FolderId,""ReplyTo""=:ReplyTo, ""IsDispositionNotificationTo""=:IsDispositionNotificationTo where ""Id""=:id;";
        connection.Execute(query, data);
    }

    /// <inheritdoc />
    public List<EmailMessage> GetByIds(ICollection<long> ids, bool isApi = false, ISessionContext? ctx = null)
    {
        // Loads messages by Id. The API variant adds contact, send-status and scheduled-send
        // columns.
        ArgumentNullException.ThrowIfNull(ids);

        // An empty collection returns an empty list without running a query.
        if (ids.Count == 0)
        {
            return new List<EmailMessage>(0);
        }

        var sb = new StringBuilder();
        if (isApi)
        {
            // The API path inherits the folder-version inner join from SelectWithContactSources,
            // so stale-version rows are not returned here, whereas the non-API Select path returns
            // them.
            sb.Append(SelectWithContactFields);
            // The scheduled-send columns must be appended after the field list and before the FROM
            // part, or the SQL would be malformed.
            sb.Append(", ts.\"SendTime\", ts.\"Type\"");

            sb.Append(SelectWithContactSources);
            // The left join keeps messages that have no scheduled-send row, with SendTime and Type
            // null.
            sb.Append(""" left join public."EmailTimeSentItems" ts on ts."MessageId" = em."Id" """);
        }
        else
        {
            sb.Append(Select);
        }

        // Ids are joined into the IN list with invariant formatting.
        sb.Append(CultureInfo.InvariantCulture, $" WHERE em.\"Id\" IN ({string.Join(",", ids)})");

        string sql = sb.ToString();
        using var connection = GetConnection(ctx);
        var items = connection
            .Query<EmailMessageData>(sql, buffered: true)
            .ToList();

        // Rows are mapped with the isApi flag, and then missing sender accounts are resolved.
        return MapMessages(connection, items, isApi);
    }

    /// <inheritdoc />
    public List<long> GetUidsByIds(ICollection<long> ids, bool isApi = false, ISessionContext? ctx = null)
    {
        // Returns one Uid per matched row, in the order the database produces them. This is not
        // necessarily the order of ids.
        string sql = @$"SELECT em.""Uid"" FROM public.""EmailMessages"" AS em WHERE em.""Id"" IN ({string.Join(",", ids)})";
        using var connection = GetConnection();
        return connection
            .Query<long>(sql, buffered: true)
            .ToList();
    }

    /// <inheritdoc />
    public int DeleteByCleanTask(long folderId, int folderVersion, int batchSize)
    {
        // A non-positive batch size returns 0 without running a query.
        if (batchSize <= 0) return 0;

        // Deletes at most batchSize messages in Deleting status for this folder and version,
        // lowest Ids first. It returns the number of rows removed, which is 0 once none remain.
        const string sql = @"DELETE FROM public.""EmailMessages"" WHERE ""Id"" IN (SELECT ""Id"" FROM public.""EmailMessages""   WHERE ""FolderId"" = :folderId      AND ""FolderVersion"" = :folderVersion      AND ""Status"" = :status    ORDER BY ""Id""     LIMIT :batchSize);";
        using var connection = GetConnection();
        return connection.Execute(sql, new
        {
            folderId,
            folderVersion,
            status = (int)EmailMessageStatus.Deleting,
            batchSize
        });
    }

    /// <inheritdoc />
    public void UpdateParent(string threadId, long folderId, ISessionContext? ctx = null)
    {
        // Makes the highest Id in a folder's thread the parent of every other message in that
        // thread. With Ids 10, 12 and 15, rows 10 and 12 get ParentId 15 and row 15 is left
        // unchanged.
        const string query = @"WITH max_id AS (SELECT MAX(""Id"") as max_id FROM public.""EmailMessages"" WHERE ""FolderId"" = :folderId AND ""ThreadId"" = :threadId) UPDATE public.""EmailMessages"" SET ""ParentId"" = (SELECT max_id FROM max_id) WHERE ""FolderId"" = :folderId AND ""ThreadId"" = :threadId AND ""Id"" <> (SELECT max_id FROM max_id);";
        using var connection = GetConnection(ctx);
        connection.Execute(query, new { threadId, folderId });
    }

    /// <inheritdoc />
    public List<EmailMessage> GetAll(long? startId, int size, long? ownerId = null)
    {
        // Keyset paging from newest to oldest. startId is exclusive, so startId 500 with size 50
        // returns up to 50 rows with Id below 500, and the next page passes the smallest Id
        // returned. Without startId, paging starts at the newest row.
        var conditions = new List<string>();
        if (startId.HasValue) conditions.Add(@"em.""Id""<:startId");
        if (ownerId.HasValue) conditions.Add(@"em.""OwnerId""=:ownerId");
        // Conditions are joined with AND by SqlHelper.GetWhere, and size is written straight into
        // LIMIT.
        string sql = $"{Select} {SqlHelper.GetWhere(conditions, " AND ")} ORDER BY em.\"Id\" DESC LIMIT {size}";

        using var connection = GetConnection();
        var items = connection
            .Query<EmailMessageData>(sql, new { startId, ownerId }, commandType: CommandType.Text)
            .ToList();
        return MapMessages(connection, items);
    }

    /// <inheritdoc />
    public bool WasDeleted(string messageId, long userEmailId, bool wasSent)
    {
        // A blank messageId counts as not deleted, and no query runs.
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return false;
        }

        // Checks the tombstone written by SaveDeleted for the same MessageId, mailbox and sent
        // flag.
        const string sql = """
                            SELECT EXISTS (
                                SELECT 1 
                                FROM public."EmailMessagesDeleted" 
                                WHERE "MessageId" = :messageId AND "UserEmailId" = :userEmailId AND "WasSent" = :wasSent);
                            """;

        var parameters = new
        {
            messageId = messageId,
            userEmailId = userEmailId,
            wasSent = wasSent
        };

        using (var connection = GetConnection())
        {
            return connection.ExecuteScalar<bool>(sql, parameters);
        }
    }

    /// <inheritdoc />
    public void MoveScheduledMessagesToFolder(long outboxFolderId, long scheduledFolderId, ISessionContext? sessionContext = null)
    {
        // Non-positive Ids or identical source and target folders return with no change.
        if (outboxFolderId <= 0 || scheduledFolderId <= 0 || outboxFolderId == scheduledFolderId)
        {
            return;
        }

        // Moves only messages in the outbox folder that have a scheduled EmailTimeSentItems row.
        // Uid and FolderVersion are not changed.
        const string sql = """
                           update public."EmailMessages" em set "FolderId" = :scheduledFolderId where em."FolderId" = :outboxFolderId and exists (select 1 from public."EmailTimeSentItems" ts where ts."MessageId" = em."Id" and ts."Type" = :scheduledType)
                           """;

        var parameters = new
        {
            outboxFolderId,
            scheduledFolderId,
            scheduledType = (int)Storage.Server.Contracts.Messages.PlanSendEmailType.Sheduled
        };

        using var connection = GetConnection(sessionContext);
        connection.Execute(sql, parameters);
    }

    /// <inheritdoc />
    public void SaveDeleted(string messageId, long userEmailId, bool wasSent)
    {
        // A blank messageId stores nothing.
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return;
        }

        // ON CONFLICT DO NOTHING means recording the same MessageId, mailbox and sent flag again
        // has no effect.
        const string sql = """
                           INSERT INTO public."EmailMessagesDeleted" ("MessageId", "UserEmailId", "WasSent") VALUES (:messageId, :userEmailId, :wasSent) ON CONFLICT ("MessageId", "UserEmailId", "WasSent") DO NOTHING;
                           """;

        var parameters = new
        {
            messageId = messageId,
            userEmailId = userEmailId,
            wasSent = wasSent
        };

        using var connection = GetConnection();
        connection.Execute(sql, parameters);
    }

    /// <inheritdoc />
    public EmailMessageAttachment GetEmailMessageAttachment(long id)
    {
        // Returns null when no attachment has this Id, which is what QueryFirstOrDefault gives for
        // a reference type.
        const string query = SelectAttachments + @" WHERE ""Id""=:id LIMIT 1";

        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<EmailMessageAttachment>(query, new { id });
    }

    /// <inheritdoc />
    public List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds)
    {
        // An empty or null list returns an empty list without running a query.
        if (!messageIds.FastAny())
        {
            return new List<EmailMessageAttachment>(0);
        }

        string q = SelectAttachments + " WHERE \"MessageId\" IN (" + string.Join(",", messageIds) + ")";

        using var connection = GetConnection();
        return connection
            .Query<EmailMessageAttachment>(q, buffered: true)
            .ToList()
            .ToList();
    }

    /// <inheritdoc />
    public void DeleteAttachments(List<long> messageIds)
    {
        // Removes only attachment rows. Files rows they point to stay in place, unlike in
        // Delete(IList<long>).
        if (!messageIds.FastAny())
        {
            return;
        }

        string q = "DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (" + string.Join(",", messageIds) + ")";

        using var connection = GetConnection();
        connection.Execute(q);
    }

    /// <inheritdoc />
    public List<EmailMessage> GetByExternalId(long folderId, List<long> ids)
    {
        // Looks up messages in one folder by server Uid, using Select, which has no folder-version
        // filter.
        if (!ids.FastAny())
        {
            return new List<EmailMessage>(0);
        }

        // Each Uid is formatted into the IN list, so [7, 8] becomes "7,8".
        string sql = $@"{Select} WHERE em.""FolderId""={folderId} AND em.""Uid"" IN ({string.Join(",", ids.Select(x => $@"{x}"))}) ";
        using IDbConnection connection = GetConnection();
        var items = connection
            .Query<EmailMessageData>(sql, buffered: true)
            .ToList();

        return MapMessages(connection, items);
    }

    /// <inheritdoc />
    public List<EmailMessage> GetThread(long userEmailId, string threadId, ISessionContext? ctx = null)
    {
        // Loads a whole thread across every folder of one mailbox, oldest Date first. It reads the
        // same columns as Select.
        const string query = @"SELECT em.""HasThreadAttachments"", em.""MessageId"", em.""IsDeleted"", em.""Id"", em.""Subject"", em.""From"", em.""FromAccount"", em.""FromAddress"", em.""FromDisplayName"", em.""To"", em.""Cc"", em.""Bcc"", em.""Body"", em.""HtmlBody"", em.""FolderId"", em.""OwnerId"", em.""Uid"", em.""WasSent"", em.""WasRead"", em.""Date"", em.""HasAttachments"", em.""Important"", em.""Size"", em.""ParentId"", em.""HasChildren"", em.""Labels"", em.""ThreadId"", em.""Timestamp"", ei.""Method"" AS ""Method"", ei.""State"" AS ""InviteStatus"", em.""ReplyToId"", em.""ReplyTo"", em.""AutoSubmitted"", em.""IsDispositionNotificationTo"", em.""IsReturnReceiptTo"", em.""MdnSent"" FROM public.""EmailMessages"" em LEFT JOIN public.""EventEmailInvite"" ei ON ei.""MessageId"" = em.""Id""  WHERE em.""FolderId"" in (select ""Id"" from ""EmailFolders"" where ""UserEmailId""=:userEmailId) AND em.""ThreadId""=:threadId ORDER BY  em.""Date"" ";
        using IDbConnection connection = GetConnection(ctx);
        var items = connection.Query<EmailMessageData>(query, new { threadId, userEmailId }, buffered: true).ToList();
        return MapMessages(connection, items);
    }

    /// <inheritdoc />
    public List<EmailMessage> GetThread(List<long> userEmailIds, List<string> threadIds)
    {
        // An empty or null thread list returns an empty list.
        if (!threadIds.FastAny())
            return new List<EmailMessage>();

        const string query = @"SELECT em.""HasThreadAttachments"", em.""MessageId"", em.""IsDeleted"", em.""Id"", em.""Subject"", em.""From"", em.""FromAccount"", em.""FromAddress"", em.""FromDisplayName"", em.""To"", em.""Cc"", em.""Bcc"", em.""Body"", em.""HtmlBody"", em.""FolderId"", em.""OwnerId"", em.""Uid"", em.""WasSent"", em.""WasRead"", em.""Date"", em.""HasAttachments"", em.""Important"", em.""Size"", em.""ParentId"", em.""HasChildren"", em.""Labels"", em.""ThreadId"", em.""Timestamp"", ei.""Method"" AS ""Method"", ei.""State"" AS ""InviteStatus"", em.""ReplyToId"", em.""ReplyTo"", em.""AutoSubmitted"", em.""IsDispositionNotificationTo"", em.""IsReturnReceiptTo"", em.""MdnSent"" FROM public.""EmailMessages"" em LEFT JOIN public.""EventEmailInvite"" ei ON ei.""MessageId"" = em.""Id""  WHERE em.""FolderId"" in (select ""Id"" from ""EmailFolders"" where ""UserEmailId"" = ANY(:userEmailIds)) AND em.""ThreadId"" = ANY(:threadIds) ORDER BY  em.""Date"" ";
        // A null mailbox list becomes an empty array, so = ANY matches nothing and the result is
        // empty. Lists are sent as PostgreSQL arrays for = ANY.
        var arrayParams = new { userEmailIds = (userEmailIds ?? new List<long>()).ToArray(), threadIds = threadIds.ToArray() };
        using IDbConnection connection = GetConnection();
        var items = connection.Query<EmailMessageData>(query, arrayParams, buffered: true).ToList();
        return MapMessages(connection, items);
    }

    /// <summary>
    /// Loads messages in any of the folders that belong to any of the threads. There is no ORDER
    /// BY, so row order is not defined.
    /// </summary>
    public List<EmailMessage> GetThreads(List<long> folderIds, List<string> threadIds)
    {
        // If either list is null or empty, an empty list is returned without a query.
        if (!folderIds.FastAny() || !threadIds.FastAny())
            return [];

        const string query =
            """
            SELECT em."HasThreadAttachments", em."MessageId", em."IsDeleted", em."Id", em."Subject", em."From", em."FromAccount", em."FromAddress", em."FromDisplayName", em."To", em."Cc", em."Bcc", em."Body", em."HtmlBody", em."FolderId", em."OwnerId", em."Uid", em."WasSent", em."WasRead", em."Date", em."HasAttachments", em."Important", em."Size", em."ParentId", em."HasChildren", em."Labels", em."ThreadId", em."Timestamp", ei."Method" AS "Method", ei."State" AS "InviteStatus", em."ReplyToId", em."ReplyTo", em."AutoSubmitted", em."IsDispositionNotificationTo", em."IsReturnReceiptTo", em."MdnSent" FROM public."EmailMessages" em LEFT JOIN public."EventEmailInvite" ei ON ei."MessageId" = em."Id"  WHERE em."FolderId" = ANY(:folderIds) AND em."ThreadId" = ANY(:threadIds)
            """;

        var arrayParams = new { folderIds, threadIds };
        using IDbConnection connection = GetConnection();
        var items = connection.Query<EmailMessageData>(query, arrayParams, buffered: true).ToList();
        return MapMessages(connection, items);
    }

    /// <inheritdoc />
    public string? GetTreadId(List<string> ids, ISessionContext? ctx = null)
    {
        // Returns the ThreadId of one message whose MessageId is in the list and whose ThreadId is
        // set, or null if none. LIMIT 1 has no ORDER BY, so when matches carry different
        // ThreadIds, which one is returned is not defined.
        if (ids == null || !ids.FastAny())
        {
            return null;
        }

        var dynamicParameters = new DynamicParameters();
        var conditions = new List<string> { @"""ThreadId"" IS NOT NULL" };
        FillParameters(ids, dynamicParameters, conditions);

        string query = @"SELECT em.""ThreadId""  FROM public.""EmailMessages"" AS em " + SqlHelper.GetWhere(conditions, " AND ") + " LIMIT 1";
        using IDbConnection connection = GetConnection(ctx);
        return connection.Query<string?>(query, dynamicParameters, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <summary>
    /// Adds one parameter per id, named :mid0, :mid1 and so on, and a matching IN condition. ["a",
    /// "b"] gives "MessageId" IN(:mid0,:mid1).
    /// </summary>
    private static void FillParameters(List<string> ids, DynamicParameters dynamicParameters, List<string> conditions)
    {
        var temp = new List<string>();
        for (int i = 0; i < ids.Count; i++)
        {
            string parameter = $":mid{i}";
            dynamicParameters.Add(parameter, ids[i]); //store to parameter for calling protection
            temp.Add(parameter);
        }

        conditions.Add(@"""MessageId"" IN(" + string.Join(",", temp) + ")");
    }

    /// <inheritdoc />
    public string UpdateTreadId(List<string> ids, string threadId, long ownerId)
    {
        // A blank threadId is replaced with a new Guid string, and that value is what the method
        // returns.
        if (string.IsNullOrWhiteSpace(threadId))
            threadId = Guid.NewGuid().ToString();

        // A null list returns the thread id without updating anything.
        if (ids == null)
            return threadId;

        var dynamicParameters = new DynamicParameters();
        var conditions = new List<string>();
        var temp = new List<string>();
        dynamicParameters.Add(":ThreadId", threadId); //store to parameter for calling protection
        dynamicParameters.Add(":ownerId", ownerId); //store to parameter for calling protection

        for (int i = 0; i < ids.Count; i++)
        {
            string parameter = $":mid{i}";
            dynamicParameters.Add(parameter, ids[i]); //store to parameter for calling protection
            temp.Add(parameter);
        }

        conditions.Add(@"""MessageId"" IN(" + string.Join(",", temp) + ")");
        // The owner condition restricts the update to one user's copies of those messages.
        conditions.Add(@"""OwnerId"" =:ownerId");
        string query = @"UPDATE public.""EmailMessages"" SET ""ThreadId""=:ThreadId " + SqlHelper.GetWhere(conditions, " AND ");
        
        using IDbConnection connection = GetConnection();
        connection.ExecuteScalar(query, dynamicParameters, commandType: CommandType.Text);
        return threadId;
    }

    /// <summary>
    /// Assigns a thread id within one mailbox. It skips rows that already carry it, so unchanged
    /// rows are not rewritten.
    /// </summary>
    public void UpdateTreadIdInMailbox(List<string> ids, string threadId, long userEmailId, ISessionContext? ctx = null)
    {
        const string query =
            """
                    update public."EmailMessages" set "ThreadId" = :threadId where
                    "MessageId" in (select unnest(:ids))
                    and ("ThreadId" <> :threadId OR "ThreadId" IS NULL)
                    and "FolderId" in (select "Id" from public."EmailFolders" where "UserEmailId"=:userEmailId)
            """;
        using IDbConnection connection = GetConnection(ctx);
        connection.Execute(query, new { ids, threadId, userEmailId});
        return;
    }

    /// <inheritdoc />
    public Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long>? ids = null)
    {
        // Builds a map from Uid to short message for a folder, optionally restricted to the given
        // Uids.
        var conditions = new List<string> { $@"""FolderId""={folderId}" };
        if (ids != null && ids.FastAny())
        {
            string idstring = string.Join(",", ids.Select(x => $@"{x}"));
            conditions.Add(@"""Uid"" IN (" + idstring + ")");
        }

        string q = @"SELECT ""Uid"",""Id""  FROM public.""EmailMessages"" AS em " + SqlHelper.GetWhere(conditions, " AND ");
        using IDbConnection connection = GetConnection();
        // Rows with Uid at or below zero, such as drafts given a negative Uid by UpdateDraft, are
        // dropped before keying. ToDictionary throws if two remaining rows share a Uid.
        return connection.Query<ShortEmailMessage>(q, commandType: CommandType.Text)
            .ToList()
            .Where(s => s.Uid > 0)
            .ToDictionary(x => x.Uid, x => x);
    }

    /// <inheritdoc />
    public List<EmailMessage> Get(GetEmailMessageRequest request)
    {
        // Runs a filtered, sorted and optionally paged message query described by the request.
        ArgumentNullException.ThrowIfNull(request);

        var p = new DynamicParameters();
        // GetCondition returns the WHERE fragments and fills p with the named values they
        // reference.
        var conditions = GetCondition(request, p);

        string table = "em";
        // SortMode.Evbera gives ascending order, because no keyword is added. Any other value
        // gives DESC.
        string sortOrder = request.SortOrder == SortMode.Evbera ? "" : "DESC";
        // Size 0 or below means no LIMIT, and Offset 0 or below means no OFFSET.
        string take = request.Size > 0
            ? $" LIMIT({request.Size}) "
            : string.Empty;
        string skip = request.Offset > 0
            ? $" OFFSET {request.Offset} "
            : string.Empty;
        var sortFields = new List<string>();
        // The sort field is lower-cased before matching. A null or unknown field adds nothing, so
        // the sort falls back to Date and Id.
        switch (request.SortOrderField?.ToLowerInvariantLocal())
        {
            case "subject":
                sortFields.Add(table + ".\"Subject\"");
                break;
            case "from":
                sortFields.Add(table + ".\"From\"");
                break;
            case "wasread":
                sortFields.Add(table + ".\"WasRead\"");
                break;
            default:
                //nothing
                break;
        }

        // Date and Id are always appended as tie-breakers, which keeps the order deterministic
        // between pages.
        sortFields.Add(table + ".\"Date\"");
        sortFields.Add(table + ".\"Id\"");

        // The same direction goes on every field. "subject" with descending order gives
        // em."Subject" DESC, em."Date" DESC, em."Id" DESC.
        string orderField = string.Join(", ", sortFields.Select(x => x + " " + sortOrder));

        var sb = new StringBuilder();

        if (request.IsApi)
        {
            sb.Append(WithoutHtmlBodyColumn(SelectWithContactFields, request.WithoutHtmlBody));

            // Outbox requests add the scheduled-send columns before the FROM part and the matching
            // left join after it. The two appends must stay paired.
            if (request.FromOutbox)
            {
                sb.Append(""", ts."SendTime", ts."Type" """);
            }

            sb.Append(SelectWithContactSources);

            if (request.FromOutbox)
            {
                sb.Append(""" left join public."EmailTimeSentItems" ts on ts."MessageId" = em."Id" """);
            }

            sb.Append(SqlHelper.GetWhere(conditions, " AND "));
        }
        else
        {
            // The non-API path uses Select, with no folder-version join and no contact or
            // send-status columns.
            sb.Append(WithoutHtmlBodyColumn(Select, request.WithoutHtmlBody));
            sb.Append(SqlHelper.GetWhere(conditions, " AND "));
        }

        // LIMIT comes before OFFSET, as PostgreSQL accepts either order.
        sb.Append(CultureInfo.InvariantCulture, $" ORDER BY {orderField} {take} {skip} ");

        using IDbConnection connection = GetConnection();
        var items = connection
            .Query<EmailMessageData>(sb.ToString(), p, commandType: CommandType.Text)
            .ToList();

        return MapMessages(connection, items, request.IsApi);
    }

    /// <inheritdoc />
    public List<long> GetLinked(long id)
    {
        // Finds every message that shares the MessageId header of message id, including that
        // message. It returns none when that message's MessageId is null.
        var conditions = new List<string>
        {
            $@"em.""MessageId"" IN (SELECT em2.""MessageId"" FROM public.""EmailMessages"" em2 WHERE em2.""Id""={id} AND em2.""MessageId"" IS NOT NULL)"
        };

        string q = @"SELECT em.""Id"" FROM public.""EmailMessages"" em " + SqlHelper.GetWhere(conditions, " AND ");
        using IDbConnection connection = GetConnection();
        return connection
            .Query<long>(q, buffered: true)
            .ToList();
    }

    /// <inheritdoc />
    public EmailMessageAttachment GetEmailMessageAttachments(string hash)
    {
        // Returns the first attachment with this hash, or null when there is none.
        const string query = SelectAttachments + @" WHERE ""Hash""=:hash LIMIT 1";

        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<EmailMessageAttachment>(query, new { hash });
    }

    /// <inheritdoc />
    public List<EmailMessageAttachment> GetAttachments(long userId)
    {
        // Returns every attachment owned by userId.
        string sql = SelectAttachments + @" WHERE ""OwnerId""=" + userId;
        
        using var connection = GetConnection();

        return connection
            .Query<EmailMessageAttachment>(sql, buffered: true)
            .ToList()
            .ToList();
    }

    /// <inheritdoc />
    public List<EmailMessageAttachment> GetAttachments(List<long> ids, ISessionContext ctx)
    {
        // Loads attachments by their own Ids, on the session's connection.
        string q = SelectAttachments + " WHERE \"Id\" IN (" + string.Join(",", ids) + ")";

        using var connection = GetConnection(ctx);
        return connection
            .Query<EmailMessageAttachment>(q, buffered: true)
            .ToList()
            .ToList();
    }

    /// <inheritdoc />
    public List<long> GetIds(GetEmailMessageRequest request)
    {
        // Applies the same filters as Get, but returns only Ids, with no ordering or paging.
        ArgumentNullException.ThrowIfNull(request);

        var p = new DynamicParameters();
        var queryConditions = GetCondition(request, p);

        string sql = """
                     SELECT em."Id"   FROM public."EmailMessages" AS em 
                     """ + SqlHelper.GetWhere(queryConditions, " AND ");

        using IDbConnection connection = GetConnection();
        return connection
            .Query<long>(sql, p, commandType: CommandType.Text)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<List<long>> GetIdsAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx)
    {
        // Keyset page in ascending Id order. Ids must be above lastId and match the status, folder
        // and folder version. The caller passes the largest returned Id as the next lastId.
        string sql = $@"SELECT em.""Id"" FROM public.""EmailMessages"" AS em WHERE em.""Id"">{lastId} and em.""Status"" = {(int)status} and em.""FolderId"" = {folderId} and em.""FolderVersion"" = {folderVersion} order by em.""Id""  limit {limit} ";
        using var connection = GetConnection(ctx);
        return (await connection.QueryAsync<long>(sql).ConfigureAwait(false))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<List<EmailMessageUidLink>> GetUidLinksAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx)
    {
        // Same paging as GetIdsAsync, but each row also carries the message's Uid.
        string sql = $@"SELECT em.""Id"", ""Uid"" FROM public.""EmailMessages"" AS em WHERE em.""Id"">{lastId} and em.""Status"" = {(int)status} and em.""FolderId"" = {folderId} and em.""FolderVersion"" = {folderVersion} order by em.""Id""  limit {limit} ";
        using var connection = GetConnection(ctx);
        return (await connection.QueryAsync<EmailMessageUidLink>(sql).ConfigureAwait(false))
            .ToList();
    }

    /// <inheritdoc />
    public void SetStatus(IList<long> ids, EmailMessageStatus status, ISessionContext? ctx = null)
    {
        // A null or empty list returns without a query.
        if (ids == null || ids.Count == 0) return;

        // The Ids are bound as a PostgreSQL array and matched with = ANY.
        const string sql = "UPDATE public.\"EmailMessages\" SET \"Status\" = :status WHERE \"Id\" = ANY(:Ids);";

        using var connection = GetConnection();
        var arrayParams = new { status = (int)status, Ids = ids.ToArray() };
        connection.Execute(sql, arrayParams);
    }

    #endregion

    #region private methods

    /// <summary>
    /// Builds the AND-joined WHERE fragments shared by Get, GetIds, GetCount and GetUnreadCount,
    /// and adds the named parameters they use to p.
    /// </summary>
    private static List<string> GetCondition(GetEmailMessageRequest request, DynamicParameters p)
    {
        var conditions = new List<string>();
        // Message Ids are written straight into an IN list.
        if (request.Ids.FastAny())
        {
            string listIdString = string.Join(",", request.Ids.Select(x => x));
            string where = @"em.""Id"" IN (" + listIdString + ")";
            conditions.Add(where);
        }

        List<long>? folderIds = null;
        // A folder filter applies when the request names a folder, a folder list, or
        // search-context folders.
        if (request.FolderId != null || request.FolderIds.FastAny() ||
            (request.SearchContext != null && request.SearchContext.FolderIds.FastAny()))
        {
            // When FolderIds is null or empty, the search context's list is used. Adding FolderId
            // appends to that same list instance on the request.
            folderIds = request.FolderIds.FastAny() ? request.FolderIds : request.SearchContext?.FolderIds;
            if (request.FolderId != null)
            {
                if (folderIds == null)
                    folderIds = new List<long>{request.FolderId.Value};
                else if (!folderIds.Contains(request.FolderId.Value))
                    folderIds.Add(request.FolderId.Value);
            }

            if (folderIds != null)
            {
                // A single folder uses equality, and several folders use an IN list.
                if (folderIds.Count == 1)
                    conditions.Add(@"em.""FolderId""=" + folderIds.FirstOrDefault());
                else
                    conditions.Add(@"em.""FolderId"" IN (" + string.Join(",", folderIds) + ")");
            }
        }

        // The owner filter is added only when no folder filter was set.
        if (request.User != null && !folderIds.FastAny())
        {
            p.Add("userId", request.User.Id);
            conditions.Add(@"em.""OwnerId""=:userId");
        }

        // External Ids are quoted and compared with the bigint Uid column. PostgreSQL reads a
        // literal such as '5' as a number.
        if (request.ExternalIds.FastAny())
        {
            string idstring = string.Join(",", request.ExternalIds.Select(x => $@"'{x}'"));
            conditions.Add(@"em.""Uid"" IN (" + idstring + ")");
        }

        SearchEmailContext? searchEmailContext = request.SearchContext;
        if (searchEmailContext != null)
        {
            // Only the first label is searched, as a case-insensitive substring.
            if (searchEmailContext.Labels.FastAny())
            {
                // Dapper's DynamicParameters drops the leading ':' from these names, so they bind
                // to :likeLabel and the other placeholders in the SQL.
                p.Add(":likeLabel", $"%{searchEmailContext.Labels.FirstOrDefault()}%");
                conditions.Add(@"(em.""Labels"" ILIKE :likeLabel)");
            }

            if (!string.IsNullOrEmpty(searchEmailContext.To))
            {
                p.Add(":likeTo", "%" + searchEmailContext.To + "%");
                conditions.Add(@"(em.""To"" ILIKE :likeTo)");
            }

            if (!string.IsNullOrEmpty(searchEmailContext.From))
            {
                p.Add(":likeFrom", "%" + searchEmailContext.From + "%");
                conditions.Add(@"(em.""From"" ILIKE :likeFrom)");
            }

            // A body search runs against HtmlBody, not Body.
            if (!string.IsNullOrEmpty(searchEmailContext.Body))
            {
                p.Add(":likeBody", "%" + searchEmailContext.Body + "%");
                conditions.Add(@"(em.""HtmlBody"" ILIKE :likeBody)");
            }

            if (!string.IsNullOrEmpty(searchEmailContext.Subject))
            {
                p.Add(":likeSubject", "%" + searchEmailContext.Subject + "%");
                conditions.Add(@"(em.""Subject"" ILIKE :likeSubject)");
            }

            // A free-text query matches Subject, HtmlBody, From, To or Cc with ILIKE.
            if (!string.IsNullOrEmpty(searchEmailContext.Query))
            {
                p.Add(":likeQuery", "%" + searchEmailContext.Query + "%");
                conditions.Add(@"(em.""Subject"" ILIKE :likeQuery OR em.""HtmlBody"" ILIKE :likeQuery OR em.""From"" ILIKE :likeQuery OR em.""To"" ILIKE :likeQuery  OR em.""Cc"" ILIKE :likeQuery)");
            }

            // StartDate is inclusive and EndDate is exclusive. A range from one midnight to the
            // next covers exactly one day.
            if (searchEmailContext.StartDate != null)
            {
                p.Add(":startDate", searchEmailContext.StartDate);
                conditions.Add(@"em.""Date"">=:startDate");
            }

            if (searchEmailContext.EndDate != null)
            {
                p.Add(":endDate", searchEmailContext.EndDate);
                conditions.Add(@"em.""Date""<:endDate");
            }

            if (searchEmailContext.HasAttachments != null)
            {
                p.Add(":HasAttachments", searchEmailContext.HasAttachments);
                conditions.Add(@"em.""HasAttachments""=:HasAttachments");
            }

            if (searchEmailContext.WasRead != null)
            {
                p.Add(":WasRead", searchEmailContext.WasRead);
                conditions.Add(@"em.""WasRead""=:WasRead");
            }

            if (searchEmailContext.IsImportant != null)
            {
                p.Add(":IsImportant", searchEmailContext.IsImportant);
                conditions.Add(@"em.""Important""=:IsImportant");
            }

            // Size is written into the SQL with the comparison operator that CompareType gives
            // through GetConditionSing.
            if (searchEmailContext.Size != null)
            {
                string sign = searchEmailContext.CompareType.GetConditionSing();
                conditions.Add(@"em.""Size""" + sign + searchEmailContext.Size);
            }
        }

        if (request.MessageId != null)
        {
            p.Add("messageId", request.MessageId);
            conditions.Add(@"em.""MessageId""=:messageId");
        }

        // When threads are collapsed and children are not wanted, only thread roots, which have no
        // ParentId, are kept.
        if (!request.IncludeChildren && request.CollapseThreads)
        {
            conditions.Add(@"em.""ParentId"" is null");
        }

        return conditions;
    }

    /// <inheritdoc />
    public int GetCount(GetEmailMessageRequest request)
    {
        // Counts the matching messages that are not marked deleted.
        ArgumentNullException.ThrowIfNull(request);

        var p = new DynamicParameters();
        var queryConditions = GetCondition(request, p);
        queryConditions.Add(@"em.""IsDeleted""=False");
        string sql = @"SELECT Count(*) FROM public.""EmailMessages"" as em " + SqlHelper.GetWhere(queryConditions, " AND ");

        using var connection = GetConnection();
        return connection.ExecuteScalar<int>(sql, p, commandType: CommandType.Text);
    }

    /// <inheritdoc />
    public Counters? GetUnreadCount(GetEmailMessageRequest request)
    {
        // An aggregate without GROUP BY always gives one row, so a request with no matches yields
        // TotalCount 0 and ReadCount 0. The unread count is TotalCount minus ReadCount.
        ArgumentNullException.ThrowIfNull(request);

        var p = new DynamicParameters();
        var queryConditions = GetCondition(request, p);
        queryConditions.Add(@"em.""IsDeleted""=False");
        string sql = @"SELECT COUNT(*) AS TotalCount,COUNT(*) FILTER (WHERE ""WasRead"" = TRUE) AS ReadCount FROM public.""EmailMessages"" as em " + SqlHelper.GetWhere(queryConditions, " AND ");

        using var connection = GetConnection();
        return connection
            .Query<Counters>(sql, p, commandType: CommandType.Text)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gets the counters.
    /// </summary>
    /// <param name="request">The request.</param>
    public List<Counters> GetsCounters(GetCounterRequest request)
    {
        // Counters for regular folders come from the stored EmailFolderCounters table, while
        // outbox folders are counted live from the messages.
        ArgumentNullException.ThrowIfNull(request);

        var list = new List<Counters>();
        if (request.OtherIds.FastAny())
        {
            list.AddRange(GetCountersFromTable(request.OtherIds, request.ShowThreads));
        }

        if (request.OutboxIds.FastAny())
        {
            var queryConditions2 = new List<string>();
            queryConditions2.Add(@"em.""FolderId"" in (" + string.Join(',', request.OutboxIds) + ")");
            queryConditions2.Add("em.\"IsDeleted\" = false");
            // With threads shown, only root messages are counted, the same as ThreadTotal in the
            // counters table.
            if (request.ShowThreads)
            {
                queryConditions2.Add("em.\"ParentId\" is null");
            }

            // Messages without a time-sent row are counted, along with those whose Type is 1. Rows
            // with other Type values are left out.
            queryConditions2.Add("(si.\"Type\" is null or si.\"Type\" = 1)");
            // Grouping by folder and WasRead gives at most two rows per folder.
            string sql = " select em.\"FolderId\", em.\"WasRead\", count(1) as Count from public.\"EmailMessages\" em left join public.\"EmailTimeSentItems\" si on si.\"MessageId\" = em.\"Id\"  " + SqlHelper.GetWhere(queryConditions2, " AND ") + " group by em.\"FolderId\", em.\"WasRead\" ";
            using (IDbConnection connection = GetConnection())
            {
                List<CounterRow> rows = connection.Query<CounterRow>(sql, buffered: true).ToList();
                var grouped = new List<CounterItem>();
                foreach (CounterRow counterRow in rows)
                {
                    // The two rows for a folder are merged. Rows (read, 3) and (unread, 2) give
                    // TotalCount 5 and ReadCount 3.
                    var item = grouped.FirstOrDefault(x => x.FolderId == counterRow.FolderId);
                    if (item == null)
                    {
                        item = new CounterItem { FolderId = counterRow.FolderId };
                        grouped.Add(item);
                    }

                    if (counterRow.WasRead)
                        item.ReadCount = counterRow.Count;
                    else
                        item.UnreadCount = counterRow.Count;
                }

                // Outbox folders with no matching messages get no entry in the result.
                list.AddRange(grouped.Select(x => new Counters
                {
                    Id = x.FolderId,
                    TotalCount = x.ReadCount + x.UnreadCount,
                    ReadCount = x.ReadCount
                }));
            }
        }

        return list;
    }

    /// <summary>
    /// Recomputes the stored counters for the given folders in one upsert.
    /// </summary>
    public void RecalcFolderCounters(IList<long> folderIds)
    {
        if (!folderIds.FastAny())
            return;

        // Non-positive and duplicate Ids are dropped, and if none remain, nothing is written.
        long[] distinct = folderIds.Where(x => x > 0).Distinct().ToArray();
        if (distinct.Length == 0)
            return;

        using IDbConnection connection = GetConnection();
        // unnest plus a left join and coalesce give every requested folder a row, with zeros when
        // it has no undeleted messages. ThreadTotal and ThreadRead count only messages without a
        // ParentId. An existing row is overwritten.
        connection.Execute(
            """
            insert into public."EmailFolderCounters" ("FolderId", "Total", "Read", "ThreadTotal", "ThreadRead")
            select ids.id,
                   coalesce(a.total, 0),
                   coalesce(a.readcnt, 0),
                   coalesce(a.tt, 0),
                   coalesce(a.tr, 0)
            from unnest(@ids) as ids(id)
            left join (
                select em."FolderId" as fid,
                       count(*) as total,
                       count(*) filter (where em."WasRead") as readcnt,
                       count(*) filter (where em."ParentId" is null) as tt,
                       count(*) filter (where em."ParentId" is null and em."WasRead") as tr
                from public."EmailMessages" em
                where em."FolderId" = any(@ids) and em."IsDeleted" = false
                group by em."FolderId") a on a.fid = ids.id
            on conflict ("FolderId") do update
            set "Total" = excluded."Total",
                "Read" = excluded."Read",
                "ThreadTotal" = excluded."ThreadTotal",
                "ThreadRead" = excluded."ThreadRead";
            """,
            new { ids = distinct });
    }

    /// <summary>
    /// Reads counters without scanning messages. The values are only as current as the last
    /// RecalcFolderCounters for each folder.
    /// </summary>
    public List<Counters> GetCountersFromTable(IList<long> folderIds, bool showThreads)
    {
        if (!folderIds.FastAny())
            return new List<Counters>();

        // Non-positive and duplicate Ids are dropped, and an empty result returns an empty list.
        string inClause = string.Join(',', folderIds.Where(x => x > 0).Distinct());
        if (inClause.Length == 0)
            return new List<Counters>();

        // Two pre-computed columns keep both modes on the same counter-only lookup.
        // ThreadTotal/ThreadRead apply the showThreads filter (ParentId IS NULL) at
        // maintenance time instead of on every read.
        string totalColumn = showThreads ? @"""ThreadTotal""" : @"""Total""";
        string readColumn = showThreads ? @"""ThreadRead""" : @"""Read""";

        // Folders whose chosen total is 0, or that have no counter row, are left out of the
        // result.
        string sql = $@"select ""FolderId"" as ""Id"", {totalColumn} as ""TotalCount"", "
            + $@"{readColumn} as ""ReadCount"" "
            + $@"from public.""EmailFolderCounters"" where ""FolderId"" in ({inClause}) "
            + $@"and {totalColumn} > 0";

        using IDbConnection connection = GetConnection();
        return connection.Query<Counters>(sql, buffered: true).ToList();
    }

    /// <inheritdoc />
    public List<EmailMessage> GetChildren(long id, long userId)
    {
        // Direct children of one message for this owner, newest Date first.
        string sql = $@"{Select} WHERE em.""ParentId""={id} AND em.""OwnerId""={userId} ORDER BY  em.""Date"" DESC";
        using IDbConnection connection = GetConnection();
        var items = connection
            .Query<EmailMessageData>(sql, buffered: true)
            .ToList();
        return MapMessages(connection, items);
    }

    /// <inheritdoc />
    public List<EmailMessage> GetChildren(List<long> ids, long userId)
    {
        if (!ids.FastAny())
            return new List<EmailMessage>();

        // Direct children of several messages for this owner. There is no ORDER BY, so order is
        // not defined.
        string sql = $@"{Select} WHERE em.""ParentId"" IN ({string.Join(",", ids)}) AND em.""OwnerId""={userId}";
        using IDbConnection connection = GetConnection();
        var items = connection
            .Query<EmailMessageData>(sql, buffered: true)
            .ToList();
        return MapMessages(connection, items);
    }

    /// <summary>
    /// Maps rows to models and resolves missing sender accounts. A read can therefore issue UPDATEs
    /// for stored rows that lacked FromAccount or FromAddress and whose address matches a contact.
    /// </summary>
    private static List<EmailMessage> MapMessages(IDbConnection connection, List<EmailMessageData> emailMessageDatas, bool isApi = false)
    {
        if (!emailMessageDatas.FastAny())
            return new List<EmailMessage>(0);

        var messages = emailMessageDatas.Select(x => x.MapTo(isApi)).ToList();
        EnsureFromAccountResolved(messages, connection);
        return messages;
    }

    /// <summary>
    /// Row shape for the RETURNING clause of the insert upsert, used to match database Ids to
    /// models.
    /// </summary>
    private class InsertedMessageMap
    {
        public long Id { get; set; }
        public long FolderId { get; set; }
        public long Uid { get; set; }
    }

    /// <summary>
    /// One grouped row of the outbox counter query, holding a count for one folder and one read
    /// state.
    /// </summary>
    private class CounterRow
    {
        public long FolderId { get; set; }
        public bool WasRead { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Running totals per outbox folder while the grouped rows are merged.
    /// </summary>
    internal class CounterItem
    {
        public long FolderId { get; set; }
        public int ReadCount { get; set; }
        public int UnreadCount { get; set; }
    }

    /// <summary>
    /// A Contacts row that matched a sender address during account resolution.
    /// </summary>
    private sealed class AccountRow
    {
        public long Id { get; set; }
        public string? Email { get; set; }
        public string? FullName { get; set; }
    }

    private static string? ExtractEmailAddress(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        int start = input.IndexOf('<');
        int end = input.IndexOf('>');
        string raw = start >= 0 && end > start ? input.Substring(start + 1, end - start - 1) : input;
        raw = raw.Trim().Trim('"');
        return raw.ToLowerInvariantLocal() is { Length: > 0 } value ? value : null;
    }

    private static string FormatFromHeader(string? name, string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();

        string normalizedEmail = email.Trim().ToLowerInvariantLocal();
        if (string.IsNullOrWhiteSpace(name))
            return normalizedEmail;

        string safeName = name.Trim();
        return string.Concat(safeName, " <", normalizedEmail, ">");
    }

    /// <summary>
    /// Fills in and normalizes the sender fields of messages that lack FromAccount or FromAddress.
    /// It then links them to Contacts rows found by email address and persists the link for
    /// messages that already have an Id.
    /// </summary>
    private static void EnsureFromAccountResolved(IEnumerable<EmailMessage> messages, IDbConnection connection)
    {
        if (messages == null) return;

        // The address is taken from From.Address, then from From.ToString(), then from
        // FromAddress, and is normalized by ExtractEmailAddress. Messages with no usable address
        // are skipped.
        var pairs = messages
            .Where(m => m != null && (m.FromAccount == null || string.IsNullOrEmpty(m.FromAddress)))
            .Select(m =>
            {
                string? candidate = m!.From?.Address;
                if (string.IsNullOrWhiteSpace(candidate))
                    candidate = m.From?.ToString();
                if (string.IsNullOrWhiteSpace(candidate))
                    candidate = m.FromAddress;

                string? email = ExtractEmailAddress(candidate);
                return string.IsNullOrEmpty(email) ? null : new { Message = m, Email = email };
            })
            .Where(x => x != null)
            .ToList();
        if (!pairs.FastAny()) return;

        // This first pass uses no database. It fills FromAddress, lower-cases the From address,
        // copies the From name into FromDisplayName when that is empty, and rebuilds From as "Name
        // <email>".
        foreach (var pair in pairs)
        {
            if (string.IsNullOrEmpty(pair.Message.FromAddress))
            {
                pair.Message.FromAddress = pair.Email;
            }

            if (pair.Message.From != null && !string.IsNullOrWhiteSpace(pair.Message.From.Address))
            {
                pair.Message.From.Address = pair.Email;
            }

            if (string.IsNullOrEmpty(pair.Message.FromDisplayName) && !string.IsNullOrWhiteSpace(pair.Message.From?.Name))
            {
                pair.Message.FromDisplayName = pair.Message.From.Name;
            }

            string fromHeader = FormatFromHeader(pair.Message.FromDisplayName, pair.Email);
            if (!string.IsNullOrWhiteSpace(fromHeader))
                pair.Message.From = new EmailMessageAddress(fromHeader);
        }

        // Messages are grouped by normalized address, so each address is looked up once and every
        // message with it is updated together.
        var byEmail = pairs
            .GroupBy(x => x.Email)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Message).ToList());

        var emails = byEmail.Keys.Select(e => (e ?? string.Empty).ToLowerInvariantLocal()).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToArray();
        // One query fetches all matching contacts, comparing lower("Email") against the array of
        // lower-cased addresses.
        var accounts = emails.Length == 0
            ? new List<AccountRow>()
            : connection.Query<AccountRow>(
                AccountsSelectSql,
                new { emailsLower = emails }).ToList();

        var updates = new List<object?>();
        var appliedIds = new HashSet<long>();
        foreach (var account in accounts)
        {
            // The contact's email is normalized the same way as the message addresses so it can be
            // found in byEmail. Contacts whose address is not there are skipped.
            string? fromAddress = ExtractEmailAddress(account.Email) ?? account.Email?.Trim().ToLowerInvariantLocal();
            if (fromAddress == null || !byEmail.TryGetValue(fromAddress, out var list))
                continue;

            // A non-blank contact FullName replaces the message's display name. Otherwise the
            // existing name is kept.
            string? displayName = string.IsNullOrWhiteSpace(account.FullName) ? null : account.FullName.Trim();
            foreach (EmailMessage m in list)
            {
                m.FromAccount = account.Id;
                m.FromAddress = fromAddress;
                m.FromDisplayName = displayName ?? m.FromDisplayName;
                string fromHeader = FormatFromHeader(displayName, fromAddress);
                if (!string.IsNullOrEmpty(fromHeader))
                    m.From = new EmailMessageAddress(fromHeader);
                else if (m.From != null && !string.IsNullOrWhiteSpace(m.From.Address))
                    m.From.Address = fromAddress;
                // Only stored messages, with a positive Id, are written back, and appliedIds
                // ensures each Id gets one UPDATE even if several contacts share the address.
                // Unsaved messages get their values when they are inserted.
                if (m.Id > 0 && appliedIds.Add(m.Id))
                {
                    updates.Add(new { accountId = account.Id, id = m.Id, fromAddress, fromDisplayName = displayName });
                }
            }
        }

        // Dapper runs UpdateFromAccountSql once per element of the list.
        if (updates.FastAny())
            connection.Execute(UpdateFromAccountSql, updates);
    }

    /// <summary>
    /// Bulk-saves attachments on the caller's connection. New items are binary-copied into a
    /// temporary table and inserted, and existing items are updated by Id. The new Ids of inserted
    /// attachments are not written back to the models.
    /// </summary>
    private static void SaveAttachments(List<EmailMessageAttachment> items, NpgsqlConnection conn)
    {
        const string tempTable = @"
CREATE TEMPORARY TABLE tmp_insert_attachments
(
	""Hash"" character varying(64) NOT NULL,
	""MessageId"" BIGINT NOT NULL,
	""OwnerId"" BIGINT NOT NULL,
	""FileName"" character varying(4000) NOT NULL,
	""FileId"" BIGINT NULL,
	""MimeType"" character varying(512) NOT NULL,
	""Size"" BIGINT NULL,
	""Cid"" character varying(512) NULL,
	""IsBodyPart"" bool NULL 
);";
        conn.Execute(tempTable);
        var updateList = new List<EmailMessageAttachment>();
        using (NpgsqlBinaryImporter importer = conn.BeginBinaryImport("copy tmp_insert_attachments from STDIN (FORMAT BINARY)"))
        {
            foreach (EmailMessageAttachment item in items)
            {
                // The hash uses the same default as the single-item Save, "{MessageId}_{FileName}"
                // through GetSha1Hash.
                if (string.IsNullOrEmpty(item.Hash))
                {
                    item.Hash = $"{item.MessageId}_{item.FileName}".GetSha1Hash();
                }

                // Only items with Id 0 are copied, and the rest wait for the UPDATE below. Every
                // Write must match the temporary table's column order.
                if (item.Id == 0)
                {
                    importer.StartRow();
                    importer.Write(item.Hash);
                    importer.Write(item.MessageId);
                    importer.Write(item.OwnerId);
                    importer.Write(item.FileName);
                    if (item.FileId.HasValue)
                    {
                        importer.Write(item.FileId.Value);
                    }
                    else
                    {
                        importer.WriteNull();
                    }

                    importer.Write(item.MimeType);
                    importer.Write(item.Size);
                    importer.Write(item.Cid);
                    importer.Write(item.IsBodyPart);
                }
                else
                {
                    updateList.Add(item);
                }
            }

            // Complete finishes the COPY. If it fails, the error is printed and rethrown, so Save
            // rolls back the transaction.
            try
            {
                importer.Complete();
                importer.Close();
            }
            catch (Exception? e)
            {
                Console.WriteLine(e);
                throw;
            }

            // Unlike the single-item Save, this insert has no conflict check. A copied row is skipped
            // only when its message already has an attachment with the same Hash.
            conn.Execute(@"
insert into public.""EmailAttachments""(
	""Hash"",
	""MessageId"",
	""OwnerId"",
	""FileName"",
	""FileId"",
	""MimeType"",
	""Size"",
	""Cid"",
	""IsBodyPart""
)
select
	a.""Hash"",
	a.""MessageId"",
	a.""OwnerId"",
	a.""FileName"",
	a.""FileId"",
	a.""MimeType"",
	a.""Size"",
	a.""Cid"",
	a.""IsBodyPart""
from tmp_insert_attachments a
where not exists (select 1 from public.""EmailAttachments"" e where e.""MessageId"" = a.""MessageId"" and e.""Hash"" = a.""Hash"");");
            // Each listed item gets one UPDATE by Id. Cid and IsBodyPart keep their stored values.
            if (updateList.Count > 0)
            {
                conn.Execute(@"
update public.""EmailAttachments"" set
	""FileId"" = :FileId,
	""MessageId"" = :MessageId,
	""OwnerId"" = :OwnerId,
	""FileName"" = :FileName,
	""MimeType"" = :MimeType,
	""Hash"" = :Hash,
	""Size"" = :Size
where ""Id"" = :Id", updateList);
            }
        }
    }

    /// <inheritdoc />
    public void Update(List<ShortEmailMessage> items)
    {
        // Runs once per item and writes only Important and WasRead by Id.
        const string query = @"UPDATE public.""EmailMessages"" SET ""Important"" = :Important, ""WasRead"" = :WasRead WHERE ""Id"" = :Id";
        using IDbConnection connection = GetConnection();
        connection.Execute(query, items);
    }

    /// <inheritdoc />
    public (long LastProcessedId, int ProcessedCount) BackfillWasSentForOutgoingMessages(long lastProcessedId, int batchSize)
    {
        // A non-positive batch size returns the input position and 0 without a query.
        if (batchSize <= 0)
            return (lastProcessedId, 0);

        // Marks up to batchSize undeleted, unsent messages as sent, taking the lowest Ids first.
        // The message must be in a Sent-type folder and its FromAddress must equal the mailbox's
        // Email exactly. The method returns the highest updated Id, or lastProcessedId when
        // nothing changed, and the number updated. If lastProcessedId is 1000 and rows 1003 and
        // 1010 qualify, it returns (1010, 2).
        const string query =
            """
            WITH candidates AS (
                SELECT m."Id"
                FROM public."EmailMessages" m
                INNER JOIN public."EmailFolders" f ON f."Id" = m."FolderId"
                INNER JOIN public."UserEmails" ue ON ue."Id" = f."UserEmailId"
                WHERE m."Id" > :lastProcessedId
                  AND m."WasSent" = FALSE
                  AND m."IsDeleted" = FALSE
                  AND f."Type" = :sentFolderType
                  AND m."FromAddress" IS NOT NULL
                  AND m."FromAddress" <> ''
                  AND m."FromAddress" = ue."Email"
                ORDER BY m."Id"
                LIMIT :batchSize
            ),
            updated AS (
                UPDATE public."EmailMessages" m
                SET "WasSent" = TRUE
                FROM candidates c
                WHERE m."Id" = c."Id"
                RETURNING m."Id"
            )
            SELECT COALESCE(MAX(u."Id"), :lastProcessedId) AS "LastProcessedId",
                   COUNT(u."Id")::int AS "UpdatedCount"
            FROM updated u
            """;

        using IDbConnection connection = GetConnection();
        // The final SELECT aggregates with no GROUP BY, so it yields exactly one row, which
        // QuerySingle requires.
        WasSentBackfillBatchResult? result = connection.QuerySingle<WasSentBackfillBatchResult>(
            query,
            new
            {
                lastProcessedId,
                batchSize,
                sentFolderType = (int)EmailFolderType.Sent
            });

        return (result.LastProcessedId, result.UpdatedCount);
    }

    /// <summary>
    /// Mapped from the backfill query's aliased columns.
    /// </summary>
    private sealed class WasSentBackfillBatchResult
    {
        public long LastProcessedId { get; set; }
        public int UpdatedCount { get; set; }
    }

    /// <inheritdoc />
    public void SaveData(List<EmailMessageData> messages, EmailMessageDataItems items, ISessionContext? sessionContext = null)
    {
        // Builds a SET list from the requested flags and runs it once per message by Id. Only
        // flagged columns change.
        var sb = new StringBuilder("UPDATE public.\"EmailMessages\" SET ");
        // cnt tracks whether a column has already been added, so a comma goes before every later
        // column.
        int cnt = 0;
        
        if (items.HasFlag(EmailMessageDataItems.Labels))
        {
            sb.Append("\"Labels\" = :Labels");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.Important))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"Important\" = :Important");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.Read))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"WasRead\" = :WasRead");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.Uid))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"Uid\" = :Uid");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.Folder))
        {
            if (cnt > 0) sb.Append(',');
            // The Folder flag writes FolderVersion along with FolderId.
            sb.Append("\"FolderId\" = :FolderId, \"FolderVersion\" = :FolderVersion");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.WasSent))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"WasSent\" = :WasSent");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.WasReplied))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"WasReplied\" = :WasReplied");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.ThreadId))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"ThreadId\" = :ThreadId");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.HasThreadAttachments))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"HasThreadAttachments\" = :HasThreadAttachments");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.ParentId))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"ParentId\" = :ParentId");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.HasChildren))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"HasChildren\" = :HasChildren");
            cnt++;
        }

        if (items.HasFlag(EmailMessageDataItems.HasAttachments))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"HasAttachments\" = :HasAttachments");
            cnt++;
        }

        // MdnSent is the last column, so the counter is not incremented after it.
        if (items.HasFlag(EmailMessageDataItems.MdnSent))
        {
            if (cnt > 0) sb.Append(',');
            sb.Append("\"MdnSent\" = :MdnSent");
        }

        sb.Append(" WHERE \"Id\" = :Id");
        using IDbConnection connection = GetConnection(sessionContext);
        // Dapper runs the UPDATE once for each message and binds parameters from its properties.
        connection.Execute(sb.ToString(), messages);
    }

    /// <inheritdoc />
    public void MoveScheduledMessagesToTrash(List<EmailMessageData> messages)
    {
        // Moves scheduled messages and removes their schedule and send records in one transaction.
        // An empty or null list does nothing.
        if (!messages.FastAny())
            return;

        // The distinct Ids are bound as an array and expanded with unnest in both deletes.
        var messageIds = messages.Select(x => x.Id).Distinct().ToArray();
        using IDbConnection connection = GetConnection();
        using IDbTransaction transaction = connection.BeginTransaction();
        try
        {
            // Each statement receives the transaction, so the move and both deletes commit
            // together or roll back together.
            connection.Execute(
                "update public.\"EmailMessages\" set \"FolderId\"=:FolderId, \"Uid\"=:Uid where \"Id\"=:Id",
                messages,
                transaction);
            connection.Execute(
                "delete from public.\"EmailTimeSentItems\" where \"MessageId\" in (select unnest(:messageIds))",
                new { messageIds },
                transaction);
            connection.Execute(
                "delete from public.\"EmailMessageSendItems\" where \"EmailMessageId\" in (select unnest(:messageIds))",
                new { messageIds },
                transaction);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <inheritdoc />
    public List<EmailMessageData> GetData(GetEmailMessageDataRequest request, EmailMessageDataItems items)
    {
        // Loads the lightweight data rows, either by Id or by folder and Uid range.
        ArgumentNullException.ThrowIfNull(request);
        var sb = new StringBuilder("SELECT m.\"Id\", m.\"OwnerId\", m.\"ParentId\", m.\"FolderId\", m.\"Labels\", m.\"WasRead\", m.\"WasSent\", m.\"WasReplied\", m.\"IsDeleted\", m.\"Important\", m.\"Uid\", m.\"To\", m.\"From\", m.\"FromAccount\", m.\"ThreadId\"");
        // The IsRevoked flag adds a computed column and the joins it needs. Other flags do not
        // change which columns are selected.
        bool needsRevokedJoin = items.HasFlag(EmailMessageDataItems.IsRevoked);
        if (needsRevokedJoin)
        {
            sb.Append(", r.\"MessageId\" IS NOT NULL AS \"IsRevoked\"");
        }
        sb.Append(" FROM public.\"EmailMessages\" m ");
        if (needsRevokedJoin)
        {
            sb.Append(" LEFT JOIN public.\"EmailFolders\" f ON f.\"Id\" = m.\"FolderId\"");
            sb.Append(" LEFT JOIN public.\"UserEmails\" ue ON ue.\"Id\" = f.\"UserEmailId\"");
            // A message counts as revoked when a revoke request matches both its MessageId header
            // and its mailbox's Email.
            sb.Append(" LEFT JOIN public.\"RevokeEmailMessageRequests\" r ON r.\"MessageId\" = m.\"MessageId\" AND r.\"Email\" = ue.\"Email\"");
        }

        object? p = null;
        // When Ids are given, they decide the rows alone and the folder and Uid filters are
        // ignored.
        if (request.Ids?.Count > 0)
        {
            sb.Append(CultureInfo.InvariantCulture, $" WHERE m.\"Id\" IN ({string.Join(',', request.Ids)})");
        }
        else
        {
            sb.Append(" WHERE m.\"FolderId\" = :FolderId");
            var dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("FolderId", request.FolderId);

            // MinUid and MaxUid are inclusive, and 0 disables either bound. MinUid 100 with MaxUid
            // 200 returns Uids 100 through 200.
            if (request.MinUid > 0)
            {
                sb.Append(" AND m.\"Uid\" >= :minUid");
                dynamicParameters.Add("minUid", request.MinUid);
            }

            if (request.MaxUid > 0)
            {
                sb.Append(" AND m.\"Uid\" <= :maxUid");
                dynamicParameters.Add("maxUid", request.MaxUid);
            }

            p = dynamicParameters;
        }

        using IDbConnection connection = GetConnection();
        return connection.Query<EmailMessageData>(sb.ToString(), p, buffered: true).ToList();
    }

    /// <inheritdoc />
    public long GetMessageId(long folderId, long uid, long userId)
    {
        using var connection = GetConnection();
        // Returns 0 when no row matches, and throws if more than one row matches.
        return connection.QuerySingleOrDefault<long>("SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId AND \"Uid\" = :uid AND \"OwnerId\" = :userId", new { folderId, uid, userId });
    }

    /// <inheritdoc />
    public void ClearIsDeletedForRootsAndChildren(long ownerId, long[] rootIds)
    {
        if (!rootIds.FastAny())
            return;
        // Clears IsDeleted on the listed roots and their direct children for this owner.
        const string sql = """
                                       UPDATE public."EmailMessages" em
                                       SET "IsDeleted" = FALSE
                                       WHERE em."OwnerId" = :ownerId
                                         AND (em."Id" = ANY(:rootIds) OR em."ParentId" = ANY(:rootIds));
                           """;
        using var connection = GetConnection();
        connection.Execute(sql, new { ownerId, rootIds });
    }

    public FolderStat GetImapStat(long folderId, ISessionContext sessionContext)
    {
        // Aggregating without GROUP BY gives one row. For an empty folder, Count is 0 and
        // max("Uid") is NULL.
        const string sql = "select max(\"Uid\") as MaxUid, count(1) as Count from public.\"EmailMessages\" where \"FolderId\"=:folderId";
        using var connection = GetConnection(sessionContext);
        return connection.QuerySingle<FolderStat>(sql, new { folderId });
    }

    public async Task<List<EmailMessageUidLink>> GetFolderMessageLinksAsync(long folderId, long lastId, int limit, ISessionContext sessionContext)
    {
        // Keyset page over Ready messages in one folder, in ascending Id order after lastId.
        const string sql = """
                           SELECT "Id", "Uid"
                           FROM public."EmailMessages"
                           WHERE "FolderId" = :folderId AND "Status" = :status AND "Id" > :lastId
                           ORDER BY "Id"
                           LIMIT :limit
                           """;
        using var connection = GetConnection(sessionContext);
        return (await connection.QueryAsync<EmailMessageUidLink>(sql, new { folderId, status = (int)EmailMessageStatus.Ready, lastId, limit }).ConfigureAwait(false))
            .ToList();
    }

    public async Task<int> MoveToFolderAsync(long targetFolderId, int targetFolderVersion, IReadOnlyCollection<EmailMessageUidLink> messages, ISessionContext sessionContext)
    {
        ArgumentNullException.ThrowIfNull(messages);
        if (messages.Count == 0)
            return 0;

        // unnest pairs the two arrays by position, so ids[i] gets uids[i]. Ids [5, 6] with Uids
        // [900, 901] move message 5 to Uid 900 and message 6 to Uid 901. The method returns the
        // number of rows updated.
        const string sql = """
                           UPDATE public."EmailMessages" AS em
                           SET "FolderId" = :targetFolderId,
                               "Uid" = batch."Uid",
                               "FolderVersion" = :targetFolderVersion
                           FROM unnest(:ids, :uids) AS batch("Id", "Uid")
                           WHERE em."Id" = batch."Id"
                           """;
        using var connection = GetConnection(sessionContext);
        return await connection.ExecuteAsync(sql, new
        {
            targetFolderId,
            targetFolderVersion,
            ids = messages.Select(x => x.Id).ToArray(),
            uids = messages.Select(x => x.Uid).ToArray()
        }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> HasMessagesInFolderAsync(long folderId, ISessionContext sessionContext)
    {
        // Counts rows in any status and folder version.
        const string sql = """
                           SELECT EXISTS (SELECT 1 FROM public."EmailMessages" WHERE "FolderId" = :folderId)
                           """;
        using var connection = GetConnection(sessionContext);
        return await connection.ExecuteScalarAsync<bool>(sql, new { folderId }).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<List<long>> GetFolderMessageIdsAsync(long folderId, int limit, ISessionContext sessionContext)
    {
        // There is no ORDER BY, so which rows come back, up to limit, is not defined.
        const string sql = """
                           SELECT "Id"
                           FROM public."EmailMessages"
                           WHERE "FolderId" = :folderId
                           LIMIT :limit
                           """;
        using var connection = GetConnection(sessionContext);
        return (await connection.QueryAsync<long>(sql, new { folderId, limit }).ConfigureAwait(false))
            .ToList();
    }

    public async Task<bool> ExistsUndeleted(long folderId, int folderVersion, ISessionContext sessionContext)
    {
        // True when the folder and version still hold a row whose Status is not 3.
        const string sql = """
                           SELECT EXISTS (SELECT 1 FROM public."EmailMessages" WHERE "FolderId" = :folderId AND "FolderVersion" = :folderVersion AND "Status" <> 3)
                           """;
        using var connection = GetConnection(sessionContext);
        return await connection.ExecuteScalarAsync<bool>(sql, new { folderId, folderVersion }).ConfigureAwait(false);
    }

    #endregion
}
