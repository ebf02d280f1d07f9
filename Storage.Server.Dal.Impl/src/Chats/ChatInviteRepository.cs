/*
 * Stores and reads chat invitations in the ChatInvite table, keyed by group and contact. Get
 * returns a contact's invitations, and Save inserts a whole list at once through a table-valued
 * parameter of type ChatInviteType, skipping pairs already stored.
 */
using System.Collections.Generic;
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using System.Linq;
using System.Data;


namespace Storage.Server.Dal.Impl.Chats
{
    public class ChatInviteRepository : RepositoryBase
        , IChatInviteRepository
    {
        public ChatInviteRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }
        
        public List<ChatInviteEntity> Get(long contactId)
        {
            // The inner joins return only invites whose chat exists in Chats and whose chat owner
            // exists in Users.
            const string query = @"SELECT i.[GroupUid], i.[ContactId], i.[Invited], i.[OwnerUserId] 
						FROM [dbo].[ChatInvite]  i WITH(NOLOCK)
						INNER JOIN [dbo].[Chats] c WITH(NOLOCK)  on c.[GroupUid] = i.[GroupUid]
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.[Id] = c.[OwnerId]
						WHERE i.[ContactId] = @ContactId ";

            using (var connection = GetConnection())
            {
                return connection.Query<ChatInviteEntity>(query,
                    new {ContactId = contactId},
                    commandType: CommandType.Text).ToList();
            }
        }
        
        public void Save(List<ChatInviteEntity> request)
        {
            // A null list is ignored rather than sent to the database.
            if (request == null)
            {
                return;
            }
            
            var ids = request.Select(x => new {x.GroupUid, x.ContactId, x.OwnerUserId}).ToDataTable()
            .AsTableValuedParameter("[dbo].[ChatInviteType]");
            // DISTINCT collapses identical input rows and NOT EXISTS skips any group and contact
            // pair already stored, so saving the same list twice inserts nothing the second time.
            const string query = @"INSERT INTO [dbo].[ChatInvite]
                               ([GroupUid], [ContactId], [OwnerUserId] )
                          SELECT DISTINCT t.GroupUid, t.ContactId, t.OwnerUserId 
                          FROM @IdsTable t
						  WHERE NOT EXISTS (SELECT [GroupUid] FROM [dbo].[ChatInvite] i WITH(NOLOCK)
                                           WHERE i.[GroupUid] = t.GroupUid AND i.[ContactId] = t.ContactId ) ";

            using (var connection = GetConnection())
                connection.Execute(query, new {idsTable = ids}, commandType: CommandType.Text);
        }
    }
}
