using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Chat rooms, after the SQL Server repository (011). A room is keyed by its group uid; its type is
/// stored as the enum name, and its invite link is a short guid that no other room holds.
/// </summary>
public sealed class ChatRoomRepository(IConnectionProvider connectionProvider, IChatMemberRepository chatMemberRepository)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IChatRoomRepository
{
    private readonly object _obj = new();

    private const string Fields = @"cm.""Id"", cm.""GroupUid"", cm.""Type"", cm.""Title"", cm.""Description"", cm.""Photo"", cm.""InviteLink"", cm.""PinnedMessage"",
        cm.""OwnerId"", cm.""Created"", cm.""Password"", cm.""LastActivityDate"", c.""Jid"" AS ""OwnerJid"", cm.""Json"", cm.""ChatSetting""";

    private const string SelectQuery = "SELECT " + Fields + @" FROM public.""Chats"" cm
        INNER JOIN public.""Users"" cu ON cu.""Id"" = cm.""OwnerId""
        INNER JOIN public.""Contacts"" c ON c.""Id"" = cu.""ContactId"" ";

    /// <summary>
    /// A room without an invite link gets a new one; the lock keeps two saves through this
    /// instance from picking the same link.
    /// </summary>
    public void Save(ChatRoomInfo item)
    {
        ArgumentNullException.ThrowIfNull(item);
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
    /// Replaces the room's invite link with a new one and returns it.
    /// </summary>
    public string GenerateLink(string groupUid)
    {
        lock (_obj)
        {
            var link = NewShortGuid();
            using var conn = GetConnection();
            conn.Execute(@"UPDATE public.""Chats"" SET ""InviteLink"" = :inviteLink WHERE ""GroupUid"" = :groupUid", new { groupUid, inviteLink = link });
            return link;
        }
    }

    /// <summary>
    /// Links are compared with case, so links differing only in letter case are different.
    /// </summary>
    public ChatRoomInfo GetByLink(string inviteLink)
    {
        if (string.IsNullOrEmpty(inviteLink))
            return null;
        using var conn = GetConnection();
        return conn.QueryFirstOrDefault<ChatRoomInfo>(SelectQuery + @"WHERE cm.""InviteLink"" = :inviteLink LIMIT 1", new { inviteLink });
    }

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
    /// A new room (Id 0) is added unless its group uid is taken; a known room is updated. Members
    /// are saved after the room.
    /// </summary>
    private void SaveInternal(ChatRoomInfo item)
    {
        var sql = item.Id > 0
            ? @"UPDATE public.""Chats"" SET ""Type"" = :Type, ""Title"" = :Title, ""Description"" = :Description, ""Photo"" = :Photo, ""InviteLink"" = :InviteLink,
                ""PinnedMessage"" = :PinnedMessage, ""Password"" = :Password, ""Json"" = :Json, ""ChatSetting"" = :ChatSetting WHERE ""Id"" = :Id"
            : @"INSERT INTO public.""Chats"" (""GroupUid"", ""Type"", ""Title"", ""Description"", ""Photo"", ""InviteLink"", ""PinnedMessage"", ""OwnerId"", ""Password"", ""Json"", ""ChatSetting"")
                SELECT :GroupUid, :Type, :Title, :Description, :Photo, :InviteLink, :PinnedMessage, :OwnerId, :Password, :Json, :ChatSetting
                WHERE NOT EXISTS (SELECT 1 FROM public.""Chats"" c WHERE c.""GroupUid"" = :GroupUid)";
        using (var conn = GetConnection())
        {
            conn.Execute(sql, new
            {
                item.Id,
                item.GroupUid,
                Type = item.Type.ToString(),
                item.Title,
                item.Description,
                item.Photo,
                item.InviteLink,
                item.PinnedMessage,
                item.OwnerId,
                item.Password,
                item.Json,
                ChatSetting = (int)item.ChatSetting
            });
        }

        if (item.Members is { Count: > 0 })
            chatMemberRepository.Save(item.Members);
    }

    public List<ChatRoomInfo> Get(IEnumerable<string> groupUid)
    {
        var keys = groupUid?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() ?? [];
        if (keys.Length == 0) return new List<ChatRoomInfo>(0);
        using var conn = GetConnection();
        return conn.Query<ChatRoomInfo>(SelectQuery + @"WHERE cm.""GroupUid"" = ANY(:groupUids)", new { groupUids = keys }).ToList();
    }

    public ChatRoomInfo Get(string groupUid)
    {
        return Get(new[] { groupUid }).FirstOrDefault();
    }

    public ChatRoomInfo Get(long id)
    {
        using var conn = GetConnection();
        return conn.QueryFirstOrDefault<ChatRoomInfo>(SelectQuery + @"WHERE cm.""Id"" = :id", new { id });
    }

    /// <summary>
    /// The rooms whose owner has the jid.
    /// </summary>
    public List<ChatRoomInfo> GetByUserJid(string jid)
    {
        using var conn = GetConnection();
        return conn.Query<ChatRoomInfo>(SelectQuery + @"WHERE c.""Jid"" = :jid", new { jid }).ToList();
    }

    public List<ChatRoomInfo> GetByUserJid(IEnumerable<string> jid, ChatRoomInfoTypesEnum type)
    {
        var keys = jid?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() ?? [];
        if (keys.Length == 0) return new List<ChatRoomInfo>(0);
        using var conn = GetConnection();
        return conn.Query<ChatRoomInfo>(SelectQuery + @"WHERE c.""Jid"" = ANY(:jids) AND cm.""Type"" = :type", new { jids = keys, type = type.ToString() }).ToList();
    }

    /// <summary>
    /// One page of the rooms the user is a member of, newest first; the group types filter only
    /// when given.
    /// </summary>
    public EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var types = request.GroupType?.Distinct().ToArray() ?? [];
        var condition = types.Length > 0 ? @" AND cm.""Type"" = ANY(:types)" : string.Empty;
        using var conn = GetConnection();
        return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging, Fields,
            @"SELECT {0} FROM public.""Chats"" cm
                INNER JOIN public.""Users"" cu ON cu.""Id"" = cm.""OwnerId""
                INNER JOIN public.""Contacts"" c ON c.""Id"" = cu.""ContactId""
                WHERE cm.""GroupUid"" IN (SELECT DISTINCT m.""GroupUid"" FROM public.""ChatMembers"" m WHERE m.""UserId"" = :userId)" + condition +
            @" ORDER BY cm.""Created"" DESC, cm.""Id"" DESC",
            conn, new { userId = request.UserId, types });
    }

    /// <summary>
    /// One page of the call rooms of the user that any of the jids is also a member of, latest
    /// joined first.
    /// </summary>
    public EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var jids = request.Jids?.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() ?? [];
        using var conn = GetConnection();
        return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging,
            @"a.""GroupUid"", b.""Type"", b.""Title"", b.""Description"", b.""Photo"", b.""InviteLink"", b.""PinnedMessage"", b.""OwnerId"", b.""Created"", b.""Password"", b.""LastActivityDate"", b.""ChatSetting""",
            @"SELECT {0} FROM public.""ChatMembers"" a
                INNER JOIN public.""Chats"" b ON a.""GroupUid"" = b.""GroupUid""
                WHERE a.""Jid"" = :userJid AND a.""GroupUid"" IN (SELECT c.""GroupUid"" FROM public.""ChatMembers"" c WHERE c.""Jid"" = ANY(:jids))
                AND lower(b.""Type"") IN ('call', 'groupcall', 'videocall', 'videogroupcall')
                ORDER BY a.""Joined"" DESC",
            conn, new { jids, userJid = request.UserJid });
    }

    /// <summary>
    /// Deletes the owner's room and, only when it was deleted, all its members.
    /// </summary>
    public void Delete(string groupUid, long ownerId)
    {
        int deleted;
        using (var conn = GetConnection())
        {
            deleted = conn.Execute(@"DELETE FROM public.""Chats"" WHERE ""OwnerId"" = :ownerId AND ""GroupUid"" = :groupUid", new { groupUid, ownerId });
        }
        if (deleted > 0)
            chatMemberRepository.Delete(groupUid);
    }

    public bool IsMember(string groupUid, long userId)
    {
        return chatMemberRepository.IsMember(groupUid, userId);
    }

    public void UpdateLastActivity(List<string> groupUids)
    {
        var keys = groupUids?.Distinct().ToArray() ?? [];
        if (keys.Length == 0) return;
        using var conn = GetConnection();
        conn.Execute(@"UPDATE public.""Chats"" SET ""LastActivityDate"" = timezone('utc', now()) WHERE ""GroupUid"" = ANY(:groupUids)", new { groupUids = keys });
    }
}
