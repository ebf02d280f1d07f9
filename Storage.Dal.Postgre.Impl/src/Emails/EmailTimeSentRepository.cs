/*
 * Reads and writes EmailTimeSentItems rows, each holding a message's user, send time, cancellation
 * flag and type, and takes a row lock on an EmailMessages row. Every method opens its own
 * connection, bound to the session context when one is given, and disposes it when the call ends.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace Storage.Dal.Postgre.Impl.Emails
{


    public sealed class EmailTimeSentRepository : RepositoryBase, IEmailTimeSentRepository
    {
        public EmailTimeSentRepository(IConnectionProvider connectionProvider) : base(connectionProvider, Server.Dal.ConstsRepositories.StorageServerConnection)
        {

        }

        /// <summary>
        /// FOR UPDATE holds the row lock only until the transaction of the sessionContext
        /// connection ends; in autocommit mode it is released as soon as the statement completes. A
        /// missing message id locks nothing and raises no error.
        /// </summary>
        public void LockMessage(long messageId, ISessionContext sessionContext)
        {
            using (IDbConnection db = GetConnection(sessionContext))
            {
                db.Execute("select \"Id\" from public.\"EmailMessages\" where \"Id\"=@messageId for update", new { messageId });
            }
        }

        public List<EmailTimeSentItem> GetAllEmailTimeSentItems()
        {
            using (IDbConnection db = GetConnection())
            {
                // Opens a connection without a session context and returns every row, unfiltered.
                return db.Query<EmailTimeSentItem>(@"select ""MessageId"", ""UserId"", ""SendTime"", ""IsCancelled"", ""Type"" from public.""EmailTimeSentItems""").ToList();
            }
        }

        public List<EmailTimeSentItem> GetItems(IEnumerable<long> messageIds, ISessionContext sessionContext)
        {
            using (IDbConnection db = GetConnection(sessionContext))
            {
                // An empty sequence yields an empty list; a null one throws ArgumentNullException
                // from ToArray.
                return db.Query<EmailTimeSentItem>(@"select ""MessageId"", ""UserId"", ""SendTime"", ""IsCancelled"", ""Type"" from public.""EmailTimeSentItems"" where ""MessageId"" = ANY(@messageIds)", new { messageIds = messageIds.ToArray() }).ToList();
            }
        }

        public void Save(EmailTimeSentItem item, ISessionContext sessionContext = null)
        {
            using (IDbConnection db = GetConnection(sessionContext))
            {
                // Upserts on the UIDX_EmailTimeSentItems constraint; on conflict only IsCancelled
                // and SendTime are replaced, while UserId and Type keep their stored values.
                db.Execute(@"insert into public.""EmailTimeSentItems"" (""MessageId"", ""UserId"", ""SendTime"", ""IsCancelled"", ""Type"") values (@MessageId, @UserId, @SendTime, @IsCancelled, @Type) on conflict on constraint ""UIDX_EmailTimeSentItems"" do update set ""IsCancelled"" = EXCLUDED.""IsCancelled"", ""SendTime"" = EXCLUDED.""SendTime""", item);
            }
        }

        public void Delete(long messageId, ISessionContext sessionContext = null)
        {
            using (IDbConnection db = GetConnection(sessionContext))
            {
                db.Execute(@"delete from public.""EmailTimeSentItems"" where ""MessageId""=@messageId", new { messageId });
            }
        }

        public void Delete(IEnumerable<long> messageIds, ISessionContext sessionContext)
        {
            using (IDbConnection db = GetConnection(sessionContext))
            {
                // An empty sequence deletes nothing.
                db.Execute(@"delete from public.""EmailTimeSentItems"" where ""MessageId"" = ANY(@messageIds)", new { messageIds = messageIds.ToArray() });
            }
        }
    }


}
