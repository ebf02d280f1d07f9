using System.Data;
using Dapper;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Contact relations of users, after the SQL Server repository (011). A relation is keyed by owner
/// and contact; reads join the contact for its Jid, list enabled relations only and put names that
/// start with a Cyrillic letter first.
/// </summary>
public sealed class ChatUserRelationsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IChatUserRelationsRepository
{
    private const string SelectQuery = @"SELECT cur.""Id"", cur.""OwnerId"", cur.""ContactId"", cur.""Name"", cur.""Enable"", cur.""State"", cur.""UserId"",
        cur.""Json"", cur.""Timestamp"", cur.""HoldTo"", c.""Jid"",
        cur.""HideEmail"", cur.""HidePhone"", cur.""HideJobPosition"", cur.""HideManager""
        FROM public.""ChatUserRelations"" cur JOIN public.""Contacts"" c ON c.""Id"" = cur.""ContactId"" ";

    private const string OrderByName = @" ORDER BY CASE WHEN ascii(cur.""Name"") BETWEEN ascii('А') AND ascii('я') THEN ascii(cur.""Name"") ELSE ascii(cur.""Name"") + 1000 END";

    /// <summary>
    /// Inserts the pairs not stored yet and updates the others (a null Json keeps the stored one).
    /// A pair repeated in the list is written once, from its first occurrence.
    /// </summary>
    public void Save(List<ChatUserRelation> items)
    {
        if (items == null) return;
        const string query = @"INSERT INTO public.""ChatUserRelations"" (""OwnerId"", ""Name"", ""ContactId"", ""Enable"", ""State"", ""UserId"", ""Json"", ""HoldTo"")
            VALUES (:OwnerId, :Name, :ContactId, :Enable, :State, :UserId, :Json, :HoldTo)
            ON CONFLICT (""OwnerId"", ""ContactId"") DO UPDATE SET ""Name"" = EXCLUDED.""Name"", ""Enable"" = EXCLUDED.""Enable"",
                ""State"" = EXCLUDED.""State"", ""UserId"" = EXCLUDED.""UserId"",
                ""Json"" = COALESCE(EXCLUDED.""Json"", public.""ChatUserRelations"".""Json""), ""HoldTo"" = EXCLUDED.""HoldTo""";
        using var connection = GetConnection();
        foreach (var item in items.GroupBy(x => new { x.OwnerId, x.ContactId }).Select(x => x.First()))
        {
            connection.Execute(query, new
            {
                item.OwnerId, item.Name, item.ContactId, item.Enable, State = (int)item.State, item.UserId, item.Json, item.HoldTo
            });
        }
    }

    /// <summary>
    /// Links the user to the relations of his contact that have no user yet.
    /// </summary>
    public void SetUserId(User user)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""UserId"" = :userId WHERE ""ContactId"" = :contactId AND ""UserId"" IS NULL",
            new { contactId = user.ContactId.Value, userId = user.Id });
    }

    public List<ChatUserRelation> GetPosState(long ownerId)
    {
        return GetPosState(new List<long> { ownerId });
    }

    /// <summary>
    /// Enabled relations whose state is above -1; null for no owners.
    /// </summary>
    public List<ChatUserRelation> GetPosState(List<long> ownerIds)
    {
        if (!ownerIds.FastAny()) return null;
        using var connection = GetConnection();
        return connection.Query<ChatUserRelation>(SelectQuery + @"WHERE cur.""Enable"" = true AND cur.""OwnerId"" = ANY(:ownerIds) AND cur.""State"" > -1" + OrderByName,
            new { ownerIds = ownerIds.ToArray() }).ToList();
    }

    public List<ChatUserRelation> Get(long ownerId)
    {
        using var connection = GetConnection();
        return connection.Query<ChatUserRelation>(SelectQuery + @"WHERE cur.""Enable"" = true AND cur.""OwnerId"" = :ownerId" + OrderByName,
            new { ownerId }).ToList();
    }

    public ChatUserRelation Get(long ownerId, long contactId)
    {
        return Get(new List<long> { ownerId }, new List<long> { contactId }, null).FirstOrDefault();
    }

    /// <summary>
    /// Enabled relations of the owners with the contacts; the states filter only when it has items.
    /// </summary>
    public List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds, List<ChatUserRelationState> states)
    {
        var stateCondition = states.FastAny() ? @" AND cur.""State"" = ANY(:states)" : "";
        using var connection = GetConnection();
        return connection.Query<ChatUserRelation>(
            SelectQuery + @"WHERE cur.""Enable"" = true AND cur.""OwnerId"" = ANY(:ownerIds)" + stateCondition + @" AND cur.""ContactId"" = ANY(:contactIds)" + OrderByName,
            new
            {
                ownerIds = (ownerIds ?? new List<long>()).ToArray(),
                contactIds = (contactIds ?? new List<long>()).ToArray(),
                states = (states ?? new List<ChatUserRelationState>()).Select(x => (int)x).ToArray()
            }).ToList();
    }

    /// <summary>
    /// Sets the state whether the relation is enabled or not.
    /// </summary>
    public void UpdateState(long ownerId, long contactId, ChatUserRelationState state)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""State"" = :state WHERE ""OwnerId"" = :ownerId AND ""ContactId"" = :contactId",
            new { ownerId, contactId, state = (int)state });
    }

    public void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""State"" = :state WHERE ""OwnerId"" = :ownerId AND ""ContactId"" = ANY(:contactIds)",
            new { ownerId, contactIds = contactIds.ToArray(), state = (int)state });
    }

    public void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""State"" = :state WHERE ""OwnerId"" = ANY(:ownerIds) AND ""ContactId"" = :contactId",
            new { ownerIds = ownerId.ToArray(), contactId, state = (int)state });
    }

    /// <summary>
    /// A null holdTo clears the hold.
    /// </summary>
    public void Hold(long ownerId, long contactId, DateTime? holdTo)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""HoldTo"" = :holdTo WHERE ""OwnerId"" = :ownerId AND ""ContactId"" = :contactId",
            new { ownerId, contactId, holdTo });
    }

    /// <summary>
    /// Updates state, name, enable flag and hold by Id; owner, contact, user and Json stay.
    /// </summary>
    public void Update(ChatUserRelation chatUserRelation)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRelations"" SET ""State"" = :state, ""Name"" = :name, ""Enable"" = :enable, ""HoldTo"" = :holdTo WHERE ""Id"" = :id",
            new
            {
                id = chatUserRelation.Id,
                name = chatUserRelation.Name,
                enable = chatUserRelation.Enable,
                state = (int)chatUserRelation.State,
                holdTo = chatUserRelation.HoldTo
            });
    }

    /// <summary>
    /// Enabled relations of the owners in the states; null when no owner id has a value or no
    /// state is given.
    /// </summary>
    public List<ChatUserRelation> Get(List<long?> ownerIds, List<ChatUserRelationState> states)
    {
        if (!ownerIds.FastAny(x => x.HasValue) || !states.FastAny()) return null;
        using var connection = GetConnection();
        return connection.Query<ChatUserRelation>(SelectQuery + @"WHERE cur.""Enable"" = true AND cur.""OwnerId"" = ANY(:ownerIds) AND cur.""State"" = ANY(:states)" + OrderByName,
            new
            {
                ownerIds = ownerIds.Where(x => x.HasValue).Select(x => x.Value).ToArray(),
                states = states.Select(x => (int)x).ToArray()
            }).ToList();
    }

    /// <summary>
    /// Enabled relations to the contact in the states, unsorted.
    /// </summary>
    public List<ChatUserRelation> GetByContact(long contactId, IEnumerable<ChatUserRelationState> states)
    {
        using var connection = GetConnection();
        return connection.Query<ChatUserRelation>(SelectQuery + @"WHERE cur.""Enable"" = true AND cur.""ContactId"" = :contactId AND cur.""State"" = ANY(:states)",
            new { contactId, states = states.Select(x => (int)x).ToArray() }).ToList();
    }
}
