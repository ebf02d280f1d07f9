/*
 * Reads and writes chat room membership rows in PostgreSQL, with each method opening its own
 * connection. The inserts share one statement prefix whose ON CONFLICT target is group and jid,
 * and each caller finishes it either as a skip or as an update of the member's settings. Reads are
 * built on a join of members to users, so every member carries the user's name, login and contact
 * id. Single members are found by user id or by normalized jid, and paged lists come through
 * SqlHelper. Bulk operations first drop blank and duplicate keys, and return early when nothing is
 * left.
 */
using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Members of chat rooms, after the SQL Server repository (011). A member row is keyed by group
/// and jid; lists join the users, so a membership whose user is gone is not listed.
/// </summary>
public sealed class ChatMemberRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IChatMemberRepository
{
    /// <summary>
    /// The user columns are aliased to ChatMember property names so that Dapper fills them from the
    /// joined Users row.
    /// </summary>
    private const string Fields = @"cm.""Id"", cm.""GroupUid"", cm.""Jid"", cm.""Joined"", cm.""UntilDate"", cm.""IsEnabled"", cm.""IsAdmin"", cm.""CanSendMessages"",
        cm.""CanSendNotification"", cm.""UserId"", cm.""Roles"", cm.""State"", cu.""Name"" AS ""Name"", cu.""Login"" AS ""Login"", cu.""ContactId"" AS ""ContactId""";

    private const string SelectQuery = "SELECT " + Fields + @" FROM public.""ChatMembers"" cm INNER JOIN public.""Users"" cu ON cu.""Id"" = cm.""UserId"" ";

    /// <summary>
    /// The statement stops after the conflict target, and callers append DO NOTHING or DO UPDATE.
    /// PostgreSQL needs a unique index or constraint on (GroupUid, Jid) for this target.
    /// </summary>
    private const string Insert = @"INSERT INTO public.""ChatMembers"" (""GroupUid"", ""Jid"", ""UntilDate"", ""CanSendMessages"", ""CanSendNotification"", ""UserId"", ""Roles"", ""State"", ""IsAdmin"")
        VALUES (:GroupUid, :Jid, :UntilDate, :CanSendMessages, :CanSendNotification, :UserId, :Roles, :State, :IsAdmin)
        ON CONFLICT (""GroupUid"", ""Jid"") ";

    /// <summary>
    /// Id, Joined and IsEnabled are not sent, so inserts do not write them and updates never change
    /// them.
    /// </summary>
    private static object Parameters(ChatMember item) => new
    {
        item.GroupUid, item.Jid, item.UntilDate, item.CanSendMessages, item.CanSendNotification, item.UserId, item.Roles, item.State, item.IsAdmin
    };

    /// <summary>
    /// Adds the members; an existing member (same group and jid) keeps its stored values.
    /// </summary>
    public void Save(List<ChatMember> items)
    {
        // A null list does nothing. Each item is its own statement on one connection, without a
        // transaction, so a failure leaves the earlier items stored.
        if (items == null) return;
        using var conn = GetConnection();
        foreach (var item in items)
        {
            conn.Execute(Insert + "DO NOTHING", Parameters(item));
        }
    }

    /// <summary>
    /// Adds the members, or updates the settings, roles, state and admin flag of an existing one.
    /// </summary>
    public void SaveWithUpdate(List<ChatMember> items)
    {
        if (items == null) return;
        using var conn = GetConnection();
        foreach (var item in items)
        {
            // GroupUid, Jid and UserId are not in the SET list, so an existing row keeps its user
            // link. EXCLUDED holds the values this insert tried to write.
            conn.Execute(Insert + @"DO UPDATE SET ""UntilDate"" = EXCLUDED.""UntilDate"", ""CanSendMessages"" = EXCLUDED.""CanSendMessages"",
                ""CanSendNotification"" = EXCLUDED.""CanSendNotification"", ""Roles"" = EXCLUDED.""Roles"", ""State"" = EXCLUDED.""State"", ""IsAdmin"" = EXCLUDED.""IsAdmin""",
                Parameters(item));
        }
    }

    public void SetUntilDate(string groupUid, IEnumerable<string> jids, DateTime untilDate)
    {
        // Blank jids are dropped and duplicates are collapsed; with nothing left, no query is
        // sent. The jids are matched as given, without normalizing.
        var keys = jids?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() ?? [];
        if (keys.Length == 0) return;
        using var connection = GetConnection();
        connection.Execute(@"UPDATE public.""ChatMembers"" SET ""UntilDate"" = :untilDate WHERE ""GroupUid"" = :groupUid AND ""Jid"" = ANY(:jids)",
            new { groupUid, jids = keys, untilDate });
    }

    public EnumerablePaging<ChatMember> Get(string groupUid, QueryPaging paging = null)
    {
        return Get(new[] { groupUid }, paging);
    }

    /// <summary>
    /// One page of the members of the groups, ordered by user name.
    /// </summary>
    public EnumerablePaging<ChatMember> Get(IEnumerable<string> groupUid, QueryPaging paging = null)
    {
        // There is no early return: an empty key array still runs the query, and ANY over an empty
        // array matches no rows. The {0} in the template takes the field list, widened here by the
        // user's Type. Ordering by name and then by Id keeps members who share a name in a fixed
        // order from page to page.
        var keys = groupUid?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() ?? [];
        using var db = GetConnection();
        return SqlHelper.ExecPaging<ChatMember>(paging, Fields + @", cu.""Type""",
            @"SELECT {0} FROM public.""ChatMembers"" cm INNER JOIN public.""Users"" cu ON cu.""Id"" = cm.""UserId"" WHERE cm.""GroupUid"" = ANY(:groupUids) ORDER BY cu.""Name"", cm.""Id""",
            db, new { groupUids = keys });
    }

    public bool IsMember(string groupUid, long userId)
    {
        // Membership is looked up by user id, so because of the inner join a member whose user row
        // is gone counts as not a member.
        return Get(groupUid, userId) != null;
    }

    public bool IsAdmin(string groupUid, long userId)
    {
        var member = Get(groupUid, userId);
        // A missing member gives false rather than an exception.
        return member != null && member.IsAdmin;
    }

    public ChatMember Get(string groupUid, long userId)
    {
        using var db = GetConnection();
        // Returns null when the user has no row in the group; if several rows match, the first one
        // is taken.
        return db.QueryFirstOrDefault<ChatMember>(SelectQuery + @"WHERE cm.""GroupUid"" = :groupUid AND cm.""UserId"" = :userId", new { groupUid, userId });
    }

    /// <summary>
    /// The jids are normalized before the lookup.
    /// </summary>
    public IEnumerable<ChatMember> Get(string groupUid, List<string> jids)
    {
        // A null list becomes an empty array, and the query then matches nothing.
        var keys = (jids ?? []).Select(x => x.NormalizeJid()).ToArray();
        using var db = GetConnection();
        return db.Query<ChatMember>(SelectQuery + @"WHERE cm.""GroupUid"" = :groupUid AND cm.""Jid"" = ANY(:jids)", new { groupUid, jids = keys }).ToList();
    }

    public ChatMember Get(string groupUid, string jid)
    {
        // The jid goes through the list overload, so it is normalized as well. The result is null
        // when no member matches.
        return Get(groupUid, new List<string> { jid }).FirstOrDefault();
    }

    public void DeleteMember(string groupUid, long userId)
    {
        using var connection = GetConnection();
        connection.Execute(@"DELETE FROM public.""ChatMembers"" WHERE ""GroupUid"" = :groupUid AND ""UserId"" = :userId", new { groupUid, userId });
    }

    /// <summary>
    /// These jids are not normalized, so they must match the stored form.
    /// </summary>
    public void DeleteMember(string groupUid, IEnumerable<string> membersJid)
    {
        var keys = membersJid?.Where(x => !string.IsNullOrEmpty(x)).ToArray() ?? [];
        if (keys.Length == 0) return;
        using var connection = GetConnection();
        connection.Execute(@"DELETE FROM public.""ChatMembers"" WHERE ""GroupUid"" = :groupUid AND ""Jid"" = ANY(:jids)", new { groupUid, jids = keys });
    }

    public void Delete(string groupUid)
    {
        using var connection = GetConnection();
        connection.Execute(@"DELETE FROM public.""ChatMembers"" WHERE ""GroupUid"" = :groupUid", new { groupUid });
    }

    public void DeleteMember(string groupUid, string jid)
    {
        using var connection = GetConnection();
        // Unlike the list overload, this single jid is normalized before the delete.
        connection.Execute(@"DELETE FROM public.""ChatMembers"" WHERE ""GroupUid"" = :groupUid AND ""Jid"" = :jid", new { groupUid, jid = jid.NormalizeJid() });
    }

    public IEnumerable<ChatMember> GetByJid(string userJid)
    {
        using var db = GetConnection();
        // The jid is compared as given, and one row comes back for each group the jid belongs to.
        return db.Query<ChatMember>(SelectQuery + @"WHERE cm.""Jid"" = :userJid", new { userJid }).ToList();
    }

    public IEnumerable<ChatMember> GetById(long userId)
    {
        using var db = GetConnection();
        return db.Query<ChatMember>(SelectQuery + @"WHERE cm.""UserId"" = :userId", new { userId }).ToList();
    }

    /// <summary>
    /// One update per group and admin flag, with all the jids of that pair.
    /// </summary>
    public void UpdateRole(List<ChatMemberRole> items)
    {
        if (items == null) return;
        using var connection = GetConnection();
        // Anonymous-type keys compare by value. For example, items (g1, a, admin), (g1, b, admin)
        // and (g1, c, not admin) give two updates: a and b are set to admin, and c is cleared.
        foreach (var group in items.GroupBy(x => new { x.GroupUid, x.IsAdmin }))
        {
            // Blank jids are dropped. A pair left with no jids still sends its update, which
            // matches no row.
            var jids = group.Select(x => x.MembersJid).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            connection.Execute(@"UPDATE public.""ChatMembers"" SET ""IsAdmin"" = :isAdmin WHERE ""GroupUid"" = :groupUid AND ""Jid"" = ANY(:jids)",
                new { isAdmin = group.Key.IsAdmin, groupUid = group.Key.GroupUid, jids });
        }
    }

    public void UpdateState(ChatMember member, ChatMemberStates state)
    {
        ArgumentNullException.ThrowIfNull(member);
        using var connection = GetConnection();
        // A null member throws before any connection opens. The row is found by the group and jid
        // stored on the member, and the state is sent as its int value.
        connection.Execute(@"UPDATE public.""ChatMembers"" SET ""State"" = :state WHERE ""GroupUid"" = :groupUid AND ""Jid"" = :jid",
            new { groupUid = member.GroupUid, jid = member.Jid, state = (int)state });
    }

    /// <summary>
    /// A setting left null keeps its stored value.
    /// </summary>
    public void UpdateProfile(ChatMemberUpdateProfile request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var connection = GetConnection();
        // The jid from the request is used as given, not normalized.
        connection.Execute(@"UPDATE public.""ChatMembers"" SET ""CanSendMessages"" = COALESCE(:canSendMessages, ""CanSendMessages""),
            ""CanSendNotification"" = COALESCE(:canSendNotification, ""CanSendNotification"") WHERE ""GroupUid"" = :groupUid AND ""Jid"" = :jid",
            new { canSendMessages = request.CanSendMessages, canSendNotification = request.CanSendNotification, jid = request.UserJid, groupUid = request.GroupUid });
    }
}
