/*
 * Reads and writes chat membership rows in the ChatMembers table through Dapper, taking a
 * connection from the base class's GetConnection for each call (once per group in UpdateRole). The
 * insert path skips any group and jid pair that already has a row, while SaveWithUpdate falls back
 * to updating that row. Lookups share one SELECT joined to Users, so a member whose UserId has no
 * matching user row is never returned. List filters are sent as a ListOfStrings table-valued
 * parameter. IsMember and IsAdmin go through the single-member Get, and the single-jid Get goes
 * through the jid-list Get.
 */
using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Dal.Impl.Chats
{
    /// <summary>
    /// The base constructor binds every connection to the one named by StorageServerConnection; the
    /// only field here is the static query text, so instances carry no state between calls.
    /// </summary>
    public class ChatMemberRepository : RepositoryBase, IChatMemberRepository
    {
        public ChatMemberRepository() : base(Server.Dal.ConstsRepositories.StorageServerConnection)
        {

        }

        /// <summary>
        /// Adds each member only when no row with the same GroupUid and Jid exists, leaving
        /// existing rows untouched. Items run as separate statements with no shared transaction, so
        /// a failure partway leaves earlier items saved; an empty list just opens and closes a
        /// connection.
        /// </summary>
        public void Save(List<ChatMember> items)
        {
            var queryCheckExist = @"INSERT INTO [dbo].[ChatMembers]
				   ([GroupUid]
				   ,[Jid]
				   ,[UntilDate]
				   ,[CanSendMessages]
				   ,[CanSendNotification]
				   ,[UserId]
				   ,[Roles]
				   ,[State]
				   ,[IsAdmin])
			 SELECT 
				   @GroupUid
				   ,@Jid
				   ,@UntilDate
				   ,@CanSendMessages
				   ,@CanSendNotification
				   ,@UserId
					,@Roles
					,@State
				   ,@IsAdmin
                   WHERE Not EXISTS(SELECT TOP 1 1 FROM [dbo].[ChatMembers] c with(nolock) where c.[GroupUid]=@GroupUid AND c.[Jid]=@Jid)";
            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    // Only the nine columns named in the INSERT are written; Id and IsEnabled are
                    // passed in the object, but the SQL never reads them.
                    conn.Execute(queryCheckExist, new { item.GroupUid, item.Jid, item.Id, item.CanSendNotification,
                        item.CanSendMessages, item.IsEnabled, item.UserId, item.UntilDate, item.IsAdmin, item.Roles, item.State},
                        commandTimeout: 300, commandType: CommandType.Text);
                }
            }
        }

        /// <summary>
        /// Создает или обновляет членства указанного чата
        /// </summary>
        /// <param name="items"></param>
        public void SaveWithUpdate(List<ChatMember> items)
        {
            // The OUTPUT clause fills @Inserted only when the conditional INSERT actually adds a
            // row. If it stays empty, the pair already existed, and the UPDATE overwrites
            // UntilDate, the two send flags, Roles, State and IsAdmin. UserId is written on insert
            // only. Example: saving group g1 with jid a twice inserts on the first call, and on
            // the second finds @Inserted empty and updates the row.
            var queryString = @"DECLARE @Inserted  TABLE ([GroupUid] NVARCHAR(255),[Jid] VARCHAR(255))

                INSERT INTO [dbo].[ChatMembers]
				   ([GroupUid],[Jid],[UntilDate],[CanSendMessages],[CanSendNotification],[UserId],[Roles],[State],[IsAdmin])

             OUTPUT [INSERTED].[GroupUid], [INSERTED].[Jid] INTO @Inserted
			 SELECT @GroupUid, @Jid, @UntilDate, @CanSendMessages, @CanSendNotification, @UserId, @Roles, @State, @IsAdmin
             WHERE NOT EXISTS(SELECT TOP 1 1 
                              FROM [dbo].[ChatMembers] c with(nolock) 
                              where c.[GroupUid]=@GroupUid 
                                AND c.[Jid]=@Jid)

			IF NOT EXISTS(SELECT * FROM @inserted)
				UPDATE  [dbo].[ChatMembers] 
                   SET  [UntilDate] = @UntilDate, 
						[CanSendMessages]= @CanSendMessages,
						[CanSendNotification]=@CanSendNotification,
						[Roles]=@Roles,
						[State]=@State,
						[IsAdmin]=@IsAdmin 
               WHERE [GroupUid]=@GroupUid  AND [Jid]=@Jid";

            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    // Each item costs one round trip on the same open connection.
                    conn.Execute(queryString, new
                    {
                        item.GroupUid,
                        item.Jid,
                        item.Id,
                        item.CanSendNotification,
                        item.CanSendMessages,
                        item.IsEnabled,
                        item.UserId,
                        item.UntilDate,
                        item.IsAdmin,
                        item.Roles,
                        item.State
                    },
                    commandTimeout: 300, commandType: CommandType.Text);
                }
            }
        }

        /// <summary>
        /// Продлить контакту срок действия участия
        /// </summary>
        /// <param name="groupUid"></param>
        /// <param name="jids"></param>
        /// <param name="untilDate"></param>
        public void SetUntilDate(string groupUid, IEnumerable<string> jids, DateTime untilDate)
        {
            // Null and empty jids are dropped and duplicates removed before the table is built.
            // Unlike the jid lookups below, these values are not passed through NormalizeJid, so
            // they must already match the stored Jid text.
            var keysString = jids.Where(x => !String.IsNullOrEmpty(x));
            var keysTable = (from c in keysString.Distinct()
                             select new { Id = c }).ToDataTable();

            // The anonymous property name Id becomes the DataTable column read by SELECT [Id]
            // inside the query.
            var parameters = keysTable.AsTableValuedParameter("[dbo].[ListOfStrings]");
            var query = @" 
				UPDATE [dbo].[ChatMembers]  SET [UntilDate] = @UntilDate
				WHERE [GroupUid] = @GroupUid 
                  AND [Jid] IN (SELECT [Id] FROM @TableIds)
				";
            using (var connection = GetConnection())
            {
                connection.Execute(query, new { groupUid, TableIds = parameters, untilDate }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Wraps the single group in an array; a null or empty groupUid is filtered out, so the
        /// table parameter is empty and no group matches.
        /// </summary>
        public EnumerablePaging<ChatMember> Get(string groupUid, QueryPaging paging = null)
        {
            return Get(new[] { groupUid }, paging);
        }

        /// <summary>
        /// Groups are filtered and de-duplicated as in SetUntilDate. The field list and the
        /// FROM/WHERE/ORDER BY text are kept apart so SqlHelper.ExecPaging can place the fields
        /// into the {0} slot and apply paging around the ordering by user name.
        /// </summary>
        public EnumerablePaging<ChatMember> Get(IEnumerable<string> groupUid, QueryPaging paging = null)
        {
            var keysString = groupUid.Where(x => !String.IsNullOrEmpty(x));
            var keysTable = (from c in keysString.Distinct()
                             select new { Id = c }).ToDataTable();

            var parameters = keysTable.AsTableValuedParameter("[dbo].[ListOfStrings]");

            // Unlike SelectQuery, this list also returns the user's Type.
            var selectFields = @" cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Jid]
						  ,cm.[Joined]
						  ,cm.[UntilDate]
						  ,cm.[IsEnabled]
						  ,cm.[IsAdmin]
						  ,cm.[CanSendMessages]
						  ,cm.[CanSendNotification]
						  ,cm.[UserId]
						  ,cm.[Roles]
						  ,cm.[State]
						  ,cu.[Name] as Name
						  ,cu.[Login] as Login
						  ,cu.[ContactId] as ContactId
                          ,cu.[Type]";
            var selectTables = @"SELECT {0} FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu with(nolock)  ON cu.Id=cm.UserId
						WHERE cm.[GroupUid] IN (SELECT [Id] FROM @TableIds) 
						ORDER BY cu.[Name] ";
            using (IDbConnection db = GetConnection())
            {
                return SqlHelper.ExecPaging<ChatMember>(paging, selectFields, selectTables, db, new { TableIds = parameters });
            }
        }

        /// <summary>
        /// True when a row exists for this group and user and that user has a Users row, because of
        /// the inner join in Get.
        /// </summary>
        public bool IsMember(string groupUid, long userId)
        {
            return Get(groupUid, userId) != null;
        }

        public bool IsAdmin(string groupUid, long userId)
        {
            var member = Get(groupUid, userId);
            // A missing member counts as not an admin rather than raising an error.
            return member != null && member.IsAdmin;
        }

        #region Common methods
        /// <summary>
        /// Shared head for the lookups below, which append their own WHERE. The inner join hides
        /// memberships whose UserId has no Users row, while the updates and deletes still act on
        /// such rows.
        /// </summary>
        private static string SelectQuery = @"SELECT cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Jid]
						  ,cm.[Joined]
						  ,cm.[UntilDate]
						  ,cm.[IsEnabled]
						  ,cm.[IsAdmin]
						  ,cm.[CanSendMessages]
						  ,cm.[CanSendNotification]
						  ,cm.[UserId]
						  ,cm.[Roles]
						  ,cm.[State]
						  ,cu.[Name] as Name
						  ,cu.[Login] as Login
						  ,cu.[ContactId] as ContactId
						FROM [dbo].[ChatMembers] cm with(nolock) 
						INNER JOIN [dbo].[Users] cu with(nolock)  ON cu.Id=cm.UserId";

        public ChatMember Get(string groupUid, long userId)
        {
            var query = SelectQuery + @"
						WHERE cm.[GroupUid]=@groupUid and cm.UserId=@userId";

            using IDbConnection db = GetConnection();
            // No ORDER BY is used, so if several rows share the group and user, which one
            // FirstOrDefault returns is not fixed.
            return db.Query<ChatMember>(query, new { groupUid, userId },
                commandTimeout: 300, commandType: CommandType.Text).FirstOrDefault();
        }

        public IEnumerable<ChatMember> Get(string groupUid, List<string> jids)
        {
            // Each jid is normalized before matching, but nulls are not filtered out and
            // duplicates are not removed here.
            var jidsTable = (jids.Select(x=> new{ Id = x.NormalizeJid()})).ToDataTable();
            var JidsParam = jidsTable.AsTableValuedParameter("[dbo].[ListOfStrings]");

            var query = SelectQuery + @"
						WHERE cm.[GroupUid]=@groupUid and cm.[Jid] in(SELECT [Id] FROM @TableIds) ";

            using IDbConnection db = GetConnection();
            // Dapper buffers Query results by default, so the rows are read before the using
            // declaration disposes the connection on return.
            return db.Query<ChatMember>(query, new { groupUid, TableIds = JidsParam },
                commandTimeout: 300, commandType: CommandType.Text);
        }

        public ChatMember Get(string groupUid, string jid)
        {
            // Goes through the list overload, so the jid is normalized the same way.
            return Get(groupUid, new List<string>() { jid }).FirstOrDefault();
        }

        public void DeleteMember(string groupUid, long userId)
        {
            // Removes every row of this user in the group, whatever its Jid.
            var query = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and UserId=@userId";

            using (var connection = GetConnection())
            {
                connection.Execute(query, new { groupUid, userId }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public void DeleteMember(string groupUid, IEnumerable<string> membersJid)
        {
            var keysString = membersJid.Where(x => !String.IsNullOrEmpty(x));
            // Empty jids are skipped; duplicates stay, which the IN match tolerates. These jids
            // are not normalized.
            var keysTable = (from c in keysString select new { Id = c }).ToDataTable();

            var queryString = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and [Jid] IN (SELECT Id FROM @keysTable) ";

            using (var connection = GetConnection())
            {
                connection.Execute(queryString, new { groupUid, keysTable = keysTable.AsTableValuedParameter("[dbo].[ListOfStrings]") }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Removes the whole membership of a group in one statement.
        /// </summary>
        public void Delete(string groupUid)
        {
            var query = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid";

            using (var connection = GetConnection())
            {
                connection.Execute(query, new { groupUid }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        public void DeleteMember(string groupUid, string jid)
        {
            var queryString = @"DELETE FROM [dbo].[ChatMembers]  WHERE [GroupUid]=@groupUid and [Jid]=@jid";

            using (var connection = GetConnection())
            {
                // Normalizes the jid the same way as the jid lookups before deleting.
                connection.Execute(queryString, new { groupUid, jid = jid.NormalizeJid() }, commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Returns the jid's rows across all groups; the jid is compared as given, without
        /// normalization.
        /// </summary>
        public IEnumerable<ChatMember> GetByJid(string userJid)
        {
            var query = SelectQuery + @"
						WHERE cm.[Jid]=@userJid";

            using IDbConnection db = GetConnection();
            return db.Query<ChatMember>(query, new { userJid },
                commandTimeout: 300, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns every membership of the user across groups.
        /// </summary>
        public IEnumerable<ChatMember> GetById(long userId)
        {
            var query = SelectQuery + @"
						WHERE cm.[UserId]=@userId";

            using IDbConnection db = GetConnection();
            return db.Query<ChatMember>(query, new { userId },
                commandTimeout: 300, commandType: CommandType.Text);
        }

        /// <summary>
        /// Ихмненяет доступ участника
        /// </summary>
        /// <param name="items"></param>
        public void UpdateRole(List<ChatMemberRole> items)
        {
            // Groups the requests by group and admin flag, so each distinct pair runs one UPDATE
            // over its list of jids. Example: (g1, a, true), (g1, b, true) and (g1, c, false) give
            // two statements, one setting g1's a and b to admin and one clearing it for c.
            var groups = items.GroupBy(x => new { x.GroupUid, x.IsAdmin }).Select(x => new { attr = x.Key, jids = x.Select(c => c.MembersJid) });

            var queryString = @"UPDATE cm SET [isAdmin]=@isAdmin
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE  [GroupUid] = @groupUid AND cm.[Jid] IN (SELECT Id FROM @keysTable )";

            foreach (var group in groups)
            {
                var keysString = group.jids.Where(x => !String.IsNullOrEmpty(x));
                var keysTable = (from c in keysString select new { Id = c }).ToDataTable();

                // The using declaration sits inside the loop body, so each group opens and
                // disposes its own connection.
                using var connection = GetConnection();
                connection.Query(queryString,
                                    new { keysTable = keysTable.AsTableValuedParameter("[dbo].[ListOfStrings]"), group.attr.GroupUid, group.attr.IsAdmin },
                                    commandTimeout: 300, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Изменяет состояние контакта
        /// </summary>
        /// <param name="member"></param>
        /// <param name="state"></param>
        public void UpdateState(ChatMember member, ChatMemberStates state)
        {
            var queryString = @"UPDATE cm SET [State]=@State
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE  [GroupUid] = @GroupUid AND cm.[Jid] =@Jid ";

            using var connection = GetConnection();
            // The enum is sent as its integer value, which is what the State column holds.
            connection.Execute(queryString, new { member.GroupUid, member.Jid, State = (int)state },
                commandTimeout: 300, commandType: CommandType.Text);
        }

        /// <summary>
        /// Обновляет индивидуальные настройки контакта по чату
        /// </summary>
        /// <param name="request"></param>
        public void UpdateProfile(ChatMemberUpdateProfile request)
        {
            // ISNULL keeps the current column value when a request field is null, so a caller can
            // change one flag alone. Example: CanSendMessages false with CanSendNotification null
            // changes only CanSendMessages. The row is matched by UserJid as given, without
            // normalization.
            var queryString = @"UPDATE cm SET [CanSendMessages]= ISNULL(@CanSendMessages,[CanSendMessages]),
                                        [CanSendNotification]= ISNULL(@CanSendNotification, [CanSendNotification])
						FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
						WHERE [GroupUid] = @GroupUid AND cm.[Jid] = @Jid";

            using var connection = GetConnection();
            connection.Query<ChatMember>(queryString, new
            {
                request.CanSendMessages,
                request.CanSendNotification,
                Jid = request.UserJid,
                request.GroupUid
            },
            commandTimeout: 300, commandType: CommandType.Text);
        }
        #endregion
    }
}
