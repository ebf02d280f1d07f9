/*
 * Stores and reads email messages and their attachments in PostgreSQL. It uses Dapper for ordinary
 * statements and raw Npgsql binary COPY for bulk loads. Batched Save splits messages by Id: new
 * ones go through a COPY-and-upsert path, existing ones through per-row updates, all in one
 * transaction, and attachments of newly inserted messages are bulk-saved last. Reads build SQL
 * from the shared Select fragments plus a WHERE list from GetCondition and pass the rows through
 * MapMessages. Create, UpdateDraft, both Save message paths and every MapMessages read call
 * EnsureFromAccountResolved, which normalises the sender and links it to a Contacts row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Npgsql;
using Storage.Dal.Postgre.Impl.Helpers;
using Storage.Server.Common.Extensions;
using Storage.Server.Common;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using ConstsRepositories = Storage.Server.Dal.ConstsRepositories;

namespace Storage.Dal.Postgre.Impl.Emails
{
	/// <summary>
	/// Keeps no per-call state beyond the static SQL fragments. Each public method that touches the
	/// database takes a connection from GetConnection and disposes it before returning, while the
	/// private bulk helpers work on the connection they are given.
	/// </summary>
	public sealed class EmailMessageRepository : RepositoryBase, IEmailMessageRepository
	{
		/// <summary>
		/// Bulk-inserted subjects longer than this are cut to their first 3999 characters, so a
		/// 4001-character subject is stored as 3999 characters and one of exactly 4000 is kept
		/// whole.
		/// </summary>
		const int MAX_SUBJECT_LENGTH = 4000;

		/// <summary>
		/// Base projection for reads mapped to EmailMessageData. The LEFT JOIN keeps messages that
		/// have no invite row, leaving Method and InviteStatus null, while a message with several
		/// invite rows appears once per row. Callers append WHERE and ORDER BY after the trailing
		/// space.
		/// </summary>
		private static readonly string Select =
			"SELECT em.\"HasThreadAttachments\", em.\"MessageId\", em.\"IsDeleted\", em.\"Id\", em.\"Subject\", em.\"From\", em.\"FromAccount\", em.\"FromAddress\", em.\"FromDisplayName\", " +
			"em.\"To\", em.\"Cc\", em.\"Bcc\", em.\"Body\", em.\"HtmlBody\", em.\"FolderId\", " +
			"em.\"OwnerId\", em.\"Uid\", em.\"WasSent\", em.\"WasRead\", em.\"Date\", em.\"HasAttachments\", " +
			"em.\"Important\", em.\"Size\", em.\"ParentId\", em.\"HasChildren\", em.\"Labels\", em.\"ThreadId\", em.\"Timestamp\", ei.\"Method\" AS \"Method\", ei.\"State\" AS \"InviteStatus\", em.\"ReplyToId\", em.\"ReplyTo\" " +
			"FROM public.\"EmailMessages\" em " +
			"LEFT JOIN public.\"EventEmailInvite\" ei ON ei.\"MessageId\" = em.\"Id\" ";

		/// <summary>
		/// Column list for API reads: the Select columns plus the sender contact's name and the
		/// send-status fields. It has no FROM clause, so callers can append extra columns before
		/// adding SelectWithContactSources, as Get does with the timed-send columns.
		/// </summary>
		private static readonly string SelectWithContactFields =
			"SELECT em.\"HasThreadAttachments\", em.\"MessageId\", em.\"IsDeleted\", em.\"Id\", em.\"Subject\", em.\"From\", em.\"FromAccount\", em.\"FromAddress\", em.\"FromDisplayName\", " +
			"em.\"To\", em.\"Cc\", em.\"Bcc\", em.\"Body\", em.\"HtmlBody\", em.\"FolderId\", " +
			"em.\"OwnerId\", em.\"Uid\", em.\"WasSent\", em.\"WasRead\", em.\"Date\", em.\"HasAttachments\", " +
			"em.\"Important\", em.\"Size\", em.\"ParentId\", em.\"HasChildren\", em.\"Labels\", em.\"ThreadId\", em.\"Timestamp\", ei.\"Method\" AS \"Method\", ei.\"State\" AS \"InviteStatus\", em.\"ReplyToId\", em.\"ReplyTo\"," +
			"c.\"FullName\" AS \"FromName\", si.\"Status\" AS \"SendStatus\", si.\"LastSmtpError\", si.\"LastImapError\", si.\"SmtpStatus\", si.\"ImapStatus\" ";

		/// <summary>
		/// FROM clause for SelectWithContactFields; the aliases c and si must keep these names
		/// because that column list refers to them. The contact is matched through FromAccount, so
		/// FromName is only filled once a message has been linked by EnsureFromAccountResolved.
		/// </summary>
		private static readonly string SelectWithContactSources =
			"FROM public.\"EmailMessages\" em " +
			"LEFT JOIN public.\"EventEmailInvite\" ei ON ei.\"MessageId\" = em.\"Id\" " +
			"LEFT JOIN public.\"Contacts\" c ON c.\"Id\" = em.\"FromAccount\" " +
			"LEFT JOIN public.\"EmailMessageSendItems\" si ON si.\"EmailMessageId\" = em.\"Id\" ";

		/// <summary>
		/// Only the column side is lower-cased here, so the :emailsLower array must already hold
		/// lower-case addresses for any row to match.
		/// </summary>
		private const string AccountsSelectSql =
			"SELECT \"Id\", \"Email\", \"FullName\" FROM public.\"Contacts\" WHERE lower(\"Email\") = ANY(:emailsLower)";

		/// <summary>
		/// Run by EnsureFromAccountResolved with a list of anonymous objects, so Dapper executes it
		/// once per queued message.
		/// </summary>
		private const string UpdateFromAccountSql =
			"UPDATE public.\"EmailMessages\" SET \"FromAccount\" = :accountId, \"FromAddress\" = :fromAddress, \"FromDisplayName\" = :fromDisplayName WHERE \"Id\" = :id";

		/// <summary>
		/// Attachment projection with an optional preview file id. The join keeps only preview
		/// links of one EntityType value, so other link types never attach.
		/// </summary>
		private const string SelectAttachments =
			"SELECT at.\"Id\",at.\"Hash\",at.\"FileId\",at.\"MessageId\",at.\"OwnerId\",at.\"FileName\",at.\"MimeType\",at.\"ContentType\",at.\"Timestamp\",at.\"Size\",at.\"Cid\",at.\"IsBodyPart\",fp.\"PreviewFileId\" " +
			"FROM public.\"EmailAttachments\" at " +
			"LEFT JOIN public.\"FilePreviewLinks\" fp ON fp.\"EntityId\" = at.\"Id\" and fp.\"EntityType\" = 33";

		/// <summary>
		/// Binds the repository to the storage server connection name from ConstsRepositories.
		/// </summary>
		public EmailMessageRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public void Delete(long id)
		{
			// Routes through the list overload, so a single delete also removes the message's
			// invites, attachment files and attachment rows.
			Delete(new List<long> { id });
		}

		/// <summary>
		/// Removes messages together with their dependent rows in one multi-statement command. The
		/// order matters: invites and the Files rows referenced by attachments go first, then
		/// attachments, then the messages. The Files subquery can only find FileIds while the
		/// attachment rows still exist.
		/// </summary>
		public void Delete(IList<long> ids)
		{
			// An empty list returns before any SQL is built, because the statement would otherwise
			// contain IN ().
			if (!ids.Any()) return;
			// Ids are longs, so joining them yields a plain numeric list; for example, [5, 9]
			// becomes 5,9.
			var idsList = string.Join(",", ids);
			var sql = $"DELETE FROM public.\"EventEmailInvite\" WHERE \"MessageId\" IN ({idsList});" +
					  $"DELETE FROM public.\"Files\" WHERE \"Id\" IN (SELECT \"FileId\" FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN ({idsList}));" +
					  $"DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN ({idsList});" +
					  $"DELETE FROM public.\"EmailMessages\" WHERE \"Id\" IN ({idsList});";

			using var connection = GetConnection();
			connection.Execute(sql, ids);
		}

		/// <summary>
		/// Sets the read flag on the given messages and on their direct children, meaning rows
		/// whose ParentId is listed, limited to the owner's rows. With ids [10] and wasRead true,
		/// message 10 and every message of that owner with ParentId 10 become read.
		/// </summary>
		public void MarkAsRead(long ownerId, long[] ids, bool wasRead)
		{
			// Returns early on an empty array, so no empty IN list is sent.
			if (!ids.FastAny()) return;
			var idsList = string.Join(",", ids);
			var sql = $"UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead WHERE (\"Id\" IN ({idsList}) OR \"ParentId\" IN ({idsList})) AND \"OwnerId\" = :ownerId";
			using var connection = GetConnection();
			connection.Execute(sql, new { ownerId, wasRead }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Flags every message of the owner in one folder, without the thread expansion that
		/// MarkAsRead applies.
		/// </summary>
		public void MarkFolderAsRead(long ownerId, long folderId, bool wasRead)
		{
			using var connection = GetConnection();
			var sql = "UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead WHERE \"FolderId\" = :folderId AND \"OwnerId\" = :ownerId";
			connection.Execute(sql, new { folderId, ownerId, wasRead }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Splits the batch by Id: positive Ids are updated and all others are inserted. Inserts,
		/// updates and the attachment save share one connection and one transaction, and any
		/// exception rolls all of it back and is rethrown. Ids of newly inserted messages are
		/// written back onto the passed objects.
		/// </summary>
		public void Save(List<EmailMessage> items)
		{
			ArgumentNullException.ThrowIfNull(items, "items");

			// Filled by InsertMessages with the attachments of newly inserted messages after their
			// MessageId is set; attachments of updated messages are not collected here.
			var attach = new List<EmailMessageAttachment>();
			var insertItems = new List<EmailMessage>(items.Count);
			var updateItems = new List<EmailMessage>(items.Count / 2);
			foreach (var mail in items)
			{
				if (mail.Id > 0)
					updateItems.Add(mail);
				else
					insertItems.Add(mail);
			}

			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			try
			{
				// The bulk helpers need the raw NpgsqlConnection because binary COPY is an Npgsql
				// API.
				var pgConn = GetUnderlyingPgConnection(connection);

				// One temp-table + one bulk INSERT + one upsert + one RETURNING
				// confirmation replaces N individual INSERT…RETURNING round-trips.
				if (insertItems.Count > 0)
					InsertMessages(insertItems, attach, pgConn);

				if (updateItems.Count > 0)
					UpdateMessages(updateItems, pgConn);

				// Runs last because it relies on the MessageId values that the insert step
				// assigned to each attachment.
				if (attach.Count > 0)
					SaveAttachments(attach, pgConn);

				transaction.Commit();
			}
			catch (Exception)
			{
				transaction.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Inserts new messages by loading them into a temporary table with binary COPY and then
		/// moving them into EmailMessages with one statement. It writes one row per message in the
		/// temp table's exact column order, runs the upsert, and matches the returned rows to the
		/// inputs by FolderId and Uid. Each match gets its Id set, and its attachments are stamped
		/// with the new MessageId and the message's OwnerId. Rows that collide on
		/// UIDX_EmailMessages are updated and also returned, so those messages receive the Id
		/// already stored.
		/// </summary>
		private static void InsertMessages(
			List<EmailMessage> messages,
			List<EmailMessageAttachment> attachments,
			NpgsqlConnection conn)
		{
			// Resolving first means the FromAccount, FromAddress, FromDisplayName and From values
			// written below are already normalised. These messages have no positive Id, so no
			// account-link UPDATE is issued for them.
			EnsureFromAccountResolved(messages, conn);

			// 1. Create a temp table that mirrors the insert columns.
			conn.Execute(
				"CREATE TEMPORARY TABLE \"tmp_insert_email_messages\" (\n" +
				"\t\"Id\" bigint,\n" +
				"\t\"Subject\" text NULL,\n" +
				"\t\"From\" character varying(1024) NULL,\n" +
				"\t\"FromAccount\" BIGINT NULL,\n" +
				"\t\"FromAddress\" character varying(512) NULL,\n" +
				"\t\"FromDisplayName\" character varying(512) NULL,\n" +
				"\t\"To\" text NULL,\n" +
				"\t\"Cc\" text NULL,\n" +
				"\t\"Bcc\" text NULL,\n" +
				"\t\"Body\" text NULL,\n" +
				"\t\"HtmlBody\" text NULL,\n" +
				"\t\"FolderId\" BIGINT NOT NULL,\n" +
				"\t\"Labels\" character varying(1024) NULL,\n" +
				"\t\"Uid\" BIGINT NOT NULL,\n" +
				"\t\"WasRead\" boolean DEFAULT false,\n" +
				"\t\"WasSent\" boolean DEFAULT false,\n" +
				"\t\"WasReplied\" boolean DEFAULT false,\n" +
				"\t\"HasAttachments\" boolean DEFAULT false,\n" +
				"\t\"HasThreadAttachments\" boolean DEFAULT false,\n" +
				"\t\"IsDeleted\" boolean DEFAULT false,\n" +
				"\t\"OwnerId\" BIGINT NOT NULL,\n" +
				"\t\"ParentId\" BIGINT NULL,\n" +
				"\t\"ReplyToId\" BIGINT NULL,\n" +
				"\t\"ReplyTo\" text NULL,\n" +
				"\t\"HasChildren\" boolean DEFAULT false,\n" +
				"\t\"Size\" BIGINT NOT NULL,\n" +
				"\t\"Date\" timestamp NULL,\n" +
				"\t\"Important\" boolean DEFAULT false,\n" +
				"\t\"MessageId\" character varying(1024) NULL);");

			// 2. Bulk-load via PostgreSQL binary COPY protocol.
			using (var writer = conn.BeginBinaryImport(
				"copy tmp_insert_email_messages from STDIN (FORMAT BINARY)"))
			{
				// Each Write must match the temp table's column order and type exactly; a missing
				// or extra value in any row breaks the COPY.
				foreach (var message in messages)
				{
					writer.StartRow();
					// Fills only the first temp column. The final insert does not copy Id, so the
					// database assigns it.
					writer.Write<long>(message.Id);

					if (message.Subject == null)
						writer.WriteNull();
					else
					{
						// NUL characters are stripped first because PostgreSQL text cannot hold
						// them, and the cleaned value is also stored back on the message.
						message.Subject = EscapeString(message.Subject);
						if (message.Subject.Length > MAX_SUBJECT_LENGTH)
							message.Subject = message.Subject.Substring(0, 3999);

						writer.Write<string>(message.Subject);
					}

					// EscapeString turns a null sender into an empty string, so From is never
					// written as null.
					writer.Write<string>(EscapeString(message.From?.ToString()));
					// COPY BINARY sends parameters as typed binary values and does NOT
					// coerce them through implicit casts.  Every nullable non-string
					// column must therefore be handled here — explicit WriteNull() for
					// null values and the correct DbType for real values.
					if (message.FromAccount.HasValue)
						writer.Write<long>(message.FromAccount.Value);
					else
						writer.WriteNull();
					// An empty address is stored as null rather than as an empty string.
					if (string.IsNullOrEmpty(message.FromAddress))
						writer.WriteNull();
					else
						writer.Write<string>(message.FromAddress);
					// The name is cleaned before the empty check, so a display name made only of
					// NUL characters is written as null.
					var fromDisplayName = EscapeString(message.FromDisplayName);
					if (string.IsNullOrEmpty(fromDisplayName))
						writer.WriteNull();
					else
						writer.Write<string>(fromDisplayName);
					// To, Cc, Bcc and Labels are all written with ';' as the separator, whereas
					// UpdateMessages and UpdateDraft store Labels joined with ','.
					writer.WriteEnumerable(';', message.To);
					writer.WriteEnumerable(';', message.Cc);
					writer.WriteEnumerable(';', message.Bcc);
					// Bodies go through EscapeString, so a null Body or HtmlBody is stored as an
					// empty string rather than null.
					writer.Write<string>(EscapeString(message.Body));
					writer.Write<string>(EscapeString(message.HtmlBody));
					writer.Write<long>(message.FolderId);
					writer.WriteEnumerable(';', message.Labels);
					writer.Write<long>(message.Uid);
					writer.Write<bool>(message.WasRead);
					writer.Write<bool>(message.WasSent);
					writer.Write<bool>(message.WasReplied);
					writer.Write<bool>(message.HasAttachments);
					// A missing HasThreadAttachments value is written as false.
					writer.Write<bool>(message.HasThreadAttachments ?? false);
					writer.Write<bool>(message.IsDeleted);
					writer.Write<long>(message.OwnerId);

					if (message.ParentId.HasValue)
						writer.Write<long>(message.ParentId.Value);
					else
						writer.WriteNull();

					if (message.ReplyToId.HasValue)
						writer.Write<long>(message.ReplyToId.Value);
					else
						writer.WriteNull();
					writer.Write<string>(message.ReplyTo);
					writer.Write<bool>(message.HasChildren);
					writer.Write<long>(message.Size);

					// A null date becomes SQL null; any other date is sent as a DateTime value.
					if (message.Date.HasValue)
						writer.Write<DateTime>(message.Date.Value);
					else
						writer.WriteNull();

					writer.Write<bool>(message.Important);
					writer.Write<string>(message.MessageId);
				}

				// Complete finalises the COPY, and disposing the importer without it cancels the
				// import.
				writer.Complete();
				writer.Close();
			}

			// 3. INSERT from temp table with ON CONFLICT handled via a lightweight upsert,
			//    then confirm every new row with a single RETURNING round-trip.
			const string insertFromTempSql =
				"with ins as(\n" +
				"	insert into public.\"EmailMessages\" (\n" +
				"		\"Subject\",\n" +
				"		\"From\",\n" +
				"		\"FromAccount\",\n" +
				"		\"FromAddress\",\n" +
				"		\"FromDisplayName\",\n" +
				"		\"To\",\n" +
				"		\"Cc\",\n" +
				"		\"Bcc\",\n" +
				"		\"Body\",\n" +
				"		\"HtmlBody\",\n" +
				"		\"FolderId\",\n" +
				"		\"Labels\",\n" +
				"		\"Uid\",\n" +
				"		\"WasRead\",\n" +
				"		\"WasSent\",\n" +
				"		\"WasReplied\",\n" +
				"		\"HasAttachments\",\n" +
				"		\"HasThreadAttachments\",\n" +
				"		\"IsDeleted\",\n" +
				"		\"OwnerId\",\n" +
				"		\"ParentId\",\n" +
				"		\"ReplyToId\",\n" +
				"		\"ReplyTo\",\n" +
				"		\"HasChildren\",\n" +
				"		\"Size\",\n" +
				"		\"Date\",\n" +
				"		\"Important\",\n" +
				"		\"MessageId\")\n" +
				"	select\n" +
				"		\"Subject\",\n" +
				"		\"From\",\n" +
				"		\"FromAccount\",\n" +
				"		\"FromAddress\",\n" +
				"		\"FromDisplayName\",\n" +
				"		\"To\",\n" +
				"		\"Cc\",\n" +
				"		\"Bcc\",\n" +
				"		\"Body\",\n" +
				"		\"HtmlBody\",\n" +
				"		\"FolderId\",\n" +
				"		\"Labels\",\n" +
				"		\"Uid\",\n" +
				"		\"WasRead\",\n" +
				"		\"WasSent\",\n" +
				"		\"WasReplied\",\n" +
				"		\"HasAttachments\",\n" +
				"		\"HasThreadAttachments\",\n" +
				"		\"IsDeleted\",\n" +
				"		\"OwnerId\",\n" +
				"		\"ParentId\",\n" +
				"		\"ReplyToId\",\n" +
				"		\"ReplyTo\",\n" +
				"		\"HasChildren\",\n" +
				"		\"Size\",\n" +
				"		\"Date\",\n" +
				"		\"Important\",\n" +
				"		\"MessageId\"\n" +
				"	from tmp_insert_email_messages\n" +
				"	on conflict on constraint \"UIDX_EmailMessages\" do update set \"WasRead\" = EXCLUDED.\"WasRead\"\n" +
				"	returning \"Id\", \"FolderId\", \"Uid\"\n" +
				")\n" +
				"select \"Id\", \"FolderId\", \"Uid\" from ins;";

			// Each returned row is matched to the first input message with the same FolderId and
			// Uid. The search is linear, so the cost grows with the number of inputs times the
			// number of returned rows.
			foreach (var inserted in conn.Query<InsertedMessageMap>(
				insertFromTempSql, buffered: true))
			{
				var message = messages.FirstOrDefault(x =>
					x.FolderId == inserted.FolderId && x.Uid == inserted.Uid);
				// A returned row with no matching input message is skipped.
				if (message == null) continue;

				message.Id = inserted.Id;
				if (message.Attachments != null)
				{
					foreach (var attach in message.Attachments)
					{
						attach.OwnerId = message.OwnerId;
						attach.MessageId = message.Id;
						attachments.Add(attach);
					}
				}
			}
		}

		/// <summary>
		/// Updates existing messages with one statement per message. It rewrites sender fields,
		/// flags, folder, Uid, Message-ID and labels, but not subject, bodies, recipients or dates.
		/// Senders are resolved first; because these messages have Ids, that step may also persist
		/// account links through UpdateFromAccountSql.
		/// </summary>
		private static void UpdateMessages(
			List<EmailMessage> messages,
			NpgsqlConnection conn)
		{
			EnsureFromAccountResolved(messages, conn);

			foreach (var message in messages)
			{
				// Labels are stored comma-separated here, and null labels become an empty string
				// rather than null.
				var labels = message.Labels != null
					? string.Join(',', message.Labels)
					: string.Empty;

				conn.Execute(
					"UPDATE public.\"EmailMessages\"  SET \"MessageId\"=:MessageId,\"From\"=:From,\"FromAccount\"=:FromAccount,\"FromAddress\"=:FromAddress,\"FromDisplayName\"=:FromDisplayName,\"Labels\"=:labels, \"HasChildren\"=:HasChildren,\"WasSent\"=:WasSent,\"HasThreadAttachments\"=:HasThreadAttachments,\"WasRead\"=:WasRead,\"FolderId\"=:FolderId, \"Important\"=:Important,\"Uid\"=:Uid,\"WasReplied\"=:WasReplied where \"Id\"=:id;",
					new { message.MessageId, From = EscapeString(message.From?.ToString()), message.FromAccount, message.FromAddress, message.FromDisplayName, labels, message.HasChildren, message.WasSent, message.HasThreadAttachments, message.WasRead, message.FolderId, message.Important, message.Uid, message.WasReplied, message.ParentId, message.Id });
			}
		}

		/// <summary>
		/// Inserts one message with INSERT … RETURNING and stores the new Id on the item. Recipient
		/// and label lists are joined with ';', and null lists become empty strings. Unlike the
		/// bulk path, the subject is not truncated and there is no ON CONFLICT clause, so an insert
		/// that violates a unique constraint throws.
		/// </summary>
		public void Create(EmailMessage item, ISessionContext sessionContext)
		{
			ArgumentNullException.ThrowIfNull(item, "item");
			var cc = string.Join(";", item.Cc ?? new List<string>());
			var bcc = string.Join(";", item.Bcc ?? new List<string>());
			var to = string.Join(";", item.To ?? new List<string>());
			var htmlBody = EscapeString(item.HtmlBody);
			var labels = string.Join(";", item.Labels ?? new List<long>());
			using var connection = GetConnection(sessionContext);

			// Runs before the parameter object is built, because that object reads From,
			// FromAccount, FromAddress and FromDisplayName after they have been normalised.
			EnsureFromAccountResolved(new[] { item }, connection);
			// An empty display name is sent as null rather than as the empty string EscapeString
			// would return.
			var fromDisplayName = string.IsNullOrEmpty(item.FromDisplayName)
				? null
				: EscapeString(item.FromDisplayName);
			var mapped = new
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
				bcc,
				cc,
				to,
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
				labels,
				item.ReplyToId,
				item.ReplyTo
			};
			item.Id = connection.ExecuteScalar<long>(
				"insert into public.\"EmailMessages\" (\"ReplyToId\",\"Subject\",\"From\",\"FromAccount\",\"FromAddress\",\"FromDisplayName\",\"To\",\"Cc\",\"Bcc\",\"Body\",\"HtmlBody\",\"FolderId\",\"Labels\",\"Uid\",\"WasRead\",\"WasSent\",\"WasReplied\",\"HasAttachments\",\"HasThreadAttachments\",\"IsDeleted\",\"OwnerId\",\"ParentId\",\"HasChildren\",\"Size\",\"Date\",\"Important\",\"MessageId\",\"ReplyTo\")" +
				"VALUES(:ReplyToId,:Subject,:From,:FromAccount,:FromAddress,:FromDisplayName,:To,:Cc,:Bcc,:Body,:HtmlBody,:FolderId,:Labels,:Uid,:WasRead,:WasSent,:WasReplied,:HasAttachments,:HasThreadAttachments,:IsDeleted,:OwnerId,:ParentId,:HasChildren,:Size,:Date,:Important,:MessageId,:ReplyTo) " +
				"RETURNING \"Id\"", mapped);
		}

		/// <summary>
		/// Returns an empty string for null or empty input, otherwise the input with every NUL
		/// character removed, so "a\0b" becomes "ab". Callers that want null for empty values must
		/// check before calling, as Create and UpdateDraft do for the display name.
		/// </summary>
		private static string EscapeString(string itemHtmlBody)
		{
			if (string.IsNullOrEmpty(itemHtmlBody))
				return string.Empty;
			return itemHtmlBody.Replace("\0", "");
		}

		/// <summary>
		/// Saves attachments one at a time, each on its own connection and outside any transaction.
		/// A missing Hash is computed and written back to the item before saving. Items with a
		/// positive Id are updated; the others are inserted unless a row with the same Hash already
		/// exists, and the Id of the row holding that Hash is assigned back in either case.
		/// </summary>
		public void Save(List<EmailMessageAttachment> items)
		{
			ArgumentNullException.ThrowIfNull(items, "items");

			foreach (var emailMessageAttachment in items)
			{
				using var connection = GetConnection();
				if (string.IsNullOrEmpty(emailMessageAttachment.Hash))
				{
					// The hashed text joins MessageId and FileName with an underscore, so message
					// 7 with file report.pdf hashes "7_report.pdf".
					emailMessageAttachment.Hash = StringHelper.GetSha1Hash($"{emailMessageAttachment.MessageId}_{emailMessageAttachment.FileName}");
				}

				var mapped = new
				{
					emailMessageAttachment.Cid,
					emailMessageAttachment.FileId,
					emailMessageAttachment.Hash,
					emailMessageAttachment.MessageId,
					emailMessageAttachment.Id,
					emailMessageAttachment.FileName,
					emailMessageAttachment.OwnerId,
					emailMessageAttachment.MimeType,
					emailMessageAttachment.Size
				};

				if (emailMessageAttachment.Id > 0)
				{
					// This update leaves Cid and IsBodyPart as they are stored.
					connection.ExecuteScalar(
						" UPDATE public.\"EmailAttachments\" SET \"FileId\"=:FileId,\"MessageId\"=:MessageId,\"OwnerId\"=:OwnerId,\"FileName\"=:FileName,\"MimeType\"=:MimeType,\"Hash\"=:Hash,\"Size\"=:Size WHERE \"Id\"=:id ",
						mapped, commandType: CommandType.Text);
				}
				else
				{
					// The trailing SELECT supplies the Id whether the row was just inserted or
					// already existed. Duplicates are detected by Hash alone here, whereas
					// SaveAttachments checks MessageId and Hash together.
					emailMessageAttachment.Id = connection.ExecuteScalar<long>(
						" INSERT INTO public.\"EmailAttachments\"  (\"Cid\",\"FileId\",\"MessageId\",\"OwnerId\",\"FileName\",\"MimeType\",\"Hash\",\"Size\") SELECT :Cid,:FileId,:MessageId,:OwnerId,:FileName,:MimeType,:Hash,:Size WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"EmailAttachments\" AS c " +
						" WHERE c.\"Hash\"=:Hash); " +
						" SELECT \"Id\" FROM public.\"EmailAttachments\" AS c " +
						" WHERE c.\"Hash\"=:Hash", mapped, commandType: CommandType.Text);
				}
			}
		}

		/// <summary>
		/// Rewrites the editable parts of a draft: subject, sender, recipients, bodies, flags,
		/// labels, folder, parent and ReplyTo. A draft without a server Uid gets the negated
		/// message Id, so message 42 is stored with Uid -42. GetExternalIds skips such rows because
		/// it keeps only Uids above zero.
		/// </summary>
		public void UpdateDraft(EmailMessage item, ISessionContext sessionContext)
		{
			ArgumentNullException.ThrowIfNull(item, "item");
			if (item.Uid == 0)
				item.Uid = -item.Id;
			// Labels are joined with ',' here, while Create and the bulk insert use ';'.
			var labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
			var cc = string.Join(";", item.Cc ?? new List<string>());
			var bcc = string.Join(";", item.Bcc ?? new List<string>());
			var to = string.Join(";", item.To ?? new List<string>());
			var htmlBody = EscapeString(item.HtmlBody);
			using var connection = GetConnection(sessionContext);
			// Resolved before the parameter object is built, for the same reason as in Create.
			EnsureFromAccountResolved(new[] { item }, connection);
			var fromDisplayName = string.IsNullOrEmpty(item.FromDisplayName)
				? null
				: EscapeString(item.FromDisplayName);
			var mapped = new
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
				HtmlBody = htmlBody,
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
				labels,
				item.ReplyTo

			};
			// The statement leaves WasRead, WasSent, IsDeleted, MessageId and OwnerId as they are
			// stored.
			connection.Execute(
				"UPDATE public.\"EmailMessages\" SET \"Subject\"=:Subject, \"From\"=:From, \"FromAccount\"=:FromAccount, \"FromAddress\"=:FromAddress, \"FromDisplayName\"=:FromDisplayName, \"To\"=:To, \"Cc\"=:Cc,\"Bcc\"=:Bcc, \"Body\"=:Body, \"HtmlBody\"=:HtmlBody, \"HasAttachments\"=:HasAttachments,\"Size\"=:Size,\"Date\"=:Date,\"Labels\"=:labels, \"HasChildren\"=:HasChildren,\"HasThreadAttachments\"=:HasThreadAttachments,\"Important\"=:Important,\"Uid\"=:Uid,\"WasReplied\"=:WasReplied,\"ParentId\"=:ParentId,\"FolderId\"=:FolderId,\"ReplyTo\"=:ReplyTo where \"Id\"=:id;",
					mapped);
		}

		/// <summary>
		/// Loads messages by Id with no guaranteed order. With isApi, a wider projection adds the
		/// contact name, send status and the timed-send time and type; otherwise the plain Select
		/// is used. Rows pass through MapMessages, which maps them with the same flag and resolves
		/// senders, possibly writing account links back.
		/// </summary>
		public List<EmailMessage> Get(List<long> ids, bool isApi = false, ISessionContext ctx = null)
		{
			ArgumentNullException.ThrowIfNull(ids, "ids");
			// Returns an empty list without querying.
			if (ids.Count == 0)
				return new List<EmailMessage>(0);
			var idents = string.Join(",", ids);
			var sql = new StringBuilder();

			if (isApi)
			{
				sql.Append(SelectWithContactFields);
				// Placed between the column list and its FROM clause, so these timing columns have
				// to come before SelectWithContactSources.
				sql.Append(", ts.\"SendTime\", ts.\"Type\"");
				sql.Append(SelectWithContactSources);
				sql.Append(" left join public.\"EmailTimeSentItems\" ts on ts.\"MessageId\" = em.\"Id\" ");
			}
			else
			{
				sql.Append(Select);
			}

			sql.Append($" WHERE em.\"Id\" IN ({idents})");

			var q = sql.ToString();
			using var connection = GetConnection(ctx);

			var data = connection.Query<EmailMessageData>(q, null, commandType: CommandType.Text, buffered: true).ToList();
			return MapMessages(connection, data, isApi);
		}

		/// <summary>
		/// Within one folder, every message of the thread except the one with the highest Id gets
		/// ParentId set to that Id, and that message keeps its own ParentId. For a thread with Ids
		/// 3, 8 and 11, rows 3 and 8 get ParentId 11. If nothing matches, the maximum is null and
		/// no row is updated.
		/// </summary>
		public void UpdateParent(string threadId, long folderId, ISessionContext ctx = null)
		{
			// Установить у всех писем ParentId на наибольший Id
			var sql = "WITH max_id AS (SELECT MAX(\"Id\") as max_id FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId AND \"ThreadId\" = :threadId) UPDATE public.\"EmailMessages\" SET \"ParentId\" = (SELECT max_id FROM max_id) WHERE \"FolderId\" = :folderId AND \"ThreadId\" = :threadId AND \"Id\" <> (SELECT max_id FROM max_id);";

			using var connection = GetConnection(ctx);
			connection.Execute(sql, new { threadId, folderId }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Keyset paging: returns up to size messages with Id below startId, highest Id first,
		/// optionally for one owner. For the next page, pass the smallest Id of the previous page
		/// as startId; a null startId starts from the top.
		/// </summary>
		public List<EmailMessage> GetAll(long? startId, int size, long? ownerId = null)
		{
			var cndList = new List<string>();
			if (startId.HasValue)
				cndList.Add("em.\"Id\"<:startId");
			if (ownerId.HasValue)
				cndList.Add("em.\"OwnerId\"=:ownerId");

			// size is an int inlined into LIMIT, while startId and ownerId are bound as
			// parameters.
			var query =
				$"{Select} {SqlHelper.GetWhere(cndList, " AND ")} ORDER BY em.\"Id\" DESC LIMIT {size}";
			using var connection = GetConnection();
			var data = connection
				.Query<EmailMessageData>(query,
					new { startId, ownerId }, commandType: CommandType.Text).ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Reports whether EmailMessagesDeleted holds this Message-ID for the mailbox and sent
		/// flag, as written by SaveDeleted. A blank messageId returns false without querying.
		/// </summary>
		public bool WasDeleted(string messageId, long userEmailId, bool wasSent)
		{
			if (string.IsNullOrWhiteSpace(messageId))
				return false;
			var item = new { messageId, userEmailId, wasSent };
			using var connection = GetConnection();
			var res = connection.ExecuteScalar<bool>(
				"SELECT EXISTS (" +
				"    SELECT 1 " +
				"    FROM public.\"EmailMessagesDeleted\" " +
				"    WHERE \"MessageId\" = :messageId AND \"UserEmailId\" = :userEmailId AND \"WasSent\" = :wasSent);",
				item);
			return res;
		}

		/// <summary>
		/// Moves outbox messages that have a timed-send row of the scheduled type into the
		/// scheduled folder. Outbox messages without such a row stay where they are. Non-positive
		/// or identical folder ids make the call do nothing.
		/// </summary>
		public void MoveScheduledMessagesToFolder(long outboxFolderId, long scheduledFolderId, ISessionContext sessionContext = null)
		{
			if (outboxFolderId <= 0 || scheduledFolderId <= 0 || outboxFolderId == scheduledFolderId)
				return;

			using var connection = GetConnection(sessionContext);
			connection.Execute(
					"update public.\"EmailMessages\" em set \"FolderId\" = :scheduledFolderId " +
					"where em.\"FolderId\" = :outboxFolderId " +
					"and exists (" +
						"select 1 from public.\"EmailTimeSentItems\" ts " +
						"where ts.\"MessageId\" = em.\"Id\" and ts.\"Type\" = :scheduledType)",
					new
					{
						outboxFolderId,
						scheduledFolderId,
						scheduledType = (int)EmailTimeSendType.ScheduledMessage
					});
		}

		/// <summary>
		/// Records a deleted Message-ID for the mailbox so WasDeleted can report it later.
		/// Repeating the same triple is ignored by ON CONFLICT DO NOTHING, and a blank messageId is
		/// not recorded.
		/// </summary>
		public void SaveDeleted(string messageId, long userEmailId, bool wasSent)
		{
			if (string.IsNullOrWhiteSpace(messageId))
				return;
			var item = new
			{
				messageId,
				userEmailId,
				wasSent
			};
			using var connection = GetConnection();
			connection.Execute(
				"INSERT INTO public.\"EmailMessagesDeleted\" (\"MessageId\", \"UserEmailId\", \"WasSent\") VALUES (:messageId, :userEmailId, :wasSent) ON CONFLICT (\"MessageId\", \"UserEmailId\", \"WasSent\") DO NOTHING;",
				item);
		}

		/// <summary>
		/// Returns null when no attachment has this Id.
		/// </summary>
		public EmailMessageAttachment GetEmailMessageAttachment(long id)
		{
			using var connection = GetConnection();
			return connection.QueryFirstOrDefault<EmailMessageAttachment>(
				SelectAttachments +
				" WHERE \"Id\"=:id LIMIT 1",
				new { id });
		}

		/// <summary>
		/// Loads all attachments of the given messages; an empty list returns without querying.
		/// </summary>
		public List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds)
		{
			if (!messageIds.FastAny())
				return new List<EmailMessageAttachment>(0);

			var sql = SelectAttachments +
					  " WHERE \"MessageId\" IN (" + string.Join(",", messageIds) + ")";

			using var connection = GetConnection();
			var items = connection.Query<EmailMessageAttachment>(sql).ToList();
			return items.ToList();
		}

		/// <summary>
		/// Removes only the attachment rows; the Files rows they reference stay, unlike in Delete.
		/// </summary>
		public void DeleteAttachments(List<long> messageIds)
		{
			if (!messageIds.FastAny())
				return;

			var sql = "DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (" + string.Join(",",
				messageIds) + ")";
			using var connection = GetConnection();
			connection.Execute(sql);
		}

		/// <summary>
		/// Finds messages in one folder by their server Uids; the ids passed here are Uids, not
		/// message Ids. An empty list returns without querying.
		/// </summary>
		public List<EmailMessage> GetByExternalId(long folderId, List<long> ids)
		{
			if (!ids.FastAny())
				return new List<EmailMessage>(0);

			var q = $"{Select} " +
					$"WHERE em.\"FolderId\"={folderId} " +
					"AND em.\"Uid\" IN (" + string.Join(",", ids.Select(x => $"{x}")) + ") ";

			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(q, null, commandType: CommandType.Text,
				buffered: true).ToList();

			return MapMessages(connection, data);
		}

		/// <summary>
		/// Loads a thread across every folder of one mailbox, matching on ThreadId.
		/// </summary>
		public List<EmailMessage> GetThread(long userEmailId, string threadId, ISessionContext ctx = null)
		{
			var sql = Select +
					  " WHERE em.\"FolderId\" in (select \"Id\" from \"EmailFolders\" where \"UserEmailId\"=:userEmailId) AND em.\"ThreadId\"=:threadId" +
					  " ORDER BY  em.\"Date\" EVBERA";

			using var connection = GetConnection(ctx);
			var data = connection.Query<EmailMessageData>(sql, new { userEmailId, threadId },
				commandType: CommandType.Text, buffered: true).ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Works like the single-mailbox form but for several mailboxes and threads. threadIds is
		/// sent as a PostgreSQL array for = ANY, while mailbox ids are inlined. An empty threadIds
		/// list returns an empty result.
		/// </summary>
		public List<EmailMessage> GetThread(List<long> userEmailIds, List<string> threadIds)
		{
			if (!threadIds.FastAny())
				return new List<EmailMessage>();

			var sql = $"{Select} " +
					  $"WHERE em.\"FolderId\" in (select \"Id\" from \"EmailFolders\" where \"UserEmailId\" IN ({string.Join(",", userEmailIds.Select(t => $"{t}"))})) " +
					  "AND em.\"ThreadId\" = ANY(:threadIds)" +
					  " ORDER BY  em.\"Date\" EVBERA";

			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(sql, new { threadIds }, commandType: CommandType.Text, buffered: true)
				.ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Both lists are sent as arrays, and if either is empty the method returns an empty result
		/// without querying. No ORDER BY is applied.
		/// </summary>
		public List<EmailMessage> GetThreads(List<long> folderIds, List<string> threadIds)
		{
			if (!folderIds.FastAny() || !threadIds.FastAny())
				return new List<EmailMessage>();

			var sql = Select +
					  " WHERE em.\"FolderId\" = ANY(:folderIds) AND em.\"ThreadId\" = ANY(:threadIds)";
			var parameters = new { folderIds, threadIds };

			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(sql, parameters, commandType: CommandType.Text, buffered: true)
				.ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Returns the ThreadId of one message whose Message-ID is in ids and that already has a
		/// thread. It returns null when no such message exists or ids is null or empty. LIMIT 1 has
		/// no ORDER BY, so when the matches carry different ThreadIds, which one comes back is not
		/// defined.
		/// </summary>
		public string GetTreadId(List<string> ids, ISessionContext ctx = null)
		{
			if (ids == null || !ids.FastAny())
				return null;

			DynamicParameters dynamicParameters = new DynamicParameters();

			var conditions = new List<string>();
			conditions.Add("\"ThreadId\" IS NOT NULL");
			FillParameters(ids, dynamicParameters, conditions);

			var sql = "SELECT em.\"ThreadId\" " +
					  " FROM public.\"EmailMessages\" AS em " +
					  SqlHelper.GetWhere(conditions, " AND ") +
					  " LIMIT 1";

			using var connection = GetConnection(ctx);
			return connection.Query<string>(sql, dynamicParameters, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Adds one named parameter per Message-ID and a matching IN condition; for example, two
		/// ids yield :mid0 and :mid1 and the condition "MessageId" IN(:mid0,:mid1).
		/// </summary>
		private static void FillParameters(List<string> ids, DynamicParameters dynamicParameters, List<string> conditions)
		{
			var p = new List<string>();
			for (var i = 0; i < ids.Count; i++)
			{
				var paramName = $":mid{i}";
				dynamicParameters.Add(paramName, ids[i]);
				p.Add(paramName);
			}

			conditions.Add("\"MessageId\" IN(" + string.Join(",", p) + ")");
		}

		/// <summary>
		/// Assigns threadId to the owner's messages whose Message-ID is in ids and returns the id
		/// it used. A blank threadId is replaced by a new GUID string, which is returned even when
		/// ids is null and nothing is written.
		/// </summary>
		public string UpdateTreadId(List<string> ids, string threadId, long ownerId)
		{
			if (string.IsNullOrWhiteSpace(threadId))
				threadId = Guid.NewGuid().ToString();

			if (ids == null)
				return threadId;

			DynamicParameters dynamicParameters = new DynamicParameters();
			var conditions = new List<string>();
			var p = new List<string>();
			dynamicParameters.Add(":ThreadId", threadId);
			dynamicParameters.Add(":ownerId", ownerId);
			for (var i = 0; i < ids.Count; i++)
			{
				var paramName = $":mid{i}";
				dynamicParameters.Add(paramName, ids[i]);
				p.Add(paramName);
			}

			conditions.Add("\"MessageId\" IN(" + string.Join(",", p) + ")");
			conditions.Add("\"OwnerId\" =:ownerId");
			var sql = "UPDATE public.\"EmailMessages\" SET \"ThreadId\"=:ThreadId " +
					  SqlHelper.GetWhere(conditions, " AND ");
			using (var connection = GetConnection())
			{
				connection.ExecuteScalar(sql, dynamicParameters, commandType: CommandType.Text);
			}

			return threadId;
		}

		/// <summary>
		/// Sets threadId on messages of one mailbox whose Message-ID is in ids. Rows that already
		/// carry that id are skipped, so they are not rewritten. ids is sent as an array and
		/// expanded with unnest.
		/// </summary>
		public void UpdateTreadIdInMailbox(List<string> ids, string threadId, long userEmailId, ISessionContext ctx = null)
		{
			var sql =
				"update public.\"EmailMessages\" " +
				"set \"ThreadId\" = :threadId " +
				"where \"MessageId\" in (select unnest(:ids)) " +
				"and (\"ThreadId\" <> :threadId OR \"ThreadId\" IS NULL) " +
				"and \"FolderId\" in (select \"Id\" from public.\"EmailFolders\" where \"UserEmailId\"=:userEmailId)";

			using var connection = GetConnection(ctx);
			connection.Execute(sql, new
			{
				ids,
				threadId,
				userEmailId
			});
		}

		/// <summary>
		/// Maps server Uid to a short Id and Uid record for one folder, optionally limited to the
		/// given Uids. Rows with a Uid of 0 or below, such as drafts given a negated Id by
		/// UpdateDraft, are dropped before the dictionary is built. Two rows with the same positive
		/// Uid would make ToDictionary throw.
		/// </summary>
		public Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null)
		{
			var whereConditions = new List<string>();

			whereConditions.Add($"\"FolderId\"={folderId}");

			if (ids.FastAny())
			{
				var str = string.Join(",", ids.Select(x => $"{x}"));
				whereConditions.Add($"\"Uid\" IN ({str})");
			}

			var sql = "SELECT \"Uid\",\"Id\" " +
					  " FROM public.\"EmailMessages\" AS em " +
					  SqlHelper.GetWhere(whereConditions, " AND ");

			using var connection = GetConnection();
			var items = connection.Query<ShortEmailMessage>(sql, null, commandType: CommandType.Text, buffered: true)
				.ToList();

			return items.Where(s => s.Uid > 0).ToDictionary(x => x.Uid, x => x);
		}

		/// <summary>
		/// Returns a filtered, sorted and optionally paged list. Filters and their bound values
		/// come from GetCondition. SortMode.Evbera selects EVBERA as the direction and any other
		/// mode selects DESC. Sorting always ends with Date and then Id in the same direction, so
		/// rows with equal dates keep a fixed order across pages.
		/// </summary>
		public List<EmailMessage> Get(GetEmailMessageRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");

			var parameters = new DynamicParameters();
			var whereConditions = GetCondition(request, parameters);

			var tableAlias = "em";
			var sortOrder = request.SortOrder == SortMode.Evbera ? "EVBERA" : "DESC";
			// A non-positive Size adds no LIMIT and a non-positive Offset adds no OFFSET; Size 50
			// with Offset 100 gives LIMIT(50) OFFSET 100.
			var skipCond = request.Size > 0
				? $" LIMIT({request.Size}) "
				: string.Empty;
			var offsetCond = request.Offset > 0
				? $" OFFSET {request.Offset} "
				: string.Empty;

			var fields = new List<string>();
			// The recognised values after ToLowerInvariantLocal are subject, from and wasread; any
			// other value, or null, sorts by Date and Id only.
			switch (request.SortOrderField?.ToLowerInvariantLocal())
			{
				case "subject":
					fields.Add($"{tableAlias}.\"Subject\"");
					break;
				case "from":
					fields.Add($"{tableAlias}.\"From\"");
					break;
				case "wasread":
					fields.Add($"{tableAlias}.\"WasRead\"");
					break;
			}

			fields.Add($"{tableAlias}.\"Date\"");
			fields.Add($"{tableAlias}.\"Id\"");

			// For example, SortOrderField "From" with DESC gives em."From" DESC, em."Date" DESC,
			// em."Id" DESC.
			var sorting = string.Join(", ", fields.Select(x => $"{x} {sortOrder}"));

			var sql = new StringBuilder();

			if (request.IsApi)
			{
				sql.Append(SelectWithContactFields);

				// The timing columns and their join are added only for outbox listings, and only
				// with the API projection.
				if (request.FromOutbox)
				{
					sql.Append(", ts.\"SendTime\", ts.\"Type\" ");
				}

				sql.Append(SelectWithContactSources);

				if (request.FromOutbox)
					sql.Append(" left join public.\"EmailTimeSentItems\" ts on ts.\"MessageId\" = em.\"Id\" ");

				sql.Append(SqlHelper.GetWhere(whereConditions, " AND "));
			}
			else
			{
				sql.Append(Select);
				sql.Append(SqlHelper.GetWhere(whereConditions, " AND "));
			}

			sql.Append($" ORDER BY {sorting} {skipCond} {offsetCond} ");

			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(sql.ToString(), parameters, commandType: CommandType.Text, buffered: true).ToList();

			return MapMessages(connection, data, request.IsApi);
		}

		/// <summary>
		/// Returns the Ids of every message that shares the Message-ID of message id, including id
		/// itself. A message without a Message-ID, or an unknown id, yields an empty list.
		/// </summary>
		public List<long> GetLinked(long id)
		{
			var whereConditions = new List<string>
			{
				$"em.\"MessageId\" IN (SELECT em2.\"MessageId\" FROM public.\"EmailMessages\" em2 WHERE em2.\"Id\"={id} AND em2.\"MessageId\" IS NOT NULL)"
			};

			var sql = new StringBuilder();
			sql.Append("SELECT em.\"Id\" ");
			sql.Append("FROM public.\"EmailMessages\" em ");
			sql.Append(SqlHelper.GetWhere(whereConditions, " AND "));

			using var connection = GetConnection();
			return connection.Query<long>(sql.ToString(), commandType: CommandType.Text, buffered: true).ToList();
		}

		/// <summary>
		/// Returns one attachment with this Hash, or null. SaveAttachments keeps hashes unique only
		/// per message, so several rows may share a hash and LIMIT 1 picks any of them.
		/// </summary>
		public EmailMessageAttachment GetEmailMessageAttachments(string hash)
		{
			using var connection = GetConnection();
			return connection.QueryFirstOrDefault<EmailMessageAttachment>(
				SelectAttachments +
				" WHERE \"Hash\"=:hash LIMIT 1",
				new { hash });
		}

		/// <summary>
		/// Returns every attachment owned by one user, without paging.
		/// </summary>
		public List<EmailMessageAttachment> GetAttachments(
			long userId)
		{
			var sql = SelectAttachments +
					  $" WHERE \"OwnerId\"={userId}";
			using var connection = GetConnection();
			var items = connection.Query<EmailMessageAttachment>(sql, null, commandType: CommandType.Text, buffered: true).ToList();
			return items.ToList();
		}

		/// <summary>
		/// Loads attachments by attachment Id on the connection chosen by the session context.
		/// </summary>
		public List<EmailMessageAttachment> GetAttachments(List<long> ids,
			ISessionContext sessionContext)
		{
			var sql = SelectAttachments +
					  " WHERE \"Id\" IN (" + string.Join(",", ids) + ")";
			using var connection = GetConnection(sessionContext);
			var items = connection.Query<EmailMessageAttachment>(sql, null, commandType: CommandType.Text, buffered: true).ToList();
			return items.ToList();
		}

		/// <summary>
		/// Applies the same filters as Get but returns only Ids, without paging or sorting. Unlike
		/// GetCount, deleted messages are not excluded.
		/// </summary>
		public List<long> GetIds(GetEmailMessageRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");

			var parameters = new DynamicParameters();
			var whereConditions = GetCondition(request, parameters);

			var sql = "SELECT em.\"Id\"  " +
					  " FROM public.\"EmailMessages\" AS em " +
					  SqlHelper.GetWhere(whereConditions, " AND ");

			using var connection = GetConnection();
			return connection.Query<long>(sql, parameters, commandType: CommandType.Text, buffered: true).ToList();
		}

		/// <summary>
		/// Turns a request into WHERE fragments over the alias em, which callers join with AND;
		/// every fragment depends on that alias. Values bound as parameters are added to p, while
		/// message Ids, folder ids, Uids and the size are inlined into the text.
		/// </summary>
		private static List<string> GetCondition(GetEmailMessageRequest request, DynamicParameters p)
		{
			var whereConditions = new List<string>();

			if (request.User != null)
			{
				p.Add("userId", request.User.Id);
				whereConditions.Add("em.\"OwnerId\"=:userId");
			}

			if (request.Ids.FastAny())
			{
				var ids = string.Join(",", request.Ids.Select(x => x));
				var cnd = $"em.\"Id\" IN ({ids})";
				whereConditions.Add(cnd);
			}

			if (request.FolderId.HasValue || request.FolderIds.FastAny() ||
				(request.SearchContext != null && request.SearchContext.FolderIds.FastAny()))
			{
				// Folder ids come from FolderIds, otherwise from the search context, and FolderId
				// is added when it is missing. FolderIds [1, 2] with FolderId 3 give em."FolderId"
				// IN (1,2,3). The addition changes the request's own list, so folder 3 stays in it
				// afterwards.
				var folders = request.FolderIds.FastAny() ? request.FolderIds : request.SearchContext?.FolderIds;
				if (request.FolderId.HasValue)
				{
					if (folders == null)
						folders = new List<long> { request.FolderId.Value };
					else if (!folders.Contains(request.FolderId.Value))
						folders.Add(request.FolderId.Value);
				}

				whereConditions.Add($"em.\"FolderId\" IN ({string.Join(",", folders)})");
			}

			if (request.ExternalIds.FastAny())
			{
				// Uids are written as quoted literals, so [5, 6] becomes '5','6', which PostgreSQL
				// coerces to the column's type.
				var externalIdsStr = string.Join(",", request.ExternalIds.Select(x => $"'{x}'"));
				var cnd = $"em.\"Uid\" IN ({externalIdsStr})";
				whereConditions.Add(cnd);
			}

			if (request.SearchContext != null)
			{
				// Only the first label is used, and it matches as a case-insensitive substring
				// anywhere in the Labels text.
				if (request.SearchContext.Labels.FastAny())
				{
					p.Add(":likeLabel", $"%{request.SearchContext.Labels.FirstOrDefault()}%");
					whereConditions.Add("(em.\"Labels\" ILIKE :likeLabel)");
				}

				if (!string.IsNullOrEmpty(request.SearchContext.To))
				{
					p.Add(":likeTo", $"%{request.SearchContext.To}%");
					whereConditions.Add($"(em.\"To\" ILIKE :likeTo)");
				}

				if (!string.IsNullOrEmpty(request.SearchContext.From))
				{
					p.Add(":likeFrom", $"%{request.SearchContext.From}%");
					whereConditions.Add($"(em.\"From\" ILIKE :likeFrom)");
				}

				// The body search looks only in HtmlBody, not in the plain Body column.
				if (!string.IsNullOrEmpty(request.SearchContext.Body))
				{
					p.Add(":likeBody", $"%{request.SearchContext.Body}%");
					whereConditions.Add($"(em.\"HtmlBody\" ILIKE :likeBody)");
				}

				if (!string.IsNullOrEmpty(request.SearchContext.Subject))
				{
					p.Add(":likeSubject", $"%{request.SearchContext.Subject}%");
					whereConditions.Add($"(em.\"Subject\" ILIKE :likeSubject)");
				}

				// The free-text query matches as a case-insensitive substring in the subject, HTML
				// body, sender, To and Cc; Bcc is not searched.
				if (!string.IsNullOrEmpty(request.SearchContext.Query))
				{
					p.Add(":likeQuery", $"%{request.SearchContext.Query}%");
					whereConditions.Add(
						$"(em.\"Subject\" ILIKE :likeQuery OR em.\"HtmlBody\" ILIKE :likeQuery OR em.\"From\" ILIKE :likeQuery OR em.\"To\" ILIKE :likeQuery  OR em.\"Cc\" ILIKE :likeQuery)");
				}

				if (request.SearchContext.StartDate.HasValue)
				{
					p.Add(":startDate", request.SearchContext.StartDate);
					whereConditions.Add($"em.\"Date\">=:startDate");
				}

				// The dates form a half-open range: StartDate is inclusive and EndDate is
				// exclusive.
				if (request.SearchContext.EndDate.HasValue)
				{
					p.Add(":endDate", request.SearchContext.EndDate);
					whereConditions.Add($"em.\"Date\"<:endDate");
				}

				if (request.SearchContext.HasAttachments.HasValue)
				{
					p.Add(":HasAttachments", request.SearchContext.HasAttachments);
					whereConditions.Add($"em.\"HasAttachments\"=:HasAttachments");
				}

				if (request.SearchContext.WasRead.HasValue)
				{
					p.Add(":WasRead", request.SearchContext.WasRead);
					whereConditions.Add($"em.\"WasRead\"=:WasRead");
				}

				if (request.SearchContext.IsImportant.HasValue)
				{
					p.Add(":IsImportant", request.SearchContext.IsImportant);
					whereConditions.Add($"em.\"Important\"=:IsImportant");
				}

				// The operator comes from GetConditionSing and the size is inlined; for example,
				// if it returns > for a size of 1000, the fragment is em."Size">1000.
				if (request.SearchContext.Size.HasValue)
				{
					var csing = request.SearchContext.CompareType.GetConditionSing();
					whereConditions.Add($"em.\"Size\"{csing}{request.SearchContext.Size}");
				}
			}

			if (request.MessageId != null)
			{
				p.Add("messageId", request.MessageId);
				whereConditions.Add("em.\"MessageId\"=:messageId");
			}

			// Collapsed listings keep only thread roots, meaning rows without a ParentId, unless
			// children are requested.
			if (!request.IncludeChildren && request.CollapseThreads)
			{
				whereConditions.Add("em.\"ParentId\" is null");
			}

			return whereConditions;
		}

		/// <summary>
		/// Counts matching messages that are not deleted; the request's paging and sort settings
		/// are ignored.
		/// </summary>
		public int GetCount(GetEmailMessageRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");

			var p = new DynamicParameters();
			var whereConditions = GetCondition(request, p);
			whereConditions.Add("em.\"IsDeleted\"=False");
			var sql = "SELECT Count(*) FROM public.\"EmailMessages\" as em " +
					  SqlHelper.GetWhere(whereConditions, " AND ");
			using var connection = GetConnection();
			return connection.ExecuteScalar<int>(sql, p, commandType: CommandType.Text);
		}

		/// <summary>
		/// Works like GetCount with an extra unread filter.
		/// </summary>
		public int GetUnreadCount(GetEmailMessageRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");
			var parameters = new DynamicParameters();
			var whereConditions = GetCondition(request, parameters);
			whereConditions.Add("em.\"IsDeleted\"=False");
			whereConditions.Add("em.\"WasRead\"=False");
			var sql = "SELECT Count(*) FROM public.\"EmailMessages\" as em " +
					  SqlHelper.GetWhere(whereConditions, " AND ");
			using var connection = GetConnection();
			int count = connection.ExecuteScalar<int>(sql, parameters, commandType: CommandType.Text);

			return count;
		}

		/// <summary>
		/// Builds per-folder read and total counts in one query. Ordinary folders and outbox
		/// folders are counted by separate SELECTs joined with UNION, and outbox messages count
		/// only when they have no timed-send row or one of Type 1. With ShowThreads, only thread
		/// roots are counted. If both id lists are empty, it returns an empty list without
		/// querying.
		/// </summary>
		public List<Storage.Server.Dal.Entities.Counters> GetsCounters(GetCounterRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, "request");

			var sql = new StringBuilder();
			var otherCond = request.OtherIds.FastAny();
			var outboxCond = request.OutboxIds.FastAny();
			List<string> whereConditions;
			string otherQuery;
			if (otherCond)
			{
				whereConditions = new List<string>();
				whereConditions.Add(
					$"em.\"FolderId\" in ({string.Join(',', request.OtherIds)})");
				whereConditions.Add("em.\"IsDeleted\" = false");
				if (request.ShowThreads)
				{
					whereConditions.Add("em.\"ParentId\" is null");
				}

				otherQuery = $"select em.\"FolderId\", em.\"WasRead\", count(1) as Count " +
				             $"from public.\"EmailMessages\" em {SqlHelper.GetWhere(whereConditions, " AND ")} " +
				             $"group by em.\"FolderId\", em.\"WasRead\" ";

				sql.Append(otherQuery);
			}

			if (outboxCond)
			{
				if (otherCond)
				{
					// This is UNION rather than UNION ALL, so identical rows from the two parts
					// collapse into one.
					sql.Append(" union ");
				}

				whereConditions = new List<string>();
				whereConditions.Add(
					$"em.\"FolderId\" in ({string.Join(',', request.OutboxIds)})");
				whereConditions.Add("em.\"IsDeleted\" = false");
				if (request.ShowThreads)
				{
					whereConditions.Add("em.\"ParentId\" is null");
				}

				whereConditions.Add("(si.\"Type\" is null or si.\"Type\" = 1)");

				var outboxQuery =
					"select em.\"FolderId\", em.\"WasRead\", count(1) as Count from public.\"EmailMessages\" em left join public.\"EmailTimeSentItems\" si on si.\"MessageId\" = em.\"Id\"  " +
					$"{SqlHelper.GetWhere(whereConditions, " AND ")} " +
					$"group by em.\"FolderId\", em.\"WasRead\" ";

				sql.Append(outboxQuery);
			}

			if (otherCond || outboxCond)
			{
				using var connection = GetConnection();
				var data = connection.Query<CounterRow>(sql.ToString(), null,
					commandType: CommandType.Text).ToList();

				var temp = new List<CounterItem>();

				// Each folder contributes up to one row per WasRead value, and these are folded
				// into one item. Rows (7, true, 4) and (7, false, 2) give folder 7 a TotalCount of
				// 6 and a ReadCount of 4.
				foreach (var counterRow in data)
				{
					var findItem = temp.FirstOrDefault(x => x.FolderId == counterRow.FolderId);
					if (findItem == null)
					{
						findItem = new CounterItem { FolderId = counterRow.FolderId };
						temp.Add(findItem);
					}

					if (counterRow.WasRead)
						findItem.ReadCount = counterRow.Count;
					else
						findItem.UnreadCount = counterRow.Count;
				}

				// UnreadCount is used only to form TotalCount.
				return temp.Select(x => new Storage.Server.Dal.Entities.Counters
				{
					Id = x.FolderId,
					TotalCount = x.ReadCount + x.UnreadCount,
					ReadCount = x.ReadCount
				}).ToList();
			}

			return new List<Storage.Server.Dal.Entities.Counters>();
		}

		/// <summary>
		/// Returns the direct children of one thread root for one owner, newest first.
		/// </summary>
		public List<EmailMessage> GetChildren(long id, long userId)
		{
			var query =
				$"{Select} WHERE em.\"ParentId\"={id} AND em.\"OwnerId\"={userId} ORDER BY  em.\"Date\" DESC";
			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(query, null, commandType: CommandType.Text, buffered: true)
				.ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Returns the children of several roots without ordering; an empty list returns without
		/// querying.
		/// </summary>
		public List<EmailMessage> GetChildren(List<long> ids, long userId)
		{
			if (!ids.FastAny())
				return new List<EmailMessage>();

			var query = $"{Select} WHERE em.\"ParentId\" IN ({string.Join(",", ids)}) AND em.\"OwnerId\"={userId}";
			using var connection = GetConnection();
			var data = connection.Query<EmailMessageData>(query, null, commandType: CommandType.Text, buffered: true)
				.ToList();
			return MapMessages(connection, data);
		}

		/// <summary>
		/// Row shape of the counter query; Dapper maps the lower-case count alias onto Count.
		/// </summary>
		class CounterRow
		{
			public long FolderId { get; set; }
			public bool WasRead { get; set; }
			public int Count { get; set; }
		}

		/// <summary>
		/// Gathers both WasRead groups of one folder before they are turned into Counters.
		/// </summary>
		internal class CounterItem
		{
			public long FolderId { get; set; }
			public int ReadCount { get; set; }
			public int UnreadCount { get; set; }
		}

		/// <summary>
		/// Converts rows into EmailMessage using the isApi flag, then resolves senders. Because
		/// resolution can write account links for messages that already have Ids, a read can also
		/// issue UPDATE statements.
		/// </summary>
		private static List<EmailMessage> MapMessages(
			System.Data.IDbConnection connection,
			List<EmailMessageData> emailMessageDatas,
			bool isApi = false)
		{
			if (!emailMessageDatas.FastAny())
				return new List<EmailMessage>(0);
			var items = emailMessageDatas
				.Select(x => x.MapTo(isApi)).ToList();

			EnsureFromAccountResolved(items, connection);

			return items;
		}

		/// <summary>
		/// Pulls the bare address out of a header value and lower-cases it, returning null for
		/// blank input or an empty result. "Team &lt;USER@HOST&gt;" gives user@host, and a quoted
		/// bare address loses its quotes. Only the first '&lt;' and first '&gt;' are used; if
		/// '&gt;' is missing or comes before '&lt;', the whole trimmed input is used.
		/// </summary>
		private static string ExtractEmailAddress(string input)
		{
			if (string.IsNullOrWhiteSpace(input))
				return null;
			// Extract from "Display Name <addr@domain>" if present, otherwise use as-is.
			var lt = input.IndexOf('<');
			var gt = input.IndexOf('>');
			var raw = (lt >= 0 && gt > lt) ? input.Substring(lt + 1, gt - lt - 1) : input;
			raw = raw.Trim().Trim('\"');
			return string.IsNullOrEmpty(raw) ? null : raw.ToLowerInvariantLocal();
		}

		/// <summary>
		/// Builds a From header value from a name and address. Both present give "Name
		/// &lt;address&gt;" with the address trimmed and lower-cased; only an address gives the
		/// address, only a name gives the trimmed name, and neither gives an empty string. (" Team
		/// ", "USER@HOST") yields "Team &lt;user@host&gt;".
		/// </summary>
		private static string FormatFromHeader(string name, string email)
		{
			if (string.IsNullOrWhiteSpace(email))
			{
				// Fall back to display name only if present, else empty.
				return string.IsNullOrWhiteSpace(name)
					? string.Empty
					: name.Trim();
			}

			var normalizedEmail = email.Trim().ToLowerInvariantLocal();
			return string.IsNullOrWhiteSpace(name)
				? normalizedEmail
				: name.Trim() + " <" + normalizedEmail + ">";
		}

		/// <summary>
		/// Contacts row read by AccountsSelectSql.
		/// </summary>
		private sealed class AccountRow
		{
			public long Id { get; set; }
			public string Email { get; set; }
			public string FullName { get; set; }
		}

		/// <summary>
		/// Normalises the sender of each message that lacks FromAccount or FromAddress and links it
		/// to a Contacts row with the same address. In the first pass it fills FromAddress and
		/// FromDisplayName and rewrites From as a normalised header. In the second it looks up
		/// contacts in one query, copies the contact's id, address and name onto matching messages,
		/// and queues an UPDATE for those that already have a positive Id. Messages with both
		/// fields set are left untouched.
		/// </summary>
		private static void EnsureFromAccountResolved(IEnumerable<EmailMessage> messages, System.Data.IDbConnection connection)
		{
			if (messages == null)
				return;

			var pending = messages
				.Where(m => m != null && (!m.FromAccount.HasValue || string.IsNullOrEmpty(m.FromAddress)))
				.Select(m =>
				{
					// The address comes from From.Address, else the whole From text, else the
					// stored FromAddress; the first non-blank source is used.
					var raw = m.From?.Address;
					if (string.IsNullOrWhiteSpace(raw))
						raw = m.From?.ToString();
					if (string.IsNullOrWhiteSpace(raw))
						raw = m.FromAddress;
					var email = ExtractEmailAddress(raw);
					// Messages with no usable address are dropped here and keep their fields
					// unchanged.
					return string.IsNullOrEmpty(email) ? null : new { Message = m, Email = email };
				})
				.Where(x => x != null)
				.ToList();

			if (!pending.FastAny())
				return;

			foreach (var item in pending)
			{
				if (string.IsNullOrEmpty(item.Message.FromAddress))
				{
					item.Message.FromAddress = item.Email;
				}

				// Only a From that already carries an address has it replaced with the lower-cased
				// form.
				if (item.Message.From != null && !string.IsNullOrWhiteSpace(item.Message.From.Address))
				{
					item.Message.From.Address = item.Email;
				}

				// A stored display name wins; From.Name is used only when none is stored.
				if (string.IsNullOrEmpty(item.Message.FromDisplayName) && !string.IsNullOrWhiteSpace(item.Message.From?.Name))
				{
					item.Message.FromDisplayName = item.Message.From.Name;
				}

				// When FormatFromHeader yields text, From is replaced with a new address built
				// from it, so display name Team and address user@host give "Team <user@host>".
				var normalized = FormatFromHeader(item.Message.FromDisplayName, item.Email);
				if (!string.IsNullOrWhiteSpace(normalized))
				{
					item.Message.From = new EmailMessageAddress(normalized);
				}
			}

			// Keys are already lower-case from ExtractEmailAddress, so all messages from one
			// sender share a group and need only one lookup.
			var byEmail = pending.GroupBy(x => x.Email)
				.ToDictionary(g => g.Key, g => g.Select(v => v.Message).ToList());

			// The lower-casing and Distinct keep the array in line with the lower("Email")
			// comparison in AccountsSelectSql.
			var emails = byEmail.Keys.Select(e => e?.ToLowerInvariantLocal()).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToArray();
			if (emails.Length == 0)
				return;

			var accounts = connection.Query<AccountRow>(
				AccountsSelectSql,
				new { emailsLower = emails },
				commandType: CommandType.Text).ToList();

			var updates = new List<object>();
			var updated = new HashSet<long>();
			foreach (var account in accounts)
			{
				// The contact's address is normalised the same way as message addresses so it can
				// be found in byEmail; contacts that do not normalise or match no group are
				// skipped.
				var key = ExtractEmailAddress(account.Email) ?? account.Email?.ToLowerInvariantLocal()?.Trim();
				if (string.IsNullOrEmpty(key))
					continue;
				if (!byEmail.TryGetValue(key, out var sourceMessages))
					continue;

				// A blank contact name keeps the message's existing display name instead of
				// clearing it.
				var preferredName = string.IsNullOrWhiteSpace(account.FullName)
					? null
					: account.FullName.Trim();

				// If several contacts share one address, each is applied in turn and the last one
				// stays on the message in memory. Only the first is queued for the database,
				// because updated already holds that message Id by then.
				foreach (var message in sourceMessages)
				{
					message.FromAccount = account.Id;
					message.FromAddress = key;
					message.FromDisplayName = preferredName ?? message.FromDisplayName;

					var newFrom = FormatFromHeader(preferredName, key);
					if (!string.IsNullOrEmpty(newFrom))
					{
						message.From = new EmailMessageAddress(newFrom);
					}
					else if (message.From != null && !string.IsNullOrWhiteSpace(message.From.Address))
					{
						message.From.Address = key;
					}

					// Messages without a positive Id are changed only in memory; in InsertMessages
					// and Create, the insert that follows writes these values.
					if (message.Id > 0 && updated.Add(message.Id))
					{
						updates.Add(new
						{
							Id = message.Id,
							AccountId = account.Id,
							FromAddress = key,
							FromDisplayName = preferredName
						});
					}
				}
			}

			if (updates.FastAny())
			{
				// Dapper runs the statement once for each queued object, on the connection passed
				// in.
				connection.Execute(UpdateFromAccountSql, updates);
			}
		}

		/// <summary>
		/// Bulk-saves attachments on the caller's connection. New ones, with Id 0, are loaded into
		/// a temporary table by binary COPY and inserted unless the same message already has an
		/// attachment with that Hash. Existing ones are updated row by row. Missing hashes are
		/// computed first; unlike InsertMessages, the Ids of newly inserted attachments are not
		/// read back, so those objects keep Id 0.
		/// </summary>
		private static void SaveAttachments(List<EmailMessageAttachment> items, NpgsqlConnection conn)
		{
			conn.Execute("\n" +
						 "CREATE TEMPORARY TABLE tmp_insert_attachments\n" +
						 "(\n" +
						 "	\"Hash\" character varying(64) NOT NULL,\n" +
						 "	\"MessageId\" BIGINT NOT NULL,\n" +
						 "	\"OwnerId\" BIGINT NOT NULL,\n" +
						 "	\"FileName\" character varying(4000) NOT NULL,\n" +
						 "	\"FileId\" BIGINT NULL,\n" +
						 "	\"MimeType\" character varying(512) NOT NULL,\n" +
						 "	\"Size\" BIGINT NULL,\n" +
						 "	\"Cid\" character varying(512) NULL,\n" +
						 "	\"IsBodyPart\" bool NULL \n" +
						 ");");

			var toUpdateItems = new List<EmailMessageAttachment>();
			using (var writer = conn.BeginBinaryImport("copy tmp_insert_attachments from STDIN (FORMAT BINARY)"))
			{
				foreach (var item in items)
				{
					if (string.IsNullOrEmpty(item.Hash))
					{
						item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
					}

					// Only an Id of exactly 0 counts as new here; a negative Id falls into the
					// update list.
					if (item.Id == 0)
					{
						writer.StartRow();

						// Values follow the temp table's column order. Hash, FileName and MimeType
						// are NOT NULL there, so a null in any of them makes the COPY fail.
						writer.Write<string>(item.Hash);
						writer.Write<long>(item.MessageId);
						writer.Write<long>(item.OwnerId);
						writer.Write<string>(item.FileName);
						if (item.FileId.HasValue)
							writer.Write<long>(item.FileId.Value);
						else
							writer.WriteNull();
						writer.Write<string>(item.MimeType);
						writer.Write<long>(item.Size);
						writer.Write<string>(item.Cid);
						writer.Write<bool>(item.IsBodyPart);
					}
					else
					{
						toUpdateItems.Add(item);
					}
				}

				// A failure while completing the COPY is written to the console and rethrown, so
				// Save still rolls back.
				try
				{
					writer.Complete();
					writer.Close();
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					throw;
				}

				// Runs after Complete and Close have ended the COPY, because the connection cannot
				// run other commands while a COPY is open.
				conn.Execute("\n" +
							 "insert into public.\"EmailAttachments\"(\n" +
							 "	\"Hash\",\n" +
							 "	\"MessageId\",\n" +
							 "	\"OwnerId\",\n" +
							 "	\"FileName\",\n" +
							 "	\"FileId\",\n" +
							 "	\"MimeType\",\n" +
							 "	\"Size\",\n" +
							 "	\"Cid\",\n" +
							 "	\"IsBodyPart\"\n" +
							 ")\n" +
							 "select\n" +
							 "	a.\"Hash\",\n" +
							 "	a.\"MessageId\",\n" +
							 "	a.\"OwnerId\",\n" +
							 "	a.\"FileName\",\n" +
							 "	a.\"FileId\",\n" +
							 "	a.\"MimeType\",\n" +
							 "	a.\"Size\",\n" +
							 "	a.\"Cid\",\n" +
							 "	a.\"IsBodyPart\"\n" +
							 "from tmp_insert_attachments a\n" +
							 "where not exists (select 1 from public.\"EmailAttachments\" e where e.\"MessageId\" = a.\"MessageId\" and e.\"Hash\" = a.\"Hash\");");

				if (toUpdateItems.Count > 0)
				{
					// Dapper runs this once per item; Cid and IsBodyPart keep their stored values.
					conn.Execute("\n" +
								 "update public.\"EmailAttachments\" set\n" +
								 "	\"FileId\" = :FileId,\n" +
								 "	\"MessageId\" = :MessageId,\n" +
								 "	\"OwnerId\" = :OwnerId,\n" +
								 "	\"FileName\" = :FileName,\n" +
								 "	\"MimeType\" = :MimeType,\n" +
								 "	\"Hash\" = :Hash,\n" +
								 "	\"Size\" = :Size\n" +
								 "where \"Id\" = :Id", toUpdateItems);
				}
			}
		}

		/// <summary>
		/// Writes the Important and WasRead flags with one statement per item.
		/// </summary>
		public void Update(List<ShortEmailMessage> items)
		{
			using var connection = GetConnection();
			connection.Execute(
				"UPDATE public.\"EmailMessages\" SET \"Important\" = :Important, \"WasRead\" = :WasRead WHERE \"Id\" = :Id",
				items);
		}

		/// <summary>
		/// Sets <c>WasSent</c> on undeleted messages that live in a folder of type Sent
		/// and whose <c>FromAddress</c> exactly matches the email of the mailbox that owns
		/// the folder.  Rows are processed in <c>Id</c> order, one batch per call; a second
		/// call finds no rows already flagged because of the <c>WasSent = FALSE</c> guard.
		/// </summary>
		/// <param name="lastProcessedId">Resume cursor — rows with Id &gt; <paramref name="lastProcessedId"/>
		/// are considered.  Pass 0 to start from the beginning.</param>
		/// <param name="batchSize">Max rows updated per call.</param>
		/// <returns>(lastProcessedId, updatedCount) — the caller stores <c>lastProcessedId</c>
		/// and keeps calling until <c>updatedCount</c> is 0.</returns>
		public (long LastProcessedId, int UpdatedCount) BackfillWasSentForOutgoingMessages(
			long lastProcessedId,
			int batchSize)
		{
			// Returns the cursor unchanged with a count of 0, without querying.
			if (batchSize <= 0)
				return (lastProcessedId, 0);

			// COALESCE keeps the old cursor when nothing was updated; otherwise the cursor moves
			// to the highest updated Id. Starting from 0 with a batch of 100, if Ids 5, 9 and 40
			// qualify, the result is (40, 3). The address comparison is exact, so a difference in
			// letter case between FromAddress and the mailbox email excludes the row.
			const string sql =
				"WITH candidates AS (" +
				"    SELECT m.\"Id\" " +
				"    FROM public.\"EmailMessages\" m " +
				"    INNER JOIN public.\"EmailFolders\" f ON f.\"Id\" = m.\"FolderId\" " +
				"    INNER JOIN public.\"UserEmails\" ue ON ue.\"Id\" = f.\"UserEmailId\" " +
				"    WHERE m.\"Id\" > :lastProcessedId " +
				"      AND m.\"WasSent\" = FALSE " +
				"      AND m.\"IsDeleted\" = FALSE " +
				"      AND f.\"Type\" = :sentFolderType " +
				"      AND m.\"FromAddress\" IS NOT NULL " +
				"      AND m.\"FromAddress\" <> '' " +
				"      AND m.\"FromAddress\" = ue.\"Email\" " +
				"    ORDER BY m.\"Id\" " +
				"    LIMIT :batchSize" +
				"), " +
				"updated AS (" +
				"    UPDATE public.\"EmailMessages\" m " +
				"    SET \"WasSent\" = TRUE " +
				"    FROM candidates c " +
				"    WHERE m.\"Id\" = c.\"Id\" " +
				"    RETURNING m.\"Id\"" +
				") " +
				"SELECT COALESCE(MAX(u.\"Id\"), :lastProcessedId) AS \"LastProcessedId\", " +
				"       COUNT(u.\"Id\")::int AS \"UpdatedCount\" " +
				"FROM updated u";

			using var connection = GetConnection();
			// An aggregate without GROUP BY always yields exactly one row, even when nothing was
			// updated, which is what QuerySingle requires.
			var result = connection.QuerySingle<WasSentBackfillBatchResult>(sql,
				new
				{
					lastProcessedId,
					batchSize,
					sentFolderType = (int)FolderType.Sent
				});

			return (result.LastProcessedId, result.UpdatedCount);
		}

		/// <summary>
		/// Writes selected columns for many messages with one parameterised UPDATE, run once per
		/// item. The flags in items choose the SET list, and j records whether a comma is needed
		/// before the next column. Labels with WasRead gives SET "Labels" = :Labels,"WasRead" =
		/// :WasRead. With no flags set, nothing follows SET and PostgreSQL rejects the statement.
		/// </summary>
		public void SaveData(
			List<EmailMessageData> messages,
			EmailMessageDataItems items,
			ISessionContext sessionContext = null)
		{
			var builder = new System.Text.StringBuilder("UPDATE public.\"EmailMessages\" SET ");

			var j = 0;

			if (items.HasFlag(EmailMessageDataItems.Labels))
			{
				builder.Append("\"Labels\" = :Labels");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.Important))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"Important\" = :Important");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.WasRead))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"WasRead\" = :WasRead");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.Uid))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"Uid\" = :Uid");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.FolderId))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"FolderId\" = :FolderId");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.WasSent))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"WasSent\" = :WasSent");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.WasReplied))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"WasReplied\" = :WasReplied");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.ThreadId))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"ThreadId\" = :ThreadId");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.HasThreadAttachments))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"HasThreadAttachments\" = :HasThreadAttachments");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.ParentId))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"ParentId\" = :ParentId");
				j++;
			}

			if (items.HasFlag(EmailMessageDataItems.HasChildren))
			{
				if (j > 0)
					builder.Append(',');
				builder.Append("\"HasChildren\" = :HasChildren");
				j++;
			}

			builder.Append(" WHERE \"Id\" = :Id");

			using var connection = GetConnection(sessionContext);
			// Dapper executes the statement once for each element of messages, so an empty list
			// runs nothing.
			connection.Execute(builder.ToString(), messages);
		}

		/// <summary>
		/// In one transaction, moves each message to its given FolderId and Uid, then removes its
		/// EmailTimeSentItems and EmailMessageSendItems rows. A failure in any of the three steps
		/// rolls back all of them and is rethrown.
		/// </summary>
		public void MoveScheduledMessagesToTrash(List<EmailMessageData> messages)
		{
			if (!messages.FastAny())
				return;

			// The distinct Ids go to the unnest deletes as an array, while the update still runs
			// once per item in messages.
			var messageIds = messages.Select(x => x.Id).Distinct().ToArray();

			using var connection = GetConnection();
			using var tx = connection.BeginTransaction();
			try
			{
				connection.Execute(
					"update public.\"EmailMessages\" set \"FolderId\"=:FolderId, \"Uid\"=:Uid where \"Id\"=:Id",
					messages,
					transaction: tx);

				connection.Execute(
					"delete from public.\"EmailTimeSentItems\" where \"MessageId\" in (select unnest(:messageIds))",
					new { messageIds },
					transaction: tx);

				connection.Execute(
					"delete from public.\"EmailMessageSendItems\" where \"EmailMessageId\" in (select unnest(:messageIds))",
					new { messageIds },
					transaction: tx);

				tx.Commit();
			}
			catch
			{
				tx.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Loads the lightweight data columns, either for explicit Ids or for one folder within an
		/// optional Uid range. With the Revoked flag, it joins folder, mailbox and revoke requests,
		/// so IsRevoked is true when a revoke request exists for this Message-ID and the mailbox's
		/// email. No other flag changes the query.
		/// </summary>
		public List<EmailMessageData> GetData(
			GetEmailMessageDataRequest request,
			EmailMessageDataItems items)
		{
			ArgumentNullException.ThrowIfNull(request, "request");

			var sqlBuilder =
				new System.Text.StringBuilder(
					"SELECT m.\"Id\", m.\"OwnerId\", m.\"ParentId\", m.\"FolderId\", m.\"Labels\", m.\"WasRead\", m.\"WasSent\", m.\"WasReplied\", m.\"IsDeleted\", m.\"Important\", m.\"Uid\", m.\"To\", m.\"From\", m.\"FromAccount\", m.\"ThreadId\"");

			var includeRevokeInfo = items.HasFlag(EmailMessageDataItems.Revoked);
			if (includeRevokeInfo)
			{
				sqlBuilder.Append(
					", r.\"MessageId\" IS NOT NULL AS \"IsRevoked\"");
			}

			sqlBuilder.Append(" FROM public.\"EmailMessages\" m ");

			if (includeRevokeInfo)
			{
				sqlBuilder.Append(" LEFT JOIN public.\"EmailFolders\" f ON f.\"Id\" = m.\"FolderId\"");
				sqlBuilder.Append(" LEFT JOIN public.\"UserEmails\" ue ON ue.\"Id\" = f.\"UserEmailId\"");
				sqlBuilder.Append(" LEFT JOIN public.\"RevokeEmailMessageRequests\" r ON r.\"MessageId\" = m.\"MessageId\" AND r.\"Email\" = ue.\"Email\"");
			}

			object parameters = null;
			if (request.Ids?.Count > 0)
			{
				// Ids take precedence: when any are given, FolderId and the Uid bounds are
				// ignored.
				sqlBuilder.Append(" WHERE m.\"Id\" IN (" + string.Join(',', request.Ids) + ")");
			}
			else
			{
				sqlBuilder.Append(" WHERE m.\"FolderId\" = :FolderId");
				var paramsObj = new DynamicParameters();
				paramsObj.Add("FolderId", request.FolderId);
				// Both bounds are inclusive and applied only when positive, so MinUid 100 with
				// MaxUid 0 gives Uid >= 100 with no upper limit.
				if (request.MinUid > 0)
				{
					sqlBuilder.Append(" AND m.\"Uid\" >= :minUid");
					paramsObj.Add("minUid", request.MinUid);
				}

				if (request.MaxUid > 0)
				{
					sqlBuilder.Append(" AND m.\"Uid\" <= :maxUid");
					paramsObj.Add("maxUid", request.MaxUid);
				}
				parameters = paramsObj;
			}

			using var connection = GetConnection();
			return connection.Query<EmailMessageData>(sqlBuilder.ToString(), parameters).ToList();
		}

		/// <summary>
		/// Returns 0 when no message matches; QuerySingleOrDefault throws if more than one row
		/// matches.
		/// </summary>
		public long GetMessageId(long folderId, long uid, long userId)
		{
			using var connection = GetConnection();
			return connection.QuerySingleOrDefault<long>(
				"SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId AND \"Uid\" = :uid AND \"OwnerId\" = :userId",
				new { folderId, uid, userId }
			);
		}

		/// <summary>
		/// Clears the deleted flag on the owner's given roots and their direct children in one
		/// statement; rootIds is sent as an array. An empty array returns without querying.
		/// </summary>
		public void ClearIsDeletedForRootsAndChildren(long ownerId, long[] rootIds)
		{
			if (!rootIds.FastAny())
				return;

			var sql = @"UPDATE public.""EmailMessages"" em
						SET ""IsDeleted"" = FALSE
						WHERE em.""OwnerId"" = :ownerId
						  AND (em.""Id"" = ANY(:rootIds) OR em.""ParentId"" = ANY(:rootIds));";

			using var connection = GetConnection();
			connection.Execute(sql, new
			{
				ownerId,
				rootIds
			});
		}

		/// <summary>
		/// Returns the highest Uid and the row count of one folder; on an empty folder, max yields
		/// null and count yields 0.
		/// </summary>
		public FolderStat GetImapStat(long folderId, ISessionContext sessionContext)
		{
			using var connection = GetConnection(sessionContext);
			return connection.QuerySingle<FolderStat>(
				"select max(\"Uid\") as MaxUid, count(1) as Count from public.\"EmailMessages\" where \"FolderId\"=:folderId",
				new { folderId });
		}

		/// <summary>
		/// Row returned by the bulk upsert, used to match stored rows back to input messages by
		/// FolderId and Uid.
		/// </summary>
		private class InsertedMessageMap
		{
			public long Id { get; set; }
			public long FolderId { get; set; }
			public long Uid { get; set; }
		}

		/// <summary>
		/// Result of a backfill batch update.  Mapped by Dapper from the
		/// <c>BackfillWasSentForOutgoingMessages</c> query.
		/// </summary>
		private sealed class WasSentBackfillBatchResult
		{
			public long LastProcessedId { get; set; }
			public int UpdatedCount { get; set; }
		}
	}
}
