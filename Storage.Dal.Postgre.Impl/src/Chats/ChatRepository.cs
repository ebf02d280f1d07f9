/*
 * Serves chat rooms, their members, push settings and bans on top of the injected room, member and
 * user repositories, and keeps two tables of its own: activity dates and geolocation positions.
 * Most member operations validate their arguments, then call CheckRoomAccess, which throws unless
 * the acting user is a room member. Banning instead requires room ownership. When members of
 * several rooms are needed, one member query covers all the rooms, its rows are grouped by room
 * uid, and the groups are matched to rooms in parallel. Activity and geolocation methods open one
 * connection per call and share no state.
 */
using System.Data;
using System.IO;
using Dapper;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Chat data access, after the SQL Server repository (011): checks room membership before reading or
/// changing groups, members and push settings, and keeps activity dates and geolocation.
/// </summary>
public sealed class ChatRepository(IConnectionProvider connectionProvider, IUserRepository userRepository,
    IChatRoomRepository chatRoomRepository, IChatMemberRepository chatMemberRepository)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IChatRepository
{
    /// <summary>
    /// Validation and the membership check run before the lookup, so a non-member gets
    /// AccessDeniedException before any read.
    /// </summary>
    public void SetPushEnabled(bool isEnabled, string roomUid, long userId)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomUid, "RoomName");
        CheckRoomAccess(roomUid, userId);

        // When the member repository has no row for this room and user, nothing is written and no
        // error is raised.
        ChatMember member = chatMemberRepository.Get(roomUid, userId);
        if (member == null)
        {
            return;
        }
        // Only CanSendNotification changes. The whole row read above is saved back as a one-item
        // list, so its other fields keep their current values.
        member.CanSendNotification = isEnabled;
        chatMemberRepository.Save(new List<ChatMember> { member });
    }

    /// <summary>
    /// A missing member row reads as disabled (false), while a non-member throws from the access
    /// check.
    /// </summary>
    public bool IsPushEnabled(string roomName, long userId)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
        CheckRoomAccess(roomName, userId);
        ChatMember member = chatMemberRepository.Get(roomName, userId);
        return member != null && member.CanSendNotification;
    }

    public ChatRoomMembers GetRoomMembers(string roomName, long userId)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
        CheckRoomAccess(roomName, userId);

        ChatRoomInfo room = chatRoomRepository.Get(roomName);
        // The cast to QueryPaging picks the paged overload of Get with a null paging argument.
        var members = chatMemberRepository.Get(roomName, (QueryPaging)null);

        return new ChatRoomMembers
        {
            MembersJid = members.Data.Select(x => x.Jid).ToList(),
            RoomName = roomName,
            OwnerJid = room.OwnerJid,
            RoomId = room.Id
        };
    }

    /// <summary>
    /// Same access check and room lookup as GetRoomMembers, but without the member query.
    /// MembersJid is an empty list, not null.
    /// </summary>
    public ChatRoomMembers GetRoom(string roomName, long userId)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
        CheckRoomAccess(roomName, userId);
        var room = chatRoomRepository.Get(roomName);
        return new ChatRoomMembers
        {
            MembersJid = new List<string>(),
            RoomName = roomName,
            OwnerJid = room.OwnerJid,
            RoomId = room.Id
        };
    }

    /// <summary>
    /// Only the ban path uses this stricter check, which compares the room's OwnerId with the
    /// acting user's id.
    /// </summary>
    private bool CheckIsOwnerRoomAccess(string roomName, long userId)
    {
        var room = chatRoomRepository.Get(roomName);
        // A missing room gives a null OwnerId, which never equals userId.
        return room?.OwnerId == userId;
    }

    /// <summary>
    /// Throws AccessDeniedException unless the user belongs to the room.
    /// </summary>
    private void CheckRoomAccess(string roomName, long userId)
    {
        if (!chatRoomRepository.IsMember(roomName, userId))
        {
            throw new AccessDeniedException($"User {userId} not a member group {roomName}");
        }
    }

    /// <summary>
    /// A null or empty jid throws InvalidDataException rather than an argument exception.
    /// </summary>
    public List<ChatRoomMember> GetEoChatGroups(string jid)
    {
        if (string.IsNullOrEmpty(jid))
        {
            throw new InvalidDataException("Jid and login is null or empty!!!");
        }

        List<ChatRoomInfo> chatRoomList = chatRoomRepository.GetByUserJid(jid);
        return GetChatRoomMembers(chatRoomList);
    }

    private List<ChatRoomMember> GetChatRoomMembers(List<ChatRoomInfo> rooms)
    {
        var result = new List<ChatRoomMember>();
        // All members of all rooms come from one query. Each room-uid group then runs on the
        // thread pool, so the order of the result can change from call to call. For example, rooms
        // A and B with 2 and 3 members give five entries in any order. Rooms with no members add
        // nothing.
        Parallel.ForEach(chatMemberRepository.Get(rooms.Select(x => x.GroupUid), (QueryPaging)null).Data.GroupBy(x => x.GroupUid),
            group =>
            {
                ChatRoomInfo room = rooms.FirstOrDefault(x => x.GroupUid == group.Key);
                // Member rows whose GroupUid matches none of the given rooms are dropped.
                if (room != null)
                {
                    foreach (var itm in group)
                    {
                        // List<T> is not safe for concurrent Add.
                        lock (result)
                        {
                            result.Add(new ChatRoomMember
                            {
                                Avatar = room.Photo,
                                RoomName = room.GroupUid,
                                BanUntil = itm.UntilDate,
                                Jid = itm.Jid,
                                IsPushEnabled = itm.CanSendNotification,
                                UserLogin = itm.Login,
                                Type = room.Type.ToString()
                            });
                        }
                    }
                }
            });
        return result;
    }

    public bool CanCallToGroup(CanCallToRequest request)
    {
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.FromJid, "FromJid");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(request.ToJid, "ToJid");

        // Both jids are normalized before they are used for the lookup and the membership test.
        var fromUser = userRepository.GetByJids(new List<string> { request.FromJid.NormalizeJid() }).FirstOrDefault();
        // ToJid is the group identifier here; membership is checked for the caller's user id.
        return chatMemberRepository.IsMember(request.ToJid.NormalizeJid(), fromUser.Id);
    }

    public bool CanCallToUser(CanCallToRequest request)
    {
        return false;
    }

    /// <summary>
    /// New jids are looked up and saved one at a time, so members saved before a failing save stay
    /// in the room.
    /// </summary>
    public void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId)
    {
        ArgumentValidation.ThrowIfNull(roomMember, "Room");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
        CheckRoomAccess(roomMember.RoomName, userId);
        var chattRoom = GetRoomMembers(roomMember.RoomName, userId);
        // This filter compares the jids exactly as given. Normalization happens only afterwards,
        // for the user lookup and the stored Jid.
        var newContacts = roomMember.MembersJid.Where(j => !chattRoom.MembersJid.Contains(j));
        foreach (var item in newContacts)
        {
            var normlizedContact = userRepository.GetByJids(new List<string> { item.NormalizeJid() }).FirstOrDefault();
            // A jid with no matching user record is skipped.
            if (normlizedContact == null)
            {
                continue;
            }

            var member = new ChatMember
            {
                GroupUid = roomMember.RoomName,
                Jid = item.NormalizeJid(),
                UserId = normlizedContact.Id,
                Login = normlizedContact.Login,
                Name = normlizedContact.Name,
                IsEnabled = true,
                IsAdmin = normlizedContact.Jid == roomMember.OwnerJid.NormalizeJid()
            };
            chatMemberRepository.Save(new List<ChatMember> { member });
        }
    }

    /// <summary>
    /// Unlike the bulk add, Avatar and Description are required, and an unknown jid throws instead
    /// of being skipped.
    /// </summary>
    public void AddEoChatGroupMember(ChatRoomMember roomMember, long userId)
    {
        ArgumentValidation.ThrowIfNull(roomMember, "Room");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Avatar, "Avatar");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Description, "Description");
        // The default login is written into the caller's object before the access check, so it
        // stays changed even when that check throws.
        if (string.IsNullOrEmpty(roomMember.UserLogin))
        {
            roomMember.UserLogin = roomMember.Jid.NormalizeJid();
        }

        CheckRoomAccess(roomMember.RoomName, userId);
        var chattRoom = GetRoomMembers(roomMember.RoomName, userId);
        // A jid that is already a member returns silently, and its stored row is not updated.
        if (chattRoom.MembersJid.Contains(roomMember.Jid))
        {
            return;
        }

        var room = chatRoomRepository.Get(roomMember.RoomName);

        var normClerztContact = userRepository.GetByJids(new List<string> { roomMember.Jid.NormalizeJid() }).FirstOrDefault();
        if (normClerztContact == null)
        {
            throw new InvalidOperationException("user not found");
        }

        // The room's OwnerId is passed so the mapper can set the member's rights from the owner.
        var member = UserHelpers.MapChatMember(normClerztContact, roomMember, room.OwnerId);
        chatMemberRepository.Save(new List<ChatMember> { member });
    }

    /// <summary>
    /// Only the room name is read from roomMember. The removal goes to the room repository's Delete
    /// together with the acting user's id.
    /// </summary>
    public void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userid)
    {
        ArgumentValidation.ThrowIfNull(roomMember, "Room");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
        CheckRoomAccess(roomMember.RoomName, userid);

        chatRoomRepository.Delete(roomMember.RoomName, userid);
    }

    public void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId)
    {
        ArgumentValidation.ThrowIfNull(roomMember, "Room");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
        CheckRoomAccess(roomMember.RoomName, userId);
        // Removal goes through the member repository, keyed by room uid and the jid as given.
        chatMemberRepository.DeleteMember(roomMember.RoomName, roomMember.Jid);
    }

    public void BanEoChatGroupMember(ChatRoomMember roomMember, long userId)
    {
        ArgumentValidation.ThrowIfNull(roomMember, "Room");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
        ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
        // BanUntil must be set; a null value is rejected before the owner check runs.
        ArgumentValidation.ThrowIfNull(roomMember.BanUntil, "BanUntil");
        // The owner check runs after all argument checks. A non-owner member is refused here, even
        // though other member operations accept any member.
        if (!CheckIsOwnerRoomAccess(roomMember.RoomName, userId))
        {
            throw new AccessDeniedException($"User {userId} not a owner group {roomMember.RoomName}");
        }

        var member = chatMemberRepository.Get(roomMember.RoomName, roomMember.Jid);
        if (member == null)
        {
            return;
        }
        // The ban is stored as the member's UntilDate; a jid that is not in the room is ignored.
        member.UntilDate = roomMember.BanUntil;
        chatMemberRepository.Save(new List<ChatMember> { member });
    }

    /// <summary>
    /// The latest recorded activity of the user, or null when none is stored.
    /// </summary>
    public DateTime? GetLastActiveDate(long userId)
    {
        // Ids of 0 or below throw. The query sorts by date descending and takes at most one row,
        // so SingleOrDefault sees zero or one row and gives null for a user with no activity.
        ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");

        const string sql = @"SELECT ""LastActiveDate"" FROM public.""AppDateLog"" WHERE ""UserId"" = :userId ORDER BY ""LastActiveDate"" DESC LIMIT 1";
        using IDbConnection connection = GetConnection();
        return connection.Query<DateTime?>(sql, new { userId }).SingleOrDefault();
    }

    /// <summary>
    /// Adds a row with the current UTC time (to the millisecond, as the SQL Server format kept it).
    /// </summary>
    public void InsertLastActiveDate(long userId)
    {
        ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");

        // For example, 12:00:00.1234567 is stored as 12:00:00.123.
        var lastActiveDate = TruncateToMilliseconds(DateTime.UtcNow);
        const string sql = @"INSERT INTO public.""AppDateLog"" (""UserId"", ""LastActiveDate"") VALUES (:userId, :lastActiveDate)";
        using IDbConnection connection = GetConnection();
        connection.Execute(sql, new { userId, lastActiveDate });
    }

    /// <summary>
    /// Deletes the rows older than the current UTC time minus the given days.
    /// </summary>
    public void DeleteLastActiveDate(int days)
    {
        ArgumentValidation.ThrowIfZeroOrNegative(days, "days");

        // With days set to 30, rows older than now minus 30 days are deleted. The comparison is
        // strict, so a row exactly at the cutoff stays.
        var cutoff = TruncateToMilliseconds(DateTime.UtcNow.AddDays(-days));
        const string sql = @"DELETE FROM public.""AppDateLog"" WHERE ""LastActiveDate"" < :cutoff";
        using IDbConnection connection = GetConnection();
        connection.Execute(sql, new { cutoff });
    }

    /// <summary>
    /// True when the login has at least one enabled chat device.
    /// </summary>
    public bool HasApplication(string login)
    {
        ArgumentValidation.ThrowIfNullOrEmpty(login, "login");

        const string sql = @"SELECT EXISTS(SELECT 1 FROM public.""ChatDevices"" d
            INNER JOIN public.""Users"" u ON u.""Id"" = d.""UserId""
            WHERE u.""Login"" = :login AND d.""Enabled"" = true)";
        using IDbConnection connection = GetConnection();
        // EXISTS always returns exactly one row, so SingleOrDefault yields that boolean and never
        // the default from an empty result.
        return connection.Query<bool>(sql, new { login }).SingleOrDefault();
    }

    /// <summary>
    /// Adds a position of the contact, stamped with the current UTC time; coordinates are kept to six
    /// decimals as the SQL Server statement wrote them.
    /// </summary>
    public void AddGeolocation(ChatUserGeolocation location)
    {
        ArgumentValidation.ThrowIfNull(location, nameof(location));

        const string sql = @"INSERT INTO public.""ChatGeolocation"" (""ContactId"", ""Latitide"", ""Longitude"", ""Address"", ""Timestamp"", ""LocationNotAllowed"")
            VALUES (:contactId, :latitide, :longitude, :address, timezone('utc', now()), :locationNotAllowed)";
        using IDbConnection connection = GetConnection();
        // The Timestamp is set by the database clock, not by the application. Rounding uses
        // AwayFromZero, so 37.1234567 is stored as 37.123457.
        connection.Execute(sql, new
        {
            contactId = location.ContactId,
            latitide = Math.Round(location.Latitide, 6, MidpointRounding.AwayFromZero),
            longitude = Math.Round(location.Longitude, 6, MidpointRounding.AwayFromZero),
            address = location.Address,
            locationNotAllowed = location.LocationNotAllowed
        });
    }

    /// <summary>
    /// The latest position (highest Id) of each of the contacts; an empty list for no contacts.
    /// </summary>
    public List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds)
    {
        // A null list throws, while an empty list returns an empty result without a query.
        ArgumentValidation.ThrowIfNull(contactsIds, nameof(contactsIds));

        if (contactsIds.Count == 0)
        {
            return new List<ChatUserGeolocation>();
        }

        // The correlated subquery keeps only the row with the highest Id for each contact.
        // Contacts with no rows are missing from the result, and a contact id listed twice still
        // yields one row.
        const string sql = @"SELECT c.""Id"", c.""ContactId"", c.""Latitide"", c.""Longitude"", c.""Address"", c.""LocationNotAllowed""
            FROM public.""ChatGeolocation"" c
            WHERE c.""ContactId"" = ANY(:contactsIds)
              AND c.""Id"" = (SELECT max(c2.""Id"") FROM public.""ChatGeolocation"" c2 WHERE c2.""ContactId"" = c.""ContactId"")";
        using IDbConnection connection = GetConnection();
        return connection.Query<ChatUserGeolocation>(sql, new { contactsIds = contactsIds.ToArray() }).ToList();
    }

    /// <summary>
    /// The user's rooms (of the given types; null for any), each with its members.
    /// </summary>
    public ChatRoomData GetChatMembers(long userId, List<string> groupType = null)
    {
        // Ids of 0 or below throw. A null groupType is passed through to the room repository as no
        // type filter.
        ArgumentValidation.ThrowIfZeroOrNegative(userId, "actionUserId");

        var rooms = chatRoomRepository.GetByUserId(
            new ChatGetByUserIdRequest { UserId = userId, GroupType = groupType }).Data;
        var result = new ChatRoomData();
        // result.Rooms is a new list that holds the same room objects, so the Members set in the
        // loop below show up through result.Rooms.
        result.Rooms = rooms.ToList();

        Parallel.ForEach(chatMemberRepository.Get(rooms.Select(x => x.GroupUid), (QueryPaging)null).Data.GroupBy(x => x.GroupUid),
            itm =>
            {
                var group = rooms.FirstOrDefault(x => x.GroupUid == itm.Key);
                if (group != null)
                {
                    // Each group writes to a different room object, which is why this parallel
                    // loop uses no lock. Rooms without member rows keep whatever Members value the
                    // room repository returned.
                    group.Members = itm.ToList();
                }
            });
        return result;
    }

    private static DateTime TruncateToMilliseconds(DateTime dateTime)
    {
        // Removes the sub-millisecond ticks (10,000 ticks per millisecond) and keeps the original
        // Kind, so a UTC value stays UTC.
        return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerMillisecond, dateTime.Kind);
    }
}
