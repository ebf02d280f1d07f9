/*
 * Stores and reads e-mail revoke data in PostgreSQL through Dapper: revoke requests keyed by
 * message id and recipient e-mail, per-recipient revoke results, and unsent messages that match a
 * message id within given folders. Each public method first normalizes its keys with the private
 * helpers at the end of the class. Ids are trimmed, and e-mails are trimmed and passed through
 * ToLowerInvariantLocal. When a required key ends up blank, the method returns false, returns an
 * empty list or does nothing, and sends no query. Each call opens its own connection and disposes
 * it before returning. Results that have a user e-mail id and results that lack one go through
 * separate upserts, because each kind has its own conflict key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailMessageRevokeRepository : RepositoryBase, IEmailMessageRevokeRepository
    {
        /// <summary>
        /// The provider and the StorageServerConnection name are handed to the base class, and
        /// GetConnection builds every connection from them.
        /// </summary>
        public EmailMessageRevokeRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns true only when a stored request matches both the trimmed message id and the
        /// normalized e-mail, so callers must pass the same pair that SaveRevokeRequest stored.
        /// </summary>
        public bool IsRevokeRequest(string messageId, string email)
        {
            messageId = NormalizeValue(messageId);
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            var prms = new
            {
                messageId,
                email
            };

            // EXISTS always yields exactly one boolean row, so ExecuteScalar gets false rather
            // than an empty result when nothing matches.
            const string sql = @"
SELECT EXISTS (
    SELECT 1 
    FROM public.""RevokeEmailMessageRequests"" 
    WHERE ""MessageId"" = :messageId AND ""Email"" = :email);";

            using (var cn = GetConnection())
            {
                return cn.ExecuteScalar<bool>(sql, prms);
            }
        }

        /// <summary>
        /// Finds the message rows with this message id in the given folders that can still be
        /// revoked.
        /// </summary>
        public List<(long folderId, long emailMessageId)> GetMessagesForRevoke(string messageId, List<long> folderIds)
        {
            messageId = NormalizeValue(messageId);

            if (string.IsNullOrWhiteSpace(messageId)
                || !folderIds.FastAny())
            {
                return new List<(long, long)>();
            }

            var prms = new
            {
                messageId,
                folderIds
            };

            // The WasSent = FALSE filter excludes messages already marked as sent. The whole
            // folder id list is one parameter, and FolderId is matched against any of its
            // elements.
            const string sql = @"
SELECT ""FolderId"" AS ""FolderId"", ""Id"" AS ""EmailMessageId"" FROM public.""EmailMessages"" WHERE ""MessageId"" = :messageId AND ""FolderId"" = ANY(:folderIds) AND ""WasSent"" = FALSE ";

            using (var cn = GetConnection())
            {
                // The tuple is filled by column position, so the SELECT order (FolderId, then Id)
                // must match (folderId, emailMessageId).
                return cn.Query<(long, long)>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Returns all stored results for one message, both rows linked to a user e-mail id and
        /// external rows without one.
        /// </summary>
        public List<RevokeEmailMessageResultInfo> GetRevokeResults(string messageId)
        {
            messageId = NormalizeValue(messageId);

            if (string.IsNullOrWhiteSpace(messageId))
            {
                return new List<RevokeEmailMessageResultInfo>();
            }

            var prms = new
            {
                messageId
            };

            const string sql = @"
SELECT ""MessageId"", ""Email"", ""UserEmailId"", ""Result"", ""FailureReason"", ""Timestamp"" FROM public.""RevokeEmailMessageResults"" WHERE ""MessageId""=:messageId";

            using (var cn = GetConnection())
            {
                return cn.Query<RevokeEmailMessageResultInfo>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Batch form of the single-id lookup. A null list, or a list whose entries are all blank
        /// after normalization, returns an empty list without a query.
        /// </summary>
        public List<RevokeEmailMessageResultInfo> GetRevokeResults(List<string> messageIds)
        {
            if (messageIds == null)
            {
                return new List<RevokeEmailMessageResultInfo>(0);
            }

            // Trims the ids and removes repeats before they are bound as one array parameter.
            messageIds = NormalizeValues(messageIds);

            if (messageIds.Count == 0)
            {
                return new List<RevokeEmailMessageResultInfo>(0);
            }

            var prms = new
            {
                messageIds
            };

            const string sql = @"
SELECT ""MessageId"", ""Email"", ""UserEmailId"", ""Result"", ""FailureReason"", ""Timestamp"" FROM public.""RevokeEmailMessageResults"" WHERE ""MessageId"" = ANY(:messageIds)";

            using (var cn = GetConnection())
            {
                return cn.Query<RevokeEmailMessageResultInfo>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Finalized here means any result other than Pending. For example, a recipient with only a
        /// Pending row yields an empty list, and a row with any other Result is returned.
        /// </summary>
        public List<RevokeEmailMessageResultInfo> GetFinalizedResults(string messageId, string email)
        {
            messageId = NormalizeValue(messageId);
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
            {
                return new List<RevokeEmailMessageResultInfo>();
            }

            var prms = new
            {
                messageId,
                email,
                pendingResult = (int)RevokeEmailMessageResult.Pending
            };

            const string sql = @"
SELECT ""MessageId"", ""Email"", ""UserEmailId"", ""Result"", ""FailureReason"", ""Timestamp"" FROM public.""RevokeEmailMessageResults"" WHERE ""MessageId"" = :messageId AND ""Email"" = :email AND ""Result"" <> :pendingResult";

            using (var cn = GetConnection())
            {
                return cn.Query<RevokeEmailMessageResultInfo>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Upserts a batch of results. Null entries, and entries whose message id or e-mail is
        /// blank after normalization, are skipped without an error.
        /// </summary>
        public void SaveRevokeResults(List<RevokeEmailMessageResultInfo> results)
        {
            if (results == null || !results.FastAny())
            {
                return;
            }

            var userResults = new List<RevokeResultSaveModel>(results.Count);
            var externalResults = new List<RevokeResultSaveModel>(results.Count);

            foreach (var item in results)
            {
                if (item == null)
                {
                    continue;
                }

                var messageId = NormalizeValue(item.MessageId);
                var email = NormalizeEmail(item.Email);

                if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
                {
                    continue;
                }

                var prms = new RevokeResultSaveModel
                {
                    MessageId = messageId,
                    Email = email,
                    UserEmailId = item.UserEmailId,
                    Result = (int)item.Result,
                    FailureReason = (int)item.FailureReason
                };

                // Rows with a user e-mail id and rows without one need different conflict keys, so
                // they are collected into two lists that go to two statements.
                if (prms.UserEmailId.HasValue)
                {
                    userResults.Add(prms);
                }
                else
                {
                    externalResults.Add(prms);
                }
            }

            if (userResults.Count == 0 && externalResults.Count == 0)
            {
                return;
            }

            // The conflict target with its WHERE clause selects the unique key on (MessageId,
            // UserEmailId) among rows that have a user e-mail id. When the same user is written
            // again, Email, Result and FailureReason are overwritten and Timestamp is reset to the
            // current UTC time.
            const string userSql = @"
INSERT INTO public.""RevokeEmailMessageResults"" (""MessageId"", ""Email"", ""UserEmailId"", ""Result"", ""FailureReason"") VALUES (:MessageId, :Email, :UserEmailId, :Result, :FailureReason) ON CONFLICT (""MessageId"", ""UserEmailId"") WHERE ""UserEmailId"" IS NOT NULL DO UPDATE SET ""Email"" = EXCLUDED.""Email"", ""Result"" = EXCLUDED.""Result"", ""FailureReason"" = EXCLUDED.""FailureReason"", ""Timestamp"" = timezone('utc'::text, now());";

            // External rows are keyed by (MessageId, Email) among rows whose UserEmailId is NULL.
            // Email is part of that key, so it is not updated. UserEmailId is written as a literal
            // NULL.
            const string externalSql = @"
INSERT INTO public.""RevokeEmailMessageResults"" (""MessageId"", ""Email"", ""UserEmailId"", ""Result"", ""FailureReason"") VALUES (:MessageId, :Email, NULL, :Result, :FailureReason) ON CONFLICT (""MessageId"", ""Email"") WHERE ""UserEmailId"" IS NULL DO UPDATE SET ""Result"" = EXCLUDED.""Result"", ""FailureReason"" = EXCLUDED.""FailureReason"", ""Timestamp"" = timezone('utc'::text, now());";

            using (var cn = GetConnection())
            {
                if (userResults.Count > 0)
                {
                    // Given a list, Dapper runs the statement once for each element, binding that
                    // element's properties by name.
                    cn.Execute(userSql, userResults);
                }

                if (externalResults.Count > 0)
                {
                    cn.Execute(externalSql, externalResults);
                }
            }
        }

        public void SaveRevokeRequest(string messageId, string email)
        {
            messageId = NormalizeValue(messageId);
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            var prms = new
            {
                messageId,
                email
            };

            // A repeated request for the same pair is ignored, so the first stored row and its
            // Timestamp remain.
            const string sql = @"INSERT INTO public.""RevokeEmailMessageRequests"" (""MessageId"", ""Email"") VALUES (:messageId, :email) ON CONFLICT (""MessageId"", ""Email"") DO NOTHING;";

            using (var cn = GetConnection())
            {
                cn.Execute(sql, prms);
            }
        }

        /// <summary>
        /// Removes the request for one normalized pair. Stored results for that pair are left in
        /// place.
        /// </summary>
        public void DeleteRevokeRequest(string messageId, string email)
        {
            messageId = NormalizeValue(messageId);
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            var prms = new
            {
                messageId,
                email
            };

            const string sql = @"DELETE FROM public.""RevokeEmailMessageRequests"" WHERE ""MessageId"" = :messageId AND ""Email"" = :email";

            using (var cn = GetConnection())
            {
                cn.Execute(sql, prms);
            }
        }

        public void DeleteExternalRevokeResult(string messageId, string email)
        {
            messageId = NormalizeValue(messageId);
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            var prms = new
            {
                messageId,
                email
            };

            // Removes only the external result, the row with no user e-mail id. Results linked to
            // a user e-mail id for the same message and address remain.
            const string sql = @"DELETE FROM public.""RevokeEmailMessageResults"" WHERE ""MessageId"" = :messageId AND ""Email"" = :email AND ""UserEmailId"" IS NULL";

            using (var cn = GetConnection())
            {
                cn.Execute(sql, prms);
            }
        }

        /// <summary>
        /// The cut-off is inclusive, so a request stamped exactly at olderThanUtc counts as
        /// expired. This method applies no normalization.
        /// </summary>
        public List<RevokeEmailMessageRequestInfo> GetExpiredRevokeRequests(DateTime olderThanUtc)
        {
            var prms = new
            {
                olderThanUtc
            };

            const string sql = @"SELECT ""MessageId"", ""Email"", ""Timestamp"" FROM public.""RevokeEmailMessageRequests"" WHERE ""Timestamp"" <= :olderThanUtc";

            using (var cn = GetConnection())
            {
                return cn.Query<RevokeEmailMessageRequestInfo>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Lists every request stored for one normalized e-mail, whatever the message id.
        /// </summary>
        public List<RevokeEmailMessageRequestInfo> GetRevokeRequests(string email)
        {
            email = NormalizeEmail(email);

            if (string.IsNullOrWhiteSpace(email))
            {
                return new List<RevokeEmailMessageRequestInfo>();
            }

            var prms = new
            {
                email
            };

            const string sql = @"SELECT ""MessageId"", ""Email"", ""Timestamp"" FROM public.""RevokeEmailMessageRequests"" WHERE ""Email"" = :email";

            using (var cn = GetConnection())
            {
                return cn.Query<RevokeEmailMessageRequestInfo>(sql, prms).ToList();
            }
        }

        /// <summary>
        /// Maps null, empty and whitespace-only input to null, so callers can test blankness with
        /// one check. Any other input is trimmed.
        /// </summary>
        private static string NormalizeValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Same blank rule as NormalizeValue. The extra step makes e-mails compare in the same form
        /// they were stored in.
        /// </summary>
        private static string NormalizeEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email) ? null : email.Trim().ToLowerInvariantLocal();
        }

        /// <summary>
        /// Keeps the first occurrence of each value and drops blanks. Repeats are detected ignoring
        /// case, so [" A1 ", "a1", null, ""] becomes ["A1"].
        /// </summary>
        private static List<string> NormalizeValues(List<string> values)
        {
            if (!values.FastAny())
            {
                return new List<string>();
            }

            var result = new List<string>(values.Count);
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var v in values)
            {
                var valueNormalized = NormalizeValue(v);
                if (string.IsNullOrWhiteSpace(valueNormalized))
                {
                    continue;
                }

                if (unique.Add(valueNormalized))
                {
                    result.Add(valueNormalized);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Parameter object for the result upserts. Its property names match the :MessageId, :Email,
    /// :UserEmailId, :Result and :FailureReason placeholders, and it holds Result and FailureReason
    /// as ints.
    /// </summary>
    internal sealed class RevokeResultSaveModel
    {
        public string MessageId { get; set; }
        public string Email { get; set; }
        public long? UserEmailId { get; init; }
        public int Result { get; set; }
        public int FailureReason { get; set; }
    }
}
