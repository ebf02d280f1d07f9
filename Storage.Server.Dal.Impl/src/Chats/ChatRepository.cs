/*
 * Stores chat-room membership and user activity data. The room-level methods validate their
 * arguments and check through the room repository that the acting user is a member of the room, or
 * its owner for bans. They then read or write members through the member, room and user
 * repositories. Member reads are fetched unpaged, grouped by room uid and matched to room records
 * in memory, in two places on parallel threads. A second group of methods runs SQL through Dapper
 * on connections from the base class for activity dates, device presence and geolocation, and
 * static helpers convert date kinds between UTC and local.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Validation;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;

namespace Storage.Server.Dal.Impl.Chats
{
    /// <summary>
    /// The base class gets the storage server connection name; the four injected repositories do
    /// the membership work, while the SQL methods open connections through GetConnection.
    /// </summary>
    public class ChatRepository : RepositoryBase, IChatRepository
    {
        private readonly IContactRepository _contactsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberRepository _chatMemberRepository;
        private long SystemVersion;

        public ChatRepository(IContactRepository contactsRepository, IUserRepository userRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberRepository chatMemberRepository)
            : base(ConstsRepositories.StorageServerConnection)
        {
           
            _contactsRepository = contactsRepository;
            _userRepository = userRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberRepository = chatMemberRepository;
        }


        /// <summary>
        /// Access is checked before the lookup, so a non-member gets AccessDeniedException instead
        /// of the silent return taken when the member record is missing. The member repository's
        /// Save takes a list, hence the one-item list.
        /// </summary>
        public void SetPushEnabled(bool isEnabled, string roomUid, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomUid, "RoomName");
            CheckRoomAccess(roomUid, userId);

            ChatMember member = _chatMemberRepository.Get(roomUid, userId);
            if (member == null)
            {
                return;
            }
            member.CanSendNotification = isEnabled;
            _chatMemberRepository.Save(new List<ChatMember>() { member });
        }

        /// <summary>
        /// Returns false when no member record exists, but throws first if the room repository says
        /// the user is not a member.
        /// </summary>
        public bool IsPushEnabled(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);
            ChatMember member = _chatMemberRepository.Get(roomName, userId);
            return member != null && member.CanSendNotification;
        }


        /// <summary>
        /// Passing null paging asks the member repository for every member of the room at once;
        /// only their jids are copied into the result, along with the room's owner jid and id.
        /// </summary>
        public ChatRoomMembers GetRoomMembers(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);

            ChatRoomInfo room = _chatRoomRepository.Get(roomName);
            var members = _chatMemberRepository.Get(roomName, (QueryPaging)null);

            var result = new ChatRoomMembers
            {
                MembersJid = members.Data.Select(x => x.Jid).ToList(),
                RoomName = roomName,
                OwnerJid = room.OwnerJid,
                RoomId = room.Id
            };
            return result;
        }

        /// <summary>
        /// Same checks and room lookup as GetRoomMembers, but no member query: MembersJid is an
        /// empty list and only the owner and id are filled.
        /// </summary>
        public ChatRoomMembers GetRoom(string roomName, long userId)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomName, "RoomName");
            CheckRoomAccess(roomName, userId);
            var room = _chatRoomRepository.Get(roomName);
            var result = new ChatRoomMembers
            {
                MembersJid = new List<string>(),
                RoomName = roomName,
                OwnerJid = room.OwnerJid,
                RoomId = room.Id
            };
            return result;
        }

        /// <summary>
        /// True only when the room exists and its OwnerId equals userId; a missing room gives a
        /// null OwnerId, which never equals a long, so the result is false.
        /// </summary>
        private bool CheckIsOwnerRoomAccess(string roomName, long userId)
        {
            var room = _chatRoomRepository.Get(roomName);
            return room?.OwnerId == userId;
        }

        /// <summary>
        /// The membership test is delegated to the room repository; the thrown message carries both
        /// the user id and the room name.
        /// </summary>
        private void CheckRoomAccess( string roomName, long userId)
        {
            if (!_chatRoomRepository.IsMember(roomName, userId))
            {
                throw new AccessDeniedException($"User {userId} not a member group {roomName}");
            }
            
        }

        /// <summary>
        /// Null or empty jid throws InvalidDataException; a whitespace-only jid passes through to
        /// the room query.
        /// </summary>
        public List<ChatRoomMember> GetEoChatGroups(string jid)
        {
            if (string.IsNullOrEmpty(jid))
            {
                throw new InvalidDataException("Jid and login is null or empty!!!");
            }

            List<ChatRoomInfo> chatRoomList = _chatRoomRepository.GetByUserJid(jid);
            return GetChatRoomMembers(chatRoomList);
        }

        /// <summary>
        /// One unpaged member query covers all the rooms, and its results are grouped by GroupUid.
        /// Each group runs on a parallel thread and is matched to its room by a linear search;
        /// groups with no matching room are dropped. The lock is needed because List&lt;T&gt;.Add
        /// is not thread-safe, and the output order follows thread scheduling, not the room list.
        /// Example: rooms A and B with members a1, a2 and b1 give three entries in any order.
        /// </summary>
        private List<ChatRoomMember> GetChatRoomMembers(List<ChatRoomInfo> rooms)
        {
            var result = new List<ChatRoomMember>();
            Parallel.ForEach(_chatMemberRepository.Get(rooms.Select(x => x.GroupUid), (QueryPaging)null).Data.GroupBy(x => x.GroupUid),
                group =>
              {
                  ChatRoomInfo room = rooms.FirstOrDefault(x => x.GroupUid == group.Key);
                  if (room != null)
                  {
                      foreach (var itm in group)
                      {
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


        /// <summary>
        /// The caller's jid is normalized and resolved to a user. The normalized target jid is then
        /// used as the room key for the member repository's membership test with that user's id.
        /// </summary>
        public bool CanCallToGroup(CanCallToRequest request)
        {
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.FromJid, "FromJid");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(request.ToJid, "ToJid");
            
            var fromUser = _userRepository.GetByJids(new List<string> {request.FromJid.NormalizeJid()}).FirstOrDefault();
            return _chatMemberRepository.IsMember(request.ToJid.NormalizeJid(), fromUser.Id);

        }

        public bool CanCallToUser(CanCallToRequest request)
        {
            return false;
        }


        /// <summary>
        /// Members are added one at a time, each with its own user lookup and save. A new member is
        /// marked admin when the resolved user's jid equals the normalized OwnerJid taken from the
        /// request, not from the stored room.
        /// </summary>
        public void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            CheckRoomAccess(roomMember.RoomName, userId);
            var chattRoom = GetRoomMembers(roomMember.RoomName, userId);
            // Compared as given, before normalization. Example: with stored members [a, b] and
            // requested [b, c], only c goes on to lookup and save.
            var newContacts = roomMember.MembersJid.Where(j => !chattRoom.MembersJid.Contains(j));
            foreach (var item in newContacts)
            {
                var normlizedContact = _userRepository.GetByJids(new List<string> { item.NormalizeJid() }).FirstOrDefault();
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
                _chatMemberRepository.Save(new List<ChatMember>() { member });
            }
        }

        /// <summary>
        /// Avatar and Description are required here. The method returns silently when the jid is
        /// already a member by raw string match, but throws InvalidOperationException when no user
        /// has the normalized jid. The record itself is built by UserHelpers.MapChatMember from the
        /// user, the request and the room's owner id.
        /// </summary>
        public void AddEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Avatar, "Avatar");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Description, "Description");
            if(String.IsNullOrEmpty(roomMember.UserLogin))
            {
                // This writes into the caller's object, so the defaulted login is visible to the
                // caller afterwards.
                roomMember.UserLogin = roomMember.Jid.NormalizeJid(); 
            }

            CheckRoomAccess(roomMember.RoomName, userId);
            var chattRoom = GetRoomMembers(roomMember.RoomName, userId);
            if (chattRoom.MembersJid.Contains(roomMember.Jid))
            {
                return;
            }
           
            var room = _chatRoomRepository.Get(roomMember.RoomName);

            var normClerztContact = _userRepository.GetByJids(new List<string> { roomMember.Jid.NormalizeJid() }).FirstOrDefault();
            if (normClerztContact == null)
            {
                throw new InvalidOperationException("user not found");
            }

            var member = UserHelpers.MapChatMember(normClerztContact, roomMember, room.OwnerId);
            _chatMemberRepository.Save(new List<ChatMember>() { member });
        }

        /// <summary>
        /// Takes a member list but deletes through the room repository with only the room name and
        /// acting user id; the request's MembersJid is not read.
        /// </summary>
        public void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userid)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            CheckRoomAccess(roomMember.RoomName, userid);

            _chatRoomRepository.Delete(roomMember.RoomName, userid);
        }

        /// <summary>
        /// Removes by room name and by the jid exactly as given, without normalization.
        /// </summary>
        public void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
            CheckRoomAccess(roomMember.RoomName, userId);
            _chatMemberRepository.DeleteMember(roomMember.RoomName, roomMember.Jid);
        }

        /// <summary>
        /// Unlike the other member operations, this requires ownership rather than membership. A
        /// missing member record returns without error; otherwise UntilDate is set from BanUntil
        /// and the record is saved.
        /// </summary>
        public void BanEoChatGroupMember(ChatRoomMember roomMember, long userId)
        {
            ArgumentValidation.ThrowIfNull(roomMember, "Room");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.RoomName, "RoomName");
            ArgumentValidation.ThrowIfNullOrWhiteSpace(roomMember.Jid, "Jid");
            ArgumentValidation.ThrowIfNull(roomMember.BanUntil, "BanUntil");
            if (!CheckIsOwnerRoomAccess(roomMember.RoomName, userId))
            {
                throw new AccessDeniedException($"User {userId} not a owner group {roomMember.RoomName}");
            }

            var member = _chatMemberRepository.Get(roomMember.RoomName, roomMember.Jid);
            if (member == null)
            {
                return;
            }
            member.UntilDate = roomMember.BanUntil;
            _chatMemberRepository.Save(new List<ChatMember>() { member });
        }



        /// <summary>
        /// Takes the newest row for the user; when the user has no rows, SingleOrDefault returns
        /// null.
        /// </summary>
        public DateTime? GetLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");

            var sql = "Select top 1 [LastActiveDate] from [dbo].[AppDateLog] with(nolock) where [UserId] = @userId order by [LastActiveDate] desc";
            using (IDbConnection connection = GetConnection())
            {
                return connection.Query<DateTime?>(sql, new { userId }).SingleOrDefault();
            }
        }

        /// <summary>
        /// Writes the current UTC time as text with millisecond precision, in the same pattern
        /// DeleteLastActiveDate uses for its cutoff.
        /// </summary>
        public void InsertLastActiveDate(long userId)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "UserId");

            string dateUtcFormat = "yyyy-MM-dd HH:mm:ss:fff";

            string sql =  $"Insert into [dbo].[AppDateLog] ([UserId],[LastActiveDate]) values ({userId}, '{DateTime.UtcNow.ToString(dateUtcFormat)}')";
            using (IDbConnection connection = GetConnection())
            {
                connection.Execute(sql.ToString(), new { userId });
            }
        }

        /// <summary>
        /// Zero or negative days throw first. The cutoff is now minus days in UTC: days = 30
        /// deletes every row logged more than 30 days before the call.
        /// </summary>
        public void DeleteLastActiveDate(int days)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(days, "days");

            string dateUtcFormat = "yyyy-MM-dd HH:mm:ss:fff";

            var sql = @"delete from [dbo].[AppDateLog] where [LastActiveDate] < '" + DateTime.UtcNow.AddDays(-days).ToString(dateUtcFormat) + "'";

            using (IDbConnection connection = GetConnection())
            {
                connection.Execute(sql, new { days });
            }
        }

        /// <summary>
        /// CASE over EXISTS always yields exactly one bit row, so SingleOrDefault returns true only
        /// when the login's user has at least one device row with Enabled = 1.
        /// </summary>
        public bool HasApplication(string login)
        {
            ArgumentValidation.ThrowIfNullOrEmpty(login, "login");

            var sql = @"SELECT CAST( 
                CASE WHEN EXISTS(SELECT * FROM [ChatDevices] d with(nolock)
				INNER JOIN [Users] u with(nolock) on u.Id = d.UserId
				where u.Login = @login and d.Enabled = 1) THEN 1  ELSE 0  END  AS BIT)";

            using (IDbConnection connection = GetConnection())
            {
                return connection.Query<bool>(sql, new { login }).SingleOrDefault();
            }
        }     


        /// <summary>
        /// Coordinates are formatted with six decimals and invariant culture so a comma decimal
        /// separator cannot enter the statement; 55.75 becomes 55.750000. Only Address is bound as
        /// a parameter, and the timestamp comes from the database server's UTC clock.
        /// </summary>
        public void AddGeolocation(ChatUserGeolocation location)
        {
            ArgumentValidation.ThrowIfNull(location, nameof(location));

            var sql = $"INSERT INTO [dbo].[ChatGeolocation] ([ContactId], [Latitide], [Longitude], [Address], [Timestamp], [LocationNotAllowed]) " +
                $"VALUES ({location.ContactId}, {location.Latitide.ToString("0.000000", CultureInfo.InvariantCulture)}, {location.Longitude.ToString("0.000000", CultureInfo.InvariantCulture)}, " +
                $"@Address, GETUTCDATE(), {(location.LocationNotAllowed ? 1 : 0)})";
            using (IDbConnection connection = GetConnection())
            {
                connection.Execute(sql, new { location.Address });
            }
        }

        /// <summary>
        /// The early return for an empty list keeps the IN clause from being empty. For each
        /// contact, the correlated subquery keeps only the row with the highest Id. Example: ids
        /// [3, 7] build IN (3,7) and return at most two rows.
        /// </summary>
        public List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds)
        {
            ArgumentValidation.ThrowIfNull(contactsIds, nameof(contactsIds));

            if (contactsIds.Count == 0)
            {
                return new List<ChatUserGeolocation>();
            }

            string sql = " SELECT [Id], [ContactId], [Latitide], [Longitude], [Address], [LocationNotAllowed]";
            sql += " FROM [dbo].[ChatGeolocation] c(nolock)";
            sql += " where [ContactId] in (" + string.Join(",", contactsIds) + ") ";
            sql += " and Id = (select max(c2.id) FROM [dbo].[ChatGeolocation] c2(nolock) where c2.[ContactId] =c.ContactId)";

            using (IDbConnection connection = GetConnection())
            {
                return connection.Query<ChatUserGeolocation>(sql, new { }).ToList();
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the room query gives no data. Otherwise every
        /// member of every room the user belongs to is wrapped in a ChatMemberInfo.
        /// </summary>
        public List<ChatMemberInfo> GetChatMembersInfo(long actionUserId, List<UserType> memberUserTypes)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(actionUserId, "actionUserId");

            var rooms = _chatRoomRepository.GetByUserId(new ChatGetByUserIdRequest { UserId = actionUserId })?.Data;
            if (rooms == null)
            {
                return null;
            }

            var members = _chatMemberRepository.Get(rooms.Select(x => x.GroupUid), (QueryPaging)null).Data;

            var membersInfo = members.Select(x => new ChatMemberInfo { Member = x }).ToList();

            return membersInfo;
        }

        /// <summary>
        /// The optional groupType is passed on to the room query as a filter. Each room's Members
        /// list is then filled from its group on parallel threads without a lock, since each group
        /// has a distinct key and so updates a different room. Rooms with no members keep whatever
        /// Members value the room repository returned.
        /// </summary>
        public ChatRoomData GetChatMembers(long userId, List<string> groupType = null)
        {
            ArgumentValidation.ThrowIfZeroOrNegative(userId, "actionUserId");

            var rooms = _chatRoomRepository.GetByUserId(
                new ChatGetByUserIdRequest { UserId = userId, GroupType = groupType }).Data;
            var result = new ChatRoomData();
            result.Rooms = rooms.ToList();

            Parallel.ForEach(_chatMemberRepository.Get(rooms.Select(x => x.GroupUid), (QueryPaging)null).Data.GroupBy(x => x.GroupUid),
                itm =>
                {
							var group = rooms.FirstOrDefault(x => x.GroupUid == itm.Key);
							if (group != null)
							{
								group.Members = itm.ToList();
							}
						
                });
            return result;
        }

        /// <summary>
        /// An unspecified kind is treated as UTC and returned as local time; values already marked
        /// Utc or Local pass through unchanged.
        /// </summary>
        protected static DateTime SpecifyDateTime(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Unspecified)
            {
                return dateTime;
            }
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Null stays null; a value goes through the non-nullable overload.
        /// </summary>
        protected static DateTime? SpecifyDateTime(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }
            return SpecifyDateTime(dateTime.Value);
        }

        /// <summary>
        /// Here an unspecified kind is assumed to be local before conversion, the opposite of
        /// SpecifyDateTime. Utc input comes back unchanged and Local input is converted.
        /// </summary>
        protected static DateTime ToUniversalTime(DateTime dateTime)
        {
            if (dateTime.Kind != DateTimeKind.Unspecified)
            {
                return dateTime.ToUniversalTime();
            }
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// Null stays null; a value goes through the non-nullable overload.
        /// </summary>
        protected static DateTime? ToUniversalTime(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }
            return ToUniversalTime(dateTime.Value);
        }
    }
}
