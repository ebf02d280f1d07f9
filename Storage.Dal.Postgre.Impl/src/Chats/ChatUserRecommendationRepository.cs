using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Contacts recommended to users, after the SQL Server repository (011). A recommendation is keyed
/// by owner and contact; switching one off keeps the row, disabled, so it is not suggested again.
/// Reads join the contact and list enabled rows only.
/// </summary>
public sealed class ChatUserRecommendationRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IChatUserRecommendationRepository
{
    private const string Fields = @"cur.""Id"", cur.""OwnerId"", cur.""ContactId"", cur.""Name"", cur.""Enable"", cur.""Type"" AS ""RecommendationType"",
        cur.""UserId"", cur.""Timestamp"", c.""Jid"", c.""Type"", c.""Company"",
        cur.""HideEmail"", cur.""HidePhone"", cur.""HideJobPosition"", cur.""HideManager"" ";

    private const string OrderByName = @" ORDER BY CASE WHEN ascii(cur.""Name"") BETWEEN ascii('А') AND ascii('я') THEN ascii(cur.""Name"") ELSE ascii(cur.""Name"") + 1000 END";

    /// <summary>
    /// Inserts the pairs not stored yet and updates the enabled stored ones (a switched-off one
    /// stays off). A user is never recommended to himself; a pair repeated in the list is written
    /// once, from its first occurrence.
    /// </summary>
    public void Save(List<ChatUserRecommendation> items)
    {
        if (items == null) return;
        const string query = @"INSERT INTO public.""ChatUserRecommendations"" (""OwnerId"", ""Name"", ""ContactId"", ""Enable"", ""UserId"", ""Type"")
            VALUES (:OwnerId, :Name, :ContactId, :Enable, :UserId, :Type)
            ON CONFLICT (""OwnerId"", ""ContactId"") DO UPDATE SET ""Name"" = EXCLUDED.""Name"", ""Enable"" = EXCLUDED.""Enable"",
                ""UserId"" = EXCLUDED.""UserId"", ""Type"" = EXCLUDED.""Type""
            WHERE public.""ChatUserRecommendations"".""Enable"" = true";
        using var connection = GetConnection();
        foreach (var item in items.Where(x => x.UserId != x.OwnerId).GroupBy(x => new { x.OwnerId, x.ContactId }).Select(x => x.First()))
        {
            connection.Execute(query, new { item.OwnerId, item.Name, item.ContactId, item.Enable, item.UserId, Type = item.RecommendationType });
        }
    }

    /// <summary>
    /// The owner's enabled recommendations of the contacts; null for no contacts.
    /// </summary>
    public List<ChatUserRecommendation> Get(long ownerId, List<long> contactIds)
    {
        if (!contactIds.FastAny()) return null;
        using var connection = GetConnection();
        return connection.Query<ChatUserRecommendation>("SELECT " + Fields +
            @"FROM public.""ChatUserRecommendations"" cur JOIN public.""Contacts"" c ON c.""Id"" = cur.""ContactId""
            WHERE cur.""OwnerId"" = :ownerId AND cur.""Enable"" = true AND cur.""ContactId"" = ANY(:contactIds)",
            new { ownerId, contactIds = contactIds.ToArray() }).ToList();
    }

    /// <summary>
    /// A page of the owner's enabled recommendations, with the contact's e-mail and birth date.
    /// </summary>
    public EnumerablePaging<ChatUserRecommendation> Get(GetPagingRecommendation request)
    {
        const string query = @"SELECT {0} FROM public.""ChatUserRecommendations"" cur
            JOIN public.""Contacts"" c ON c.""Id"" = cur.""ContactId""
            WHERE cur.""OwnerId"" = :OwnerId AND cur.""Enable"" = true" + OrderByName;
        const string columns = Fields + @", c.""Email"", c.""BirthDate"" ";
        using var connection = GetConnection();
        return SqlHelper.ExecPaging<ChatUserRecommendation>(request.Paging, columns, query, connection, new { request.OwnerId });
    }

    public List<ChatUserRecommendation> GetByContact(long contactId)
    {
        return GetByContacts(new List<long> { contactId });
    }

    /// <summary>
    /// Enabled recommendations of the contacts, of every owner.
    /// </summary>
    public List<ChatUserRecommendation> GetByContacts(List<long> contactIds)
    {
        using var connection = GetConnection();
        return connection.Query<ChatUserRecommendation>("SELECT " + Fields +
            @"FROM public.""ChatUserRecommendations"" cur JOIN public.""Contacts"" c ON c.""Id"" = cur.""ContactId""
            WHERE cur.""ContactId"" = ANY(:contactIds) AND cur.""Enable"" = true" + OrderByName,
            new { contactIds = (contactIds ?? new List<long>()).ToArray() }).ToList();
    }

    /// <summary>
    /// Renames the enabled recommendations of the user; switched-off ones keep the old name.
    /// </summary>
    public void UpdateName(long userId, string name)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRecommendations"" SET ""Name"" = :name WHERE ""UserId"" = :userId AND ""Enable"" = true",
            new { userId, name });
    }

    public void SwitchOff(long ownerId, long contactId)
    {
        SwitchOff(ownerId, new[] { contactId });
    }

    public void SwitchOff(long ownerId, IEnumerable<long> contactIds)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRecommendations"" SET ""Enable"" = false WHERE ""OwnerId"" = :ownerId AND ""ContactId"" = ANY(:contactIds)",
            new { ownerId, contactIds = contactIds.ToArray() });
    }

    /// <summary>
    /// Switches the contacts off for every owner.
    /// </summary>
    public void SwitchOff(IEnumerable<long> contactIds)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRecommendations"" SET ""Enable"" = false WHERE ""ContactId"" = ANY(:contactIds)",
            new { contactIds = contactIds.ToArray() });
    }

    public void SwitchOffByUser(long ownerId, IEnumerable<long> userIds)
    {
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatUserRecommendations"" SET ""Enable"" = false WHERE ""OwnerId"" = :ownerId AND ""UserId"" = ANY(:userIds)",
            new { ownerId, userIds = userIds.ToArray() });
    }
}
