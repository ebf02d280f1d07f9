/*
 * Reads and writes chat room rows in the Chats table through Dapper. Most reads join each room to
 * its owner's Users and Contacts rows, so results carry the owner's Jid as OwnerJid. Saving either
 * inserts a new room, which is skipped when its GroupUid already exists, or updates one by Id, and
 * then passes the room's members to the member repository. Invite links are made under one
 * instance lock, and each candidate is checked with GetByLink until an unused one is found. Lists
 * of uids or jids are sent as table-valued parameters of type ListOfStrings.
 */
using System.Collections;
using System.Data;
using Dapper;
using static Dapper.SqlMapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Chats
{
    /// <inheritdoc cref="IChatRoomRepository" />
    public sealed class ChatRoomRepository : RepositoryBase, IChatRoomRepository
    {
        /// <summary>
        /// Takes the member-side work: saving members, deleting them by group uid and checking
        /// membership.
        /// </summary>
        private readonly IChatMemberRepository _chatMemberRepository;
        /// <summary>
        /// Guards the sequence of generating a link, checking it is unused and writing it. It is an
        /// instance field, so only calls on the same repository instance are serialized.
        /// </summary>
        private readonly object _obj = new();

        /// <summary>
        /// Shared column list and joins, starting after SELECT, so callers prepend SELECT or SELECT
        /// TOP 1 and append a WHERE clause. Because the joins are inner joins, a room whose owner
        /// has no Users or Contacts row is never returned.
        /// </summary>
        private static string selectQuery = @"cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Type]
						  ,cm.[Title]
						  ,cm.[Description]
						  ,cm.[Photo]
						  ,cm.[InviteLink]
						  ,cm.[PinnedMessage]
						  ,cm.[OwnerId]
						  ,cm.[Created]
						  ,cm.[Password]
						  ,cm.[LastActivityDate]
						  ,c.[Jid] as OwnerJid
						  ,cm.[Json]
						  ,cm.[ChatSetting]
						FROM [dbo].[Chats]  cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.[Id]=cm.[OwnerId]
						INNER JOIN [dbo].[Contacts] c WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]";

        /// <summary>
        /// The four call-like room types, written as their enum names through ToString.
        /// </summary>
        private readonly List<string> _callTypes = new()
        {
            ChatRoomInfoTypesEnum.Call.ToString(), 
            ChatRoomInfoTypesEnum.GroupCall.ToString(), 
            ChatRoomInfoTypesEnum.VideoCall.ToString(),
            ChatRoomInfoTypesEnum.VideoGroupCall.ToString()
        };

        public ChatRoomRepository(IChatMemberRepository chatMemberRepository)
            : base(ConstsRepositories.StorageServerConnection)
        {
            _chatMemberRepository = chatMemberRepository;
        }

        /// <summary>
        /// When no invite link is set, a fresh one is chosen and the room is saved while the lock
        /// is held. Another Save or GenerateLink on this instance therefore cannot claim the same
        /// link between the uniqueness check and the write. A link the caller supplies is saved as
        /// given, without checking it.
        /// </summary>
        public void Save(ChatRoomInfo item)
        {
            if (string.IsNullOrEmpty(item.InviteLink))
            {
                lock (_obj)
                {
                    item.InviteLink = NewShortGuid();
                    SaveInternal(item);
                }
            }
            else
            {
                SaveInternal(item);
            }
        }

        /// <summary>
        /// Replaces the link on every row with this GroupUid and returns it. If no row matches, the
        /// new link is still returned but nothing is stored.
        /// </summary>
        public string GenerateLink(string groupUid)
        {
            lock (_obj)
            {
                string guid = NewShortGuid();

                UpdateLinkInternal(groupUid, guid);

                return guid;
            }
        }

        private void UpdateLinkInternal(string groupUid, string inviteLink)
        {
            using var conn = GetConnection();

            const string sqlInsert =
                @"UPDATE  [dbo].[Chats]  SET [InviteLink] =@InviteLink
						WHERE [GroupUid] = @GroupUid";


            conn.Execute(sqlInsert, new
            {
                groupUid,
                inviteLink
            }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns null for a null or empty link without querying. The case-sensitive collation
        /// makes "aB" and "ab" different links, so the check in NewShortGuid also treats them as
        /// distinct.
        /// </summary>
        public ChatRoomInfo GetByLink(string inviteLink)
        {
            if (string.IsNullOrEmpty(inviteLink))
                return null;

            using var conn = GetConnection();

            string sqlInsert =
                $@"SELECT TOP 1 {selectQuery}
						WHERE cm.[InviteLink] COLLATE Cyrillic_General_CS_AS = @InviteLink  ";

            var item = conn.Query<ChatRoomInfo>(sqlInsert, new
            {
                InviteLink = inviteLink
            }, commandType: CommandType.Text).FirstOrDefault();

            return item;
        }

        /// <summary>
        /// Each pass costs one lookup query. The loop ends only on a non-empty value that no room
        /// uses yet. Callers run it inside the lock so that the check and the following write stay
        /// together.
        /// </summary>
        private string NewShortGuid()
        {
            string newGuid;
            do
            {
                newGuid = Guid.NewGuid().ToShortGuid();
            } while (string.IsNullOrEmpty(newGuid) || GetByLink(newGuid) != null);

            return newGuid;
        }

        /// <summary>
        /// An Id above zero selects an UPDATE by Id, which leaves GroupUid and OwnerId unchanged.
        /// Otherwise the INSERT ... SELECT ... WHERE NOT EXISTS form makes saving an already
        /// existing GroupUid insert nothing, with no error. Id, Created and LastActivityDate are
        /// not written by the insert.
        /// </summary>
        private void SaveInternal(ChatRoomInfo item)
        {
            string sqlInsert =
                @"INSERT INTO [dbo].[Chats]
           ([GroupUid]
           ,[Type]
           ,[Title]
           ,[Description]
           ,[Photo]
           ,[InviteLink]
           ,[PinnedMessage]
           ,[OwnerId]           
           ,[Password]
		   ,[Json]
		   ,[ChatSetting])
     SELECT 
           @GroupUid
           ,@Type
           ,@Title
           ,@Description
           ,@Photo
           ,@InviteLink
           ,@PinnedMessage
           ,@OwnerId           
           ,@Password
		   ,@Json
           ,@ChatSetting
				  WHERE Not EXISTS(SELECT TOP 1 1 FROM [dbo].[Chats] c with(nolock) where c.[GroupUid]=@GroupUid)";
            if (item.Id > 0)
                sqlInsert =
                    @"UPDATE [dbo].[Chats] SET [Type]=@Type,[Title]=@Title,[Description]=@Description,[Photo]=@Photo,[InviteLink]=@InviteLink,[PinnedMessage]=@PinnedMessage,[Password]=@Password,[Json]=@Json,[ChatSetting]=@ChatSetting
				  WHERE [Id]=@Id";

            using var conn = GetConnection();
            // Type is stored as the enum's name string. Each statement uses only the parameters it
            // names, and the timeout is 300 seconds.
            conn.Execute(sqlInsert,
                new
                {
                    GroupUid = item.GroupUid, Type = item.Type.ToString(), Id = item.Id,
                    Description = item.Description, Title = item.Title,
                    IsEnabled = item.IsEnabled, OwnerId = item.OwnerId, Password = item.Password,
                    Photo = item.Photo,
                    PinnedMessage = item.PinnedMessage, InviteLink = item.InviteLink, Json = item.Json,
                    ChatSetting = item.ChatSetting
                }, commandType: CommandType.Text, commandTimeout: 300);

            // Members are saved even when the insert was skipped for an existing GroupUid. Members
            // must implement IList, or the cast throws.
            if (((IList)item.Members).FastAny())
                _chatMemberRepository.Save(item.Members);
        }

        /// <summary>
        /// Null and empty uids are dropped and duplicates removed before the table parameter is
        /// built. For example, ["a", "", "a"] sends a single row "a". The query sets no order on
        /// the results.
        /// </summary>
        public List<ChatRoomInfo> Get(IEnumerable<string> groupUid)
        {
            ICustomQueryParameter nameParam =
                Dapper.SqlMapper.AsTableValuedParameter(
                    groupUid.Where(x => !string.IsNullOrEmpty(x))
                        .Select(x => new { Id = x }).Distinct().ToDataTable(),
                    "[dbo].[ListOfStrings]");

            string sqlQuery = $@"SELECT {selectQuery}
						WHERE cm.[GroupUid] IN (SELECT [Id] FROM @TableIds) 
						";

            using var conn = GetConnection();
            var chats = conn.Query<ChatRoomInfo>(sqlQuery, new { TableIds = nameParam }, buffered: true,
                commandTimeout: 300,
                commandType: CommandType.Text).ToList();

            return chats;
        }

        /// <summary>
        /// A null or empty uid is filtered out before the query, so the call then yields null.
        /// </summary>
        public ChatRoomInfo Get(string groupUid)
        {
            var res = Get(new[] { groupUid });
            return res?.FirstOrDefault();
        }

        /// <summary>
        /// Looks up by primary key and returns null when no row matches.
        /// </summary>
        public ChatRoomInfo Get(long id)
        {
            string sqlQuery = $@"SELECT {selectQuery}
						WHERE cm.[Id]=@id";

            using var conn = GetConnection();
            var chats = conn.Query<ChatRoomInfo>(sqlQuery, new { id }, buffered: true, commandTimeout: 300,
                commandType: CommandType.Text).FirstOrDefault();

            return chats;
        }

        /// <summary>
        /// Filters on cu.[Jid], the owner's user row. It returns the rooms this jid owns, not the
        /// rooms it has joined.
        /// </summary>
        public List<ChatRoomInfo> GetByUserJid(string jid)
        {
            string sqlQuery = $@"SELECT {selectQuery}
						WHERE cu.[Jid]=@jid";
            using var conn = GetConnection();
            var chats = conn.Query<ChatRoomInfo>(sqlQuery, new { jid }, buffered: true, commandTimeout: 300,
                commandType: CommandType.Text).ToList();

            return chats;
        }

        /// <summary>
        /// Uses the same columns and joins as selectQuery, written from Contacts outward, and adds
        /// an exact match on the type's enum name.
        /// </summary>
        public List<ChatRoomInfo> GetByUserJid(IEnumerable<string> jid, ChatRoomInfoTypesEnum type)
        {
            ICustomQueryParameter jidParam =
                Dapper.SqlMapper.AsTableValuedParameter(
                    jid.Where(x => !string.IsNullOrEmpty(x))
                        .Select(x => new { Id = x }).Distinct().ToDataTable(),
                    "[dbo].[ListOfStrings]");

            string sqlQuery = @$"SELECT cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Type]
						  ,cm.[Title]
						  ,cm.[Description]
						  ,cm.[Photo]
						  ,cm.[InviteLink]
						  ,cm.[PinnedMessage]
						  ,cm.[OwnerId]
						  ,cm.[Created]
						  ,cm.[Password]
						  ,cm.[LastActivityDate]
						  ,c.[Jid] as OwnerJid
						  ,cm.[Json]
						  ,cm.[ChatSetting]
						FROM [dbo].[Contacts] c WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]
						INNER JOIN  [dbo].[Chats]  cm WITH(NOLOCK)  ON cu.[Id]=cm.[OwnerId]
						WHERE cu.[Jid] IN (SELECT [Id] FROM @TableIds)
                          AND cm.[Type] = @Type";

            using var conn = GetConnection();
            var chats = conn.Query<ChatRoomInfo>(sqlQuery, new { TableIds = jidParam, Type = type.ToString() },
                buffered: true,
                commandTimeout: 300,
                commandType: CommandType.Text).ToList();

            return chats;
        }

        /// <summary>
        /// A room is included when the user has at least one ChatMembers row for its GroupUid. In
        /// the subquery the alias cm refers to ChatMembers, which shadows the outer Chats alias.
        /// The text {"{0}"} keeps a literal {0} in the SQL while still interpolating {condition}.
        /// The column list goes to ExecPaging separately.
        /// </summary>
        public EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request)
        {
            var groupType = request.GroupType?.Distinct().Select(x => new { Id = x })
                .ToDataTable().AsTableValuedParameter(
                    "[dbo].[ListOfStrings]");

            // The type filter is added only when GroupType has items. The table parameter is
            // passed either way.
            string condition = request.GroupType.FastAny()
                ? "  AND cm.[Type] in (SELECT [Id] FROM  @TableIds)  "
                : string.Empty;
            using var conn = GetConnection();
            return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging, @" cm.[Id]
					, cm.[GroupUid]
					, cm.[Type]
					, cm.[Title]
					, cm.[Description]
					, cm.[Photo]
					, cm.[InviteLink]
					, cm.[PinnedMessage]
					, cm.[OwnerId]
					, cm.[Created]
					, cm.[Password]
					, cm.[LastActivityDate]
					, c.[Jid] as OwnerJid
					, cm.[Json]
					, cm.[ChatSetting]", $@" SELECT {"{0}"}  FROM [dbo].[Chats] cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.Id=cm.OwnerId
						INNER JOIN [dbo].[Contacts] c WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]
						WHERE cm.[GroupUid] in(SELECT DISTINCT cm.[GroupUid]
												FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
												WHERE cm.[UserId]=@UserId) 
					{condition}
                   ORDER BY  cm.[Created] DESC
                   ", conn, new { request.UserId, TableIds = groupType });
        }

        /// <summary>
        /// Returns call-type rooms in which both the requesting user and at least one of the given
        /// jids are members, newest join by the requesting user first. The selected columns include
        /// neither Id nor OwnerJid, so those stay at their defaults on the results.
        /// </summary>
        public EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest request)
        {
            ICustomQueryParameter jidParam =
                Dapper.SqlMapper.AsTableValuedParameter(
                    request.Jids.Where(x => !string.IsNullOrEmpty(x))
                        .Select(x => new { Id = x }).Distinct().ToDataTable(),
                    "[dbo].[ListOfStrings]");

            string selectSql = @$"[a].[GroupUid],
							b.[Type], 
							b.[Title],
							b.[Description],
							b.[Photo], 
							b.[InviteLink], 
							b.[PinnedMessage], 
							b.[OwnerId], 
							b.[Created], 
							b.[Password], 
							b.[LastActivityDate], 
							b.[ChatSetting]";

            using var conn = GetConnection();
            return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging,
                selectSql,
                @"	SELECT {0} 
													FROM [dbo].[ChatMembers] a WITH(NOLOCK)
													INNER JOIN [dbo].[Chats] b ON
													a.[GroupUid] = b.[GroupUid]
													WHERE a.[Jid] = @userJid AND a.[GroupUid] IN 
													(SELECT c.[GroupUid] 
													FROM [dbo].[ChatMembers]  c WITH (NOLOCK)
													WHERE c.[Jid] IN (SELECT Id FROM @tableIds)) 
													AND b.[Type] IN ('call', 'groupcall', 'videocall', 'videogroupcall')
												ORDER BY a.[Joined] DESC",
                conn, new { tableIds = jidParam, userJid = request.UserJid });
        }

        /// <summary>
        /// The room row is removed only when the owner matches. Members are then removed by group
        /// uid only when a row was deleted.
        /// </summary>
        public void Delete(string groupUid, long ownerId)
        {
            string sqlQuery =
                "DELETE  FROM [dbo].[Chats] WHERE [OwnerId]=@ownerId AND [GroupUid]=@groupUid";

            int deleted;
            // The using block closes this connection before the member repository runs its own
            // delete.
            using (var conn = GetConnection())
            {
                deleted = conn.Execute(sqlQuery, new { groupUid, ownerId }, commandType: CommandType.Text, commandTimeout: 300);
            }

            if (deleted > 0)
                _chatMemberRepository.Delete(groupUid);
        }

        /// <summary>
        /// Answers from the member repository alone; the Chats table is not read.
        /// </summary>
        public bool IsMember(string groupUid, long userId)
        {
            var isMember = _chatMemberRepository.IsMember(groupUid, userId);
            return isMember;
        }

        /// <summary>
        /// Sets LastActivityDate to the server's UTC time for each listed uid. Duplicates are
        /// removed first, and uids with no matching room simply update nothing.
        /// </summary>
        public void UpdateLastActivity(List<string> groupUids)
        {
            string sqlInsert =
                @"UPDATE [dbo].[Chats] SET [LastActivityDate] =getutcdate() WHERE [GroupUid] IN (SELECT ID FROM @table)";
            ICustomQueryParameter jidParam =
                Dapper.SqlMapper.AsTableValuedParameter(
                    groupUids.Distinct().Select(x => new { Id = x }).Distinct()
                        .ToDataTable(), "[dbo].[ListOfStrings]");

            using var conn = GetConnection();
            conn.Execute(sqlInsert, new { table = jidParam }, commandType: CommandType.Text, commandTimeout: 300);
        }
    }
}
