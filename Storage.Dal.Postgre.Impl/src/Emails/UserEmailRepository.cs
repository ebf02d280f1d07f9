/*
 * Reads and writes rows of the UserEmails table in PostgreSQL through Dapper, and keeps the
 * per-email IMAP authentication failure counter. Reads share the Select text, which left-joins
 * EmailServers so that a linked server's settings take the place of the email's own, and each row
 * passes through MapUserEmail into a UserEmail with a nested EmailServer. Save inserts or updates
 * depending on Id, and its update also clears the auth-failure columns that RegisterFailure raises
 * and Reset clears. UpdateConnectionStatus writes only the status groups flagged as changed. List
 * lookups by email deduplicate their input before binding it as one array parameter.
 */
#nullable disable
using Dapper;
using Npgsql;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Storage.Dal.Postgre.Impl.Emails
{
    /// <summary>
    /// Implements both the email repository and the auth-failure repository over one table, so the
    /// failure columns written by RegisterFailure and Reset are read back by every Select-based
    /// query.
    /// </summary>
    public sealed class UserEmailRepository : RepositoryBase, IUserEmailRepository, IUserEmailAuthFailureRepository
    {
        private readonly IEmailServerRepository _serverService;

        /// <summary>
        /// COALESCE takes the EmailServers value when the email is linked to a server and that
        /// column is not null, otherwise the email's own column; for example, a linked server with
        /// ImapPort 993 yields 993 whatever ue.ImapPort holds. Without a matching server, the
        /// es-only columns (Json, ServerName, Domains, both login types, CustomerId) come back
        /// null. Callers append their WHERE clause after the FROM.
        /// </summary>
        private const string Select = "SELECT ue.\"Id\" ," +
                                      "ue.\"Login\" ," +
                                      "ue.\"Email\" ," +
                                      "ue.\"Password\"," +
                                      "ue.\"UserId\"," +
                                      "ue.\"Timestamp\", " +
                                      "COALESCE(es.\"ImapServer\", ue.\"ImapServer\") as \"ImapServer\"," +
                                      "COALESCE(es.\"ImapConnectionType\", ue.\"ImapConnectionType\") as \"ImapConnectionType\"," +
                                      "COALESCE(es.\"ImapPort\", ue.\"ImapPort\") as \"ImapPort\", " +
                                      "COALESCE(es.\"SmtpServer\", ue.\"SmtpServer\") as \"SmtpServer\"," +
                                      "COALESCE(es.\"SmtpPort\", ue.\"SmtpPort\") as \"SmtpPort\", " +
                                      "COALESCE(es.\"SmtpConnectionType\", ue.\"SmtpConnectionType\") as \"SmtpConnectionType\", " +
                                      "COALESCE(es.\"PopServer\", ue.\"PopServer\") as \"PopServer\", " +
                                      "COALESCE(es.\"PopPort\", ue.\"PopPort\") as \"PopPort\"," +
                                      "COALESCE(es.\"PopConnectionType\", ue.\"PopConnectionType\") as \"PopConnectionType\", " +
                                      "ue.\"ServerId\"," +
                                      "ue.\"Type\"," +
                                      "ue.\"ParentId\"," +
                                      "ue.\"EmailOrigin\", " +
                                      "ue.\"SmtpStatus\"," +
                                      "ue.\"SmtpStatusTimestamp\"," +
                                      "ue.\"SmtpError\", " +
                                      "ue.\"ImapSendStatus\", " +
                                      "ue.\"ImapSendStatusTimestamp\"," +
                                      "ue.\"ImapSendError\", " +
                                      "ue.\"ImapSyncStatus\"," +
                                      "ue.\"ImapSyncStatusTimestamp\"," +
                                      "ue.\"ImapSyncError\", " +
                                      "ue.\"ImapAuthFailCount\"," +
                                      "ue.\"ImapAuthBlocked\"," +
                                      "ue.\"ImapAuthError\", " +
                                      "ue.\"PopStatus\"," +
                                      "ue.\"PopStatusTimestamp\"," +
                                      "ue.\"PopError\", " +
                                      " es.\"Json\", " +
                                      "es.\"Name\" as \"ServerName\" , " +
                                      "es.\"Domains\", " +
                                      "es.\"SmtpLoginType\", " +
                                      "es.\"ImapLoginType\", " +
                                      "es.\"CustomerId\" "
                                      + "FROM public.\"UserEmails\" ue LEFT JOIN public.\"EmailServers\" es ON ue.\"ServerId\" is not null and ue.\"ServerId\"=es.\"Id\"";

        public UserEmailRepository(IConnectionProvider connectionProvider,
                                   IEmailServerRepository serverService)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
            _serverService = serverService;
        }

        /// <summary>
        /// Ids are longs, so they are joined straight into the IN list instead of being bound.
        /// Input for which FastAny is false returns an empty list before any query, because IN ()
        /// would not parse. Rows are mapped without a user id, so AccessType is left unset.
        /// </summary>
        public List<UserEmail> GetByIds(List<long> ids, ISessionContext ctx = null)
        {
            if (!ids.FastAny())
            {
                return new List<UserEmail>(0);
            }
            var query = Select + $" WHERE ue.\"Id\" IN ({string.Join(",", ids)})";
            using (var connection = GetConnection(ctx))
            {
                return connection.Query<UserEmailData>(query)
                                 .Select(x => MapUserEmail(x))
                                 .ToList();
            }
        }

        /// <summary>
        /// Every returned row has UserId equal to userId, and the selector returns that same value,
        /// so each mapped email gets AccessType.Owner.
        /// </summary>
        public List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null)
        {
            string query = Select + " WHERE ue.\"UserId\"=:userId";
            return GetByUsersInternal(query, x => userId, new { userId }, sessionContext);
        }

        /// <summary>
        /// The whole list is bound as one array parameter and expanded with unnest. The selector
        /// hands back each row's own UserId, so the comparison in MapUserEmail always matches and
        /// each result is marked Owner.
        /// </summary>
        public List<UserEmail> GetByUserIds(List<long> ids, ISessionContext sessionContext = null)
        {
            string query = Select + " WHERE ue.\"UserId\" IN (SELECT unnest(:ids))";
            return GetByUsersInternal(query, data => data.UserId, new { ids }, sessionContext);
        }

        /// <summary>
        /// Shared body for the user lookups. getUserId supplies the id that MapUserEmail compares
        /// with the row's UserId to decide ownership.
        /// </summary>
        private List<UserEmail> GetByUsersInternal(string query, Func<UserEmailData, long> getUserId, object param, ISessionContext sessionContext = null)
        {
            using (var connection = GetConnection(sessionContext))
            {
                return connection.Query<UserEmailData>(query, param)
                                 .Select(x => MapUserEmail(x, getUserId(x)))
                                 .ToList();
            }
        }

        /// <summary>
        /// The LEFT JOIN matches only users with Status 1, and the IS NOT NULL filter drops emails
        /// with no such user, so this acts as an inner join. Only Id and UserId are selected, so
        /// every other UserEmail property keeps its default.
        /// </summary>
        public List<UserEmail> GetShortActiveEmails()
        {
            string query = "SELECT em.\"Id\", em.\"UserId\" FROM public.\"UserEmails\" em LEFT JOIN public.\"Users\" u ON u.\"Id\" = em.\"UserId\" AND u.\"Status\" = 1 WHERE u.\"Id\" IS NOT NULL";
            using (var connector = GetConnection())
            {
                return connector.Query<UserEmail>(query)
                                .ToList();
            }
        }

        /// <summary>
        /// Copies row columns onto a UserEmail and always attaches an EmailServer built from the
        /// coalesced settings, even for an unlinked email, whose server Id becomes 0 from the null
        /// ServerId.
        /// </summary>
        private UserEmail MapUserEmail(UserEmailData x, long? userId = null)
        {
            var userEmail = new UserEmail
            {
                Email = x.Email,
                Password = x.Password,
                Id = x.Id,
                Login = x.Login,
                UserId = x.UserId,
                Type = (EmailType)x.Type,
                ParentId = x.ParentId,
                SmtpStatus = x.SmtpStatus,
                SmtpStatusTimestamp = x.SmtpStatusTimestamp,
                SmtpError = x.SmtpError,
                ImapSendStatus = x.ImapSendStatus,
                ImapSendStatusTimestamp = x.ImapSendStatusTimestamp,
                ImapSendError = x.ImapSendError,
                ImapSyncStatus = x.ImapSyncStatus,
                ImapSyncStatusTimestamp = x.ImapSyncStatusTimestamp,
                ImapSyncError = x.ImapSyncError,
                PopStatus = x.PopStatus,
                PopStatusTimestamp = x.PopStatusTimestamp,
                PopError = x.PopError,
                ImapAuthFailCount = x.ImapAuthFailCount,
                ImapAuthBlocked = x.ImapAuthBlocked,
                ImapAuthError = x.ImapAuthError
            };
            // With userId null the lifted comparison is false, so callers that pass nothing leave
            // AccessType at its default. GetAllByEmail and GetAllByEmails pass 0, which matches
            // only a row whose UserId is 0.
            if (userId == x.UserId)
            {
                userEmail.AccessType = AccessType.Owner;
            }
            userEmail.EmailServer = new EmailServer
            {
                CustomerId = x.CustomerId,
                ImapPort = x.ImapPort,
                ImapServer = x.ImapServer,
                PopPort = x.PopPort,
                PopServer = x.PopServer,
                SmtpPort = x.SmtpPort,
                SmtpServer = x.SmtpServer,
                SmtpConnectionType = x.SmtpConnectionType,
                PopConnectionType = x.PopConnectionType,
                ImapConnectionType = x.ImapConnectionType,
                ImapLoginType = x.ImapLoginType,
                Domains = x.Domains,
                Id = x.ServerId ?? 0,
                IntegrationType = x.IntegrationType,
                Json = x.Json,
                SmtpLoginType = x.SmtpLoginType,
                Name = x.ServerName
            };
            return userEmail;
        }

        /// <summary>
        /// An Id above 0 selects the UPDATE, and any other Id takes the INSERT path. Only an Id of
        /// exactly 0 is replaced by the scalar result, so a negative Id stays as given.
        /// </summary>
        public UserEmail Save(UserEmail email)
        {
            ArgumentNullException.ThrowIfNull(email, nameof(email));
            using (var connection = GetConnection())
            {
                // The INSERT runs only when no row has this Id yet, so the same statement does not
                // create a duplicate. Its RETURNING supplies the scalar that ExecuteScalar reads (the
                // new row's id).
                string query =
                    " INSERT INTO public.\"UserEmails\"  (\"Login\" ,\"Email\" ,\"Password\",\"UserId\",\"ImapServer\",\"ImapConnectionType\",\"ImapPort\",\"SmtpServer\",\"SmtpPort\",\"SmtpConnectionType\",\"PopServer\",\"PopPort\",\"PopConnectionType\",\"ServerId\",\"Type\",\"ParentId\",\"EmailOrigin\") " +
                        " SELECT :Login,:Email,:Password,:UserId,:ImapServer,:ImapConnectionType,:ImapPort,:SmtpServer,:SmtpPort,:SmtpConnectionType,:PopServer,:PopPort,:PopConnectionType,:ServerId,:Type,:ParentId,:EmailOrigin WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"UserEmails\" AS c " +
                        " WHERE c.\"Id\"=:Id) RETURNING \"Id\"; SELECT \"Id\" FROM public.\"UserEmails\" AS c  " +
                        " WHERE c.\"Id\"=:Id";
                // The INSERT column list has no status or auth-failure columns, so a new row gets
                // whatever the table sets for them, even though the status values are bound as
                // parameters.
                if (email.Id > 0)
                {
                    // Besides the settings and statuses, this UPDATE zeroes ImapAuthFailCount and
                    // clears ImapAuthBlocked and ImapAuthError, so saving an email lifts any block
                    // set by RegisterFailure. EmailOrigin is not in the SET list, so it keeps its
                    // inserted value. The trailing SELECT :Id gives ExecuteScalar the caller's Id
                    // back.
                    query = "UPDATE public.\"UserEmails\" " +
                            " SET \"Login\"=:Login ,\"Email\"=:Email ,\"Password\"=:Password,\"UserId\"=:UserId,\"ImapServer\"=:ImapServer," +
                            "\"ImapConnectionType\"=:ImapConnectionType, " +
                            "\"ImapPort\"=:ImapPort,\"SmtpServer\"=:SmtpServer,\"SmtpPort\"=:SmtpPort,\"SmtpConnectionType\"=:SmtpConnectionType,\"PopServer\"=:PopServer,\"PopPort\"=:PopPort,\"PopConnectionType\"=:PopConnectionType,\"ServerId\"=:ServerId,\"Type\"=:Type,\"ParentId\"=:ParentId," +
                            "\"SmtpStatus\"=:SmtpStatus,\"SmtpStatusTimestamp\"=:SmtpStatusTimestamp,\"SmtpError\"=:SmtpError," +
                            "\"ImapSendStatus\"=:ImapSendStatus,\"ImapSendStatusTimestamp\"=:ImapSendStatusTimestamp,\"ImapSendError\"=:ImapSendError," +
                            "\"ImapSyncStatus\"=:ImapSyncStatus,\"ImapSyncStatusTimestamp\"=:ImapSyncStatusTimestamp,\"ImapSyncError\"=:ImapSyncError," +
                            "\"PopStatus\"=:PopStatus,\"PopStatusTimestamp\"=:PopStatusTimestamp,\"PopError\"=:PopError," +
                            "\"ImapAuthFailCount\"=0,\"ImapAuthBlocked\"=false,\"ImapAuthError\"=NULL " +
                            "WHERE \"Id\"=:Id; SELECT :Id ";
                }

                // Without an EmailServer, the server settings and ServerId are bound as nulls. With
                // one, they are flattened into parameters, and its Id is bound as ServerId.
                object parameters = email.EmailServer == null ? new
                {
                    email.Email,
                    email.Id,
                    email.Login,
                    email.Password,
                    email.UserId,
                    SmtpServer = (string)null,
                    SmtpConnectionType = (int?)null,
                    SmtpPort = (int?)null,
                    ImapServer = (string)null,
                    ImapPort = (int?)null,
                    ImapConnectionType = (int?)null,
                    PopConnectionType = (int?)null,
                    PopPort = (int?)null,
                    PopServer = (string)null,
                    ServerId = (long?)null,
                    email.Type,
                    email.ParentId,
                    email.EmailOrigin,
                    email.SmtpStatus,
                    email.SmtpStatusTimestamp,
                    email.SmtpError,
                    email.ImapSendStatus,
                    email.ImapSendStatusTimestamp,
                    email.ImapSendError,
                    email.ImapSyncStatus,
                    email.ImapSyncStatusTimestamp,
                    email.ImapSyncError,
                    email.PopStatus,
                    email.PopStatusTimestamp,
                    email.PopError
                } : new
                {
                    email.Email,
                    email.Id,
                    email.Login,
                    email.Password,
                    email.UserId,
                    email.EmailServer.SmtpServer,
                    email.EmailServer.SmtpConnectionType,
                    email.EmailServer.SmtpPort,
                    email.EmailServer.ImapServer,
                    email.EmailServer.ImapPort,
                    email.EmailServer.ImapConnectionType,
                    email.EmailServer.PopConnectionType,
                    email.EmailServer.PopPort,
                    email.EmailServer.PopServer,
                    ServerId = email.EmailServer.Id,
                    email.Type,
                    email.ParentId,
                    email.EmailOrigin,
                    email.SmtpStatus,
                    email.SmtpStatusTimestamp,
                    email.SmtpError,
                    email.ImapSendStatus,
                    email.ImapSendStatusTimestamp,
                    email.ImapSendError,
                    email.ImapSyncStatus,
                    email.ImapSyncStatusTimestamp,
                    email.ImapSyncError,
                    email.PopStatus,
                    email.PopStatusTimestamp,
                    email.PopError
                };
                long r = connection.ExecuteScalar<long>(query, parameters);
                // On the update path r is the echoed Id, so only a new email takes the value; for
                // example, an insert returning 42 sets email.Id to 42. The same object passed in
                // is returned.
                if (email.Id == 0)
                {
                    email.Id = r;
                }
                return email;
            }
        }

        /// <summary>
        /// An Id with no row matches nothing and the statement still completes without error.
        /// </summary>
        public void Delete(long id)
        {
            using (var connection = GetConnection())
            {
                connection.Execute("DELETE FROM public.\"UserEmails\" WHERE \"Id\" = :id", new
                {
                    id
                });
            }
        }

        /// <summary>
        /// Runs the Select with no WHERE clause. No user id is passed, so no result is marked
        /// Owner.
        /// </summary>
        public List<UserEmail> GetAll()
        {
            using (var connection = GetConnection())
            {
                return connection.Query<UserEmailData>(Select)
                                 .Select(x => MapUserEmail(x))
                                 .ToList();
            }
        }

        /// <summary>
        /// QueryFirstOrDefault yields null when no row matches, and that null is returned instead
        /// of being mapped.
        /// </summary>
        public UserEmail GetById(long id, ISessionContext sessionContext = null)
        {
            using (var connection = GetConnection(sessionContext))
            {
                var d = connection.QueryFirstOrDefault<UserEmailData>(Select + " WHERE ue.\"Id\"=:id LIMIT 1", new { id });
                return d == null ? null : MapUserEmail(d);
            }
        }

        /// <summary>
        /// The filter includes userId and the same value is passed to the mapper, so a found email
        /// is always marked Owner. The email text is compared exactly as given, with no trimming or
        /// case folding.
        /// </summary>
        public UserEmail GetByEmail(string email, long userId)
        {
            using (var connection = GetConnection())
            {
                var d = connection.QueryFirstOrDefault<UserEmailData>(Select + " WHERE ue.\"Email\"=:email AND ue.\"UserId\"=:userId LIMIT 1", new { email, userId });
                return d == null ? null : MapUserEmail(d, userId);
            }
        }

        /// <summary>
        /// Matches across all users and compares the text exactly. Passing 0 to the mapper leaves
        /// AccessType unset except for rows whose UserId is 0.
        /// </summary>
        public List<UserEmail> GetAllByEmail(string email)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<UserEmailData>(Select + " WHERE \"Email\"=:email", new
                                 {
                                     email
                                 })
                                 .Select(x => MapUserEmail(x, 0))
                                 .ToList();
            }
        }

        /// <summary>
        /// Null or empty input returns an empty list without opening a connection. Distinct uses
        /// default string equality, so addresses that differ only in case are both kept, and the
        /// resulting array is bound to ANY.
        /// </summary>
        public List<UserEmail> GetAllByEmails(IReadOnlyCollection<string> emails)
        {
            if (emails == null || emails.Count == 0)
            {
                return new List<UserEmail>(0);
            }
            using (var connection = GetConnection())
            {
                var e = emails.Distinct().ToArray();
                return connection.Query<UserEmailData>(Select + " WHERE ue.\"Email\" = ANY(:emails)", new
                                 {
                                     emails = e
                                 })
                                 .Select(x => MapUserEmail(x, 0))
                                 .ToList();
            }
        }

        /// <summary>
        /// Null input returns null, while input that normalizes to nothing returns an empty list,
        /// so callers can tell the two apart. The normalized list, not the original, is bound, so a
        /// stored address matches only when it equals the normalized form.
        /// </summary>
        public List<(long Id, string Email)> GetIdsByEmails(List<string> emails)
        {
            if (emails == null)
            {
                return null;
            }
            emails = NormalizeEmails(emails);
            if (!emails.FastAny())
            {
                return new List<(long Id, string Email)>();
            }
            var parameters = new { emails };
            using (var connection = GetConnection())
            {
                return connection.Query<(long Id, string Email)>(
                        "SELECT \"Id\", \"Email\" FROM public.\"UserEmails\" WHERE \"Email\" = ANY(:emails)",
                        parameters)
                    .ToList();
            }
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null, which NormalizeEmails then skips. Other
        /// input is trimmed before ToLowerInvariantLocal is applied.
        /// </summary>
        private static string NormalizeEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return null;
            }
            return email.Trim().ToLowerInvariantLocal();
        }

        /// <summary>
        /// Keeps the first occurrence of each address in input order. The set compares
        /// OrdinalIgnoreCase, so for example ["b@x", " B@X ", null] gives a single entry, taken
        /// from "b@x", and drops the null.
        /// </summary>
        private static List<string> NormalizeEmails(List<string> emails)
        {
            if (!emails.FastAny())
            {
                return new List<string>();
            }
            var result = new List<string>(emails.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string email in emails)
            {
                string trimmed = NormalizeEmail(email);
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }
                if (seen.Add(trimmed))
                {
                    result.Add(trimmed);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the SET clause only from status groups whose Changed flag is set, so unflagged
        /// groups keep their stored values. For example, with only ImapSync and Pop flagged the
        /// text becomes update ... set the ImapSync columns, the Pop columns where Id=:Id. The
        /// auth-failure columns are never written here.
        /// </summary>
        public void UpdateConnectionStatus(UserEmailStatusHolder emailStatusHolder, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(emailStatusHolder, nameof(emailStatusHolder));
            var query = new StringBuilder("update public.\"UserEmails\"");
            // Turns true once a SET has been written; it chooses between " set " and "," for each
            // later group and decides whether any UPDATE runs.
            bool first = false;
            if (emailStatusHolder.SmtpStatusChanged)
            {
                query.Append(" set \"SmtpStatus\"=:SmtpStatus,\"SmtpStatusTimestamp\"=:SmtpStatusTimestamp,\"SmtpError\"=:SmtpError");
                first = true;
            }
            if (emailStatusHolder.ImapSendStatusChanged)
            {
                query.Append(!first ? " set " : ",");
                query.Append(
                    "\"ImapSendStatus\"=:ImapSendStatus,\"ImapSendStatusTimestamp\"=:ImapSendStatusTimestamp,\"ImapSendError\"=:ImapSendError");
                first = true;
            }
            if (emailStatusHolder.ImapSyncStatusChanged)
            {
                query.Append(!first ? " set " : ",");
                query.Append(
                    "\"ImapSyncStatus\"=:ImapSyncStatus,\"ImapSyncStatusTimestamp\"=:ImapSyncStatusTimestamp,\"ImapSyncError\"=:ImapSyncError");
                first = true;
            }
            if (emailStatusHolder.PopStatusChanged)
            {
                query.Append(!first ? " set " : ",");
                query.Append(
                    "\"PopStatus\"=:PopStatus,\"PopStatusTimestamp\"=:PopStatusTimestamp,\"PopError\"=:PopError");
                first = true;
            }
            var email = emailStatusHolder.Email;
            // With no group flagged, no statement is sent and no connection is opened.
            if (first)
            {
                query.Append(" where \"Id\"=:Id");
                // All twelve status values are passed whichever groups were chosen; the statement
                // uses only those its text names.
                var parameters = new
                {
                    email.Id,
                    email.SmtpStatus,
                    email.SmtpStatusTimestamp,
                    email.SmtpError,
                    email.ImapSendStatus,
                    email.ImapSendStatusTimestamp,
                    email.ImapSendError,
                    email.ImapSyncStatus,
                    email.ImapSyncStatusTimestamp,
                    email.ImapSyncError,
                    email.PopStatus,
                    email.PopStatusTimestamp,
                    email.PopError
                };
                using (var connection = GetConnection(sessionContext))
                {
                    connection.Execute(query.ToString(), parameters);
                }
            }
        }

        /// <summary>
        /// Increments the counter and decides the block in one UPDATE, so each failure adds exactly
        /// one to the stored count. Right-hand expressions see the row's old values, hence the +1
        /// in the comparison: with a count of 2 and maxFailures 3 the row becomes count 3, blocked
        /// true. RETURNING yields the new values. Blocked is recomputed on each call, so a later
        /// call with a larger maxFailures can set it back to false. An Id with no row gives
        /// QueryFirstOrDefault's default.
        /// </summary>
        public ImapAuthFailureResult RegisterFailure(long userEmailId, string error, int maxFailures)
        {
            const string query =
                "UPDATE public.\"UserEmails\" " +
                "SET \"ImapAuthFailCount\"=\"ImapAuthFailCount\"+1," +
                "\"ImapAuthBlocked\"=(\"ImapAuthFailCount\"+1>=:maxFailures)," +
                "\"ImapAuthError\"=:error " +
                "WHERE \"Id\"=:userEmailId " +
                "RETURNING " +
                "\"ImapAuthFailCount\" AS \"FailCount\"," +
                "\"ImapAuthBlocked\" AS \"Blocked\"";
            using (var connection = GetConnection())
            {
                // The stored error is cut to 1024 characters by Truncate before binding.
                return connection.QueryFirstOrDefault<ImapAuthFailureResult>(
                    query,
                    new
                    {
                        userEmailId,
                        maxFailures,
                        error = Truncate(error, 1024)
                    });
            }
        }

        /// <summary>
        /// The WHERE guard skips rows whose failure state is already clear, so resetting an
        /// untouched email writes no row. It clears the same three columns that the UPDATE in Save
        /// clears.
        /// </summary>
        public void Reset(long userEmailId)
        {
            const string query =
                "UPDATE public.\"UserEmails\" " +
                "SET \"ImapAuthFailCount\"=0," +
                "\"ImapAuthBlocked\"=false," +
                "\"ImapAuthError\"=NULL " +
                "WHERE \"Id\"=:userEmailId AND (\"ImapAuthFailCount\"<>0 OR " +
                "\"ImapAuthBlocked\" OR " +
                "\"ImapAuthError\" IS NOT NULL)";
            using (var connection = GetConnection())
            {
                connection.Execute(query, new
                {
                    userEmailId
                });
            }
        }

        /// <summary>
        /// Null and strings no longer than maxLength come back unchanged. Longer ones keep their
        /// first maxLength characters; for example, a 1500-character error with a limit of 1024
        /// becomes its first 1024 characters.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (value == null || value.Length <= 0 || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength);
        }
    }
}
