/*
 * Reads and writes chat invitations in the chat invite table. Get returns a contact's invitations,
 * and Save inserts a batch in one statement that skips group and contact pairs already stored.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

public class ChatInviteRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
        IChatInviteRepository
{
    public List<ChatInviteEntity> Get(long contactId)
    {
        // The inner joins to the chats table and to the users row of the chat's owner mean an
        // invitation is returned only when both its chat and that owner exist.
        const string query = $"SELECT i.\"GroupUid\", i.\"ContactId\", i.\"Invited\", i.\"OwnerUserId\"" +
                             $" FROM public.{ConstsDatabase.Tables.CHAT_INVITE} "+
                             $" AS i INNER JOIN public.{ConstsDatabase.Tables.CHATS} AS c " +
                             $"  on c.\"GroupUid\" = i.\"GroupUid\" INNER JOIN public.{ConstsDatabase.Tables.USERS} AS cu " +
                             $"  ON cu.\"Id\" = c.\"OwnerId\"" +
                             "WHERE i.\"ContactId\" = :ContactId ";
        var parameters = new { ContactId = contactId };
        using var connection = GetConnection();
        return connection.Query<ChatInviteEntity>(query, parameters).ToList();
    }

    public void Save(List<ChatInviteEntity> request)
    {
        // A null list is ignored. An empty one still reaches the database and inserts nothing,
        // because unnest yields no rows.
        if (request == null) return;
        // PostgreSQL has no table-valued parameters: the rows go in as arrays, read as the table IdsTable.
        var parameters = new
        {
            GroupUids = request.Select(x => x.GroupUid).ToArray(),
            ContactIds = request.Select(x => x.ContactId).ToArray(),
            OwnerUserIds = request.Select(x => x.OwnerUserId).ToArray()
        };

        // DISTINCT drops exact repeats within the batch, and NOT EXISTS skips any GroupUid and
        // ContactId pair already in the table. Two batch rows for the same pair with different
        // OwnerUserId both pass, since neither is checked against the other.
        const string query = "WITH IdsTable AS (SELECT * FROM unnest(:GroupUids, :ContactIds, :OwnerUserIds)" +
                             " AS r(\"GroupUid\", \"ContactId\", \"OwnerUserId\")) " +
                             $"INSERT INTO public.{ConstsDatabase.Tables.CHAT_INVITE} " +
                             " (\"GroupUid\", \"ContactId\", \"OwnerUserId\" ) " +
                             " SELECT DISTINCT t.\"GroupUid\", t.\"ContactId\", t.\"OwnerUserId\" " +
                             " FROM IdsTable AS t " +
                             " WHERE NOT EXISTS (SELECT \"GroupUid\" " + $"FROM public.{ConstsDatabase.Tables.CHAT_INVITE} AS i " +
                             "  WHERE i.\"GroupUid\" = t.\"GroupUid\" " +
                             "     AND i.\"ContactId\" = t.\"ContactId\" ) ";

        using var connection = GetConnection();
        connection.Execute(query, parameters);
    }
}
