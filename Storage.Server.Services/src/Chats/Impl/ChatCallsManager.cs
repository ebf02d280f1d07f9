/*
 * Tracks live chat calls in an in-memory dictionary keyed by group and call uid, and mirrors each
 * change into a calls repository (start and end) and a history repository (one action row per
 * join, leave, invite or removal). StartCall either joins an existing room or builds a new one;
 * CreateNewCall then persists it and pushes invites over the message bus. The stop and remove
 * methods mark participant statuses and then call TryRemoveEmptyRoom, which ends the call once
 * fewer than two participants remain. A timer periodically ends rooms older than a fixed age. The
 * list queries read persisted calls and resolve members through the user repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Chats.Entities;

namespace Storage.Server.Services.Chats.Impl
{
    public class ChatCallsManager : IChatCallsManager
    {
        /// <summary>
        /// Live rooms keyed by GetCallRoomKey. A call stays reachable by the mutating methods only
        /// while its entry is here; removal happens on initiator exit, on the room emptying, or by
        /// age.
        /// </summary>
        private readonly ConcurrentDictionary<string, CallRoom> _callRooms;
        /// <summary>
        /// Held in a field so the timer stays referenced for the manager's lifetime and keeps
        /// firing.
        /// </summary>
        private readonly Timer _clearTimer;
        private readonly IRabbitMqService _bus;
        private readonly IChatCallsRepository _callsRepository;
        private readonly IChatCallsHistoryRepository _callsHistoryRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Maximum room age in seconds: 43200 is 12 hours. It also sets the timer period: 1000 *
        /// 43200 / 2 = 21,600,000 ms, or 6 hours.
        /// </summary>
        private int _clearThresoldSeconds = 43200;

        public ChatCallsManager(IRabbitMqService bus, IChatCallsRepository callsRepository, IChatCallsHistoryRepository callsHistoryRepository, IUserRepository userRepository)
        {
            _bus = bus;
            _callsRepository = callsRepository;
            _callsHistoryRepository = callsHistoryRepository;
            _userRepository = userRepository;
            _callRooms = new ConcurrentDictionary<string, CallRoom>();
            // A due time of 0 makes the first sweep run immediately on construction; later sweeps
            // run every half threshold.
            _clearTimer = new Timer(ClearTimerCallback, null, 0, 1000 * _clearThresoldSeconds / 2);
        }

        /// <summary>
        /// The caller's list is modified in place: the caller's jid is appended when absent.
        /// </summary>
        public void StartCall(User contextUser, string groupUid, string callUid, List<string> participantList, CallType callType)
        {
            // A second StartCall for the same group and call uid turns into a join, so duplicate
            // starts never create a second room.
            if (_callRooms.TryGetValue(GetCallRoomKey(groupUid, callUid), out var existingRoom))
            {
                Join(existingRoom, contextUser);
                return;
            }

            if (!participantList.Contains(contextUser.Jid))
            {
                participantList.Add(contextUser.Jid);
            }

            // Only the initiator starts Active; everyone else is WaitingForInvite until
            // NotificateUsers sends their push and marks them Invited.
            var room = new CallRoom
            {
                Participants = participantList.Select(jid => new CallRoomParticipant
                {
                    UserJid = jid,
                    Status = jid == contextUser.Jid ? CallRoomParticipantStatus.Active : CallRoomParticipantStatus.WaitingForInvite,
                    AddedToGroupTime = DateTime.UtcNow
                }).ToList(),
                RoomUid = groupUid,
                CallType = CallRoomExtensions.ToCallChatTypes(callType),
                CreateTime = DateTime.UtcNow,
                InitiatorJid = contextUser.Jid,
                InitiatorId = contextUser.Id,
                originalCallType = callType.ToString(),
                CallUid = callUid
            };

            CreateNewCall(room);
        }

        /// <summary>
        /// Ends the call for everyone when the initiator stops it; any other caller only leaves.
        /// </summary>
        public void StopCall(User contextUser, string groupUid, string callUid)
        {
            string key = GetCallRoomKey(groupUid, callUid);

            if (_callRooms.TryGetValue(key, out var room))
            {
                if (room.InitiatorId == contextUser.Id)
                {
                    // RemoveAllUsers records a Removed action for every participant, including the
                    // initiator, before ending the call.
                    RemoveAllUsers(contextUser, groupUid, callUid, room);
                    return;
                }
                else
                {
                    // A caller who is not in the room gets no history row, but the empty-room
                    // check below still runs.
                    var participant = room.Participants.FirstOrDefault(p => p.UserJid == contextUser.Jid);

                    if (participant != null)
                    {
                        participant.Status = CallRoomParticipantStatus.Leaved;
                        _callsHistoryRepository.Save(new ChatCallActionEntity
                        {
                            ChatCallId = key,
                            GroupUid = groupUid,
                            CallUid = callUid,
                            SubjectId = contextUser.Id,
                            ActionType = ActionType.Leaved,
                            ObjectId = contextUser.Id,
                            Time = DateTime.UtcNow
                        });
                    }
                }

                TryRemoveEmptyRoom(groupUid, callUid, room);
                return;
            }

            // With no live room, the repository is still told to end the call, so stopping a call
            // that was already swept or finished still reaches storage.
            _callsRepository.EndCall(GetCallRoomKey(groupUid, callUid));
        }

        /// <summary>
        /// Only the initiator may remove members. Naming the initiator among the members to remove
        /// ends the whole call.
        /// </summary>
        public void RemoveUsersFromCallRoom(User contextUser, string groupUid, string callUid, List<string> membersToRemove)
        {
            string key = GetCallRoomKey(groupUid, callUid);

            if (!_callRooms.TryGetValue(key, out var room))
            {
                throw new ArgumentException("There is no such calls with GroupUid " + groupUid + " and CallUid " + callUid);
            }

            if (room.InitiatorId != contextUser.Id)
            {
                throw new AccessDeniedException("You have no rights to delete members");
            }

            if (membersToRemove.Contains(room.InitiatorJid))
            {
                RemoveAllUsers(contextUser, groupUid, callUid, room);
                return;
            }

            var participantsToRemove = room.Participants.Where(p => membersToRemove.Contains(p.UserJid)).ToList();
            // Participants are resolved to user ids in a single query. A participant whose jid has
            // no user record makes the dictionary indexer throw KeyNotFoundException, after
            // earlier participants in the loop were already marked Removed.
            var userIdsByJid = _userRepository.GetByJids(participantsToRemove.Select(p => p.UserJid).ToList())
                .ToDictionary(u => u.Jid, u => u.Id);

            foreach (var participant in participantsToRemove)
            {
                participant.Status = CallRoomParticipantStatus.Removed;
                _callsHistoryRepository.Save(new ChatCallActionEntity
                {
                    ChatCallId = key,
                    GroupUid = groupUid,
                    CallUid = callUid,
                    SubjectId = contextUser.Id,
                    ActionType = ActionType.Removed,
                    ObjectId = userIdsByJid[participant.UserJid],
                    Time = DateTime.UtcNow
                });
            }

            TryRemoveEmptyRoom(groupUid, callUid, room);
        }

        /// <summary>
        /// Unlike StopCall, this throws when the room is not live, and it compares jids rather than
        /// ids to detect the initiator.
        /// </summary>
        public void RemoveUserFromCall(User contextUser, string groupUid, string callUid)
        {
            string key = GetCallRoomKey(groupUid, callUid);

            if (!_callRooms.TryGetValue(key, out var room))
            {
                throw new ArgumentException("There is no such calls with GroupUid " + groupUid + " and CallUid " + callUid);
            }

            if (contextUser.Jid == room.InitiatorJid)
            {
                RemoveAllUsers(contextUser, groupUid, callUid, room);
                return;
            }

            var participant = room.Participants.FirstOrDefault(p => p.UserJid == contextUser.Jid);

            // A caller who is not in the room is ignored: nothing is recorded and the room is not
            // checked for emptiness.
            if (participant == null)
            {
                return;
            }

            participant.Status = CallRoomParticipantStatus.Leaved;
            _callsHistoryRepository.Save(new ChatCallActionEntity
            {
                ChatCallId = key,
                GroupUid = groupUid,
                CallUid = callUid,
                SubjectId = contextUser.Id,
                ActionType = ActionType.Leaved,
                ObjectId = contextUser.Id,
                Time = DateTime.UtcNow
            });

            TryRemoveEmptyRoom(groupUid, callUid, room);
        }

        /// <summary>
        /// Returns every live room in which the user's participant entry reports IsIncoming. Rooms
        /// without such an entry for the user are skipped.
        /// </summary>
        public List<CallRoom> GetIncoming(User user)
        {
            return _callRooms.Values
                .Where(r => r.Participants.Where(p => p.IsIncoming).Select(p => p.UserJid).Contains(user.Jid))
                .ToList();
        }

        /// <summary>
        /// Pages through persisted calls for one user id. For each call, the member ids come from
        /// the history repository and are then mapped to jids.
        /// </summary>
        public EnumerablePaging<CallInfo> GetRooms(User user, int pageSize, int offset)
        {
            var paging = new QueryPaging
            {
                Offset = offset,
                PageSize = pageSize
            };

            var calls = _callsRepository.GetCallsByUserId(new GetUserCallsRequest
            {
                Paging = paging,
                UserId = user.Id
            });

            var result = new List<CallInfo>();

            foreach (var room in calls.Data)
            {
                var memberIds = _callsHistoryRepository.GetCallMembers(room.ChatCallId);
                var members = _userRepository.GetByIds(memberIds).ToList();

                result.Add(new CallInfo
                {
                    GroupUid = room.GroupUid,
                    CallUid = room.CallUid,
                    Start = room.Created,
                    End = room.Ended,
                    Duration = GetCallDuration(room.Created, room.Ended),
                    OwnerJid = members.FirstOrDefault(u => u.Id == room.InitiatorId)?.Jid,
                    Type = CallRoomExtensions.ToCallChatTypes(room.CallType),
                    Members = members.Select(u => u.Jid).ToList()
                });
            }

            return new EnumerablePaging<CallInfo>
            {
                TotalCount = calls.TotalCount,
                Data = result
            };
        }

        /// <summary>
        /// The jid list is modified in place so the caller is always among the filtering
        /// participants. Jids with no user record drop out of the id list without error.
        /// </summary>
        public EnumerablePaging<CallInfo> GetCallHistory(User user, List<string> userJids, int offset, int pageSize)
        {
            if (!userJids.Contains(user.Jid))
            {
                userJids.Add(user.Jid);
            }

            var users = _userRepository.GetByJids(userJids).ToList();

            var paging = new QueryPaging
            {
                PageSize = pageSize,
                Offset = offset
            };

            var request = new GetCallsByParticipantsRequest
            {
                Paging = paging,
                UserIds = users.Select(u => u.Id).ToList()
            };

            var calls = _callsRepository.GetCallsByParticipants(request);
            var data = new List<CallInfo>();
            // The result wraps the same list object that the loop fills, so returning it after the
            // loop carries all entries.
            var result = new EnumerablePaging<CallInfo>
            {
                TotalCount = calls.TotalCount,
                Data = data
            };

            foreach (var room in calls.Data)
            {
                var memberIds = _callsHistoryRepository.GetCallMembers(room.ChatCallId);
                var members = _userRepository.GetByIds(memberIds).ToList();

                data.Add(new CallInfo
                {
                    GroupUid = room.GroupUid,
                    CallUid = room.CallUid,
                    Start = room.Created,
                    End = room.Ended,
                    Duration = GetCallDuration(room.Created, room.Ended),
                    OwnerJid = members.FirstOrDefault(u => u.Id == room.InitiatorId)?.Jid,
                    Type = CallRoomExtensions.ToCallChatTypes(room.CallType),
                    Members = members.Select(u => u.Jid).ToList()
                });
            }

            return result;
        }

        public List<CallRoom> GetAllRooms()
        {
            return _callRooms.Values.ToList();
        }

        /// <summary>
        /// An ongoing call (no end) is measured up to now. A call that started 90 seconds ago with
        /// no end gives (int)90.0 = 90. Fractions of a second are truncated.
        /// </summary>
        private int GetCallDuration(DateTime start, DateTime? end)
        {
            return (int)((end ?? DateTime.UtcNow) - start).TotalSeconds;
        }

        /// <summary>
        /// Ends the call when fewer than two participants report IsTheoreticallyActive. For
        /// example, if only one such participant is left, the count is 1 &lt; 2, so that
        /// participant gets a Removed action and the call ends. Two or more keep the room open.
        /// </summary>
        private void TryRemoveEmptyRoom(string groupUid, string callUid, CallRoom room)
        {
            var activeParticipants = room.Participants.Where(p => p.IsTheoreticallyActive).ToList();

            if (activeParticipants.Count >= 2)
            {
                return;
            }

            foreach (var participant in activeParticipants)
            {
                // Looked up one jid at a time. A jid with no user record gets no history row, but
                // the call is still ended below.
                var user = _userRepository.GetByJids(new[] { participant.UserJid })?.FirstOrDefault();

                if (user != null)
                {
                    _callsHistoryRepository.Save(new ChatCallActionEntity
                    {
                        ChatCallId = GetCallRoomKey(groupUid, callUid),
                        GroupUid = groupUid,
                        CallUid = callUid,
                        SubjectId = 72L,
                        ActionType = ActionType.Removed,
                        ObjectId = user.Id,
                        Time = DateTime.UtcNow
                    });
                }
            }

            // The call is ended in storage before the dictionary entry is dropped, and both use
            // the same key built from the room's group and call uid.
            _callsRepository.EndCall(GetCallRoomKey(room.RoomUid, room.CallUid));
            _callRooms.TryRemove(GetCallRoomKey(groupUid, callUid), out _);
        }

        /// <summary>
        /// Writes a Removed row for every participant that resolves to a user, with the caller as
        /// subject regardless of each participant's status, then ends the call and drops the room.
        /// </summary>
        private void RemoveAllUsers(User contextUser, string groupUid, string callUid, CallRoom room)
        {
            foreach (var user in _userRepository.GetByJids(room.Participants.Select(p => p.UserJid).ToList()))
            {
                _callsHistoryRepository.Save(new ChatCallActionEntity
                {
                    ChatCallId = GetCallRoomKey(groupUid, callUid),
                    GroupUid = groupUid,
                    CallUid = callUid,
                    SubjectId = contextUser.Id,
                    ActionType = ActionType.Removed,
                    ObjectId = user.Id,
                    Time = DateTime.UtcNow
                });
            }

            _callsRepository.EndCall(GetCallRoomKey(groupUid, callUid));
            _callRooms.TryRemove(GetCallRoomKey(groupUid, callUid), out _);
        }

        /// <summary>
        /// Public so that callers holding a room object can join directly; StartCall routes here
        /// for existing rooms.
        /// </summary>
        public void Join(CallRoom room, User user)
        {
            var participant = room.Participants.FirstOrDefault(p => p.UserJid == user.Jid);

            if (participant != null)
            {
                // Blocked participants cannot rejoin; the exception reaches StartCall's caller.
                if (participant.Status == CallRoomParticipantStatus.Blocked)
                {
                    throw new AccessDeniedException("You have been blocked");
                }

                // Rejoining while already Active records nothing, so repeated joins do not add
                // duplicate Entered rows.
                if (participant.Status == CallRoomParticipantStatus.Active)
                {
                    return;
                }

                // Any other status (Leaved, Removed, Invited and so on) becomes Active again, with
                // an Entered action.
                participant.Status = CallRoomParticipantStatus.Active;
                _callsHistoryRepository.Save(new ChatCallActionEntity
                {
                    ChatCallId = GetCallRoomKey(room.RoomUid, room.CallUid),
                    GroupUid = room.RoomUid,
                    CallUid = room.CallUid,
                    SubjectId = user.Id,
                    ActionType = ActionType.Entered,
                    ObjectId = user.Id,
                    Time = DateTime.UtcNow
                });
                return;
            }

            // A user who was never listed is appended as Active. The list is the room's own, so
            // the change is immediately visible to all readers of the dictionary.
            room.Participants.Add(new CallRoomParticipant
            {
                UserJid = user.Jid,
                Status = CallRoomParticipantStatus.Active,
                AddedToGroupTime = DateTime.UtcNow
            });

            _callsHistoryRepository.Save(new ChatCallActionEntity
            {
                ChatCallId = GetCallRoomKey(room.RoomUid, room.CallUid),
                GroupUid = room.RoomUid,
                CallUid = room.CallUid,
                SubjectId = user.Id,
                ActionType = ActionType.Entered,
                ObjectId = user.Id,
                Time = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Persists and notifies only when this call actually inserted the room.
        /// </summary>
        public void CreateNewCall(CallRoom room)
        {
            string key = GetCallRoomKey(room);

            // An existing key raises ArgumentException. If another thread inserts between this
            // check and TryAdd, TryAdd returns false and the method returns silently, without
            // saving or notifying.
            if (_callRooms.ContainsKey(key))
            {
                throw new ArgumentException("Room " + key + " already exists!");
            }

            if (_callRooms.TryAdd(key, room))
            {
                SaveStartActionToRepository(room);
                NotificateUsers(room);
            }
        }

        /// <summary>
        /// Writes the call entity first, then one history row per participant that resolves to a
        /// user: Created for the initiator, and Invited (with the initiator as subject) for
        /// everyone else.
        /// </summary>
        private void SaveStartActionToRepository(CallRoom room)
        {
            _callsRepository.StartCall(CallRoomExtensions.ToCallEntity(room));

            foreach (var user in _userRepository.GetByJids(room.Participants.Select(p => p.UserJid).ToList()))
            {
                if (user.Id == room.InitiatorId)
                {
                    _callsHistoryRepository.Save(new ChatCallActionEntity
                    {
                        ChatCallId = GetCallRoomKey(room.RoomUid, room.CallUid),
                        GroupUid = room.RoomUid,
                        CallUid = room.CallUid,
                        SubjectId = user.Id,
                        ActionType = ActionType.Created,
                        ObjectId = user.Id,
                        Time = DateTime.UtcNow
                    });
                }
                else
                {
                    _callsHistoryRepository.Save(new ChatCallActionEntity
                    {
                        ChatCallId = GetCallRoomKey(room.RoomUid, room.CallUid),
                        GroupUid = room.RoomUid,
                        CallUid = room.CallUid,
                        SubjectId = room.InitiatorId,
                        ActionType = ActionType.Invited,
                        ObjectId = user.Id,
                        Time = DateTime.UtcNow
                    });
                }
            }
        }

        /// <summary>
        /// Sends one push per WaitingForInvite participant, addressed through ReceiverJid. The
        /// Participants field lists only Active jids, which at creation is just the initiator.
        /// </summary>
        private void NotificateUsers(CallRoom room)
        {
            // The participant list is copied before the loop. Each participant is marked Invited
            // after its publish, so a later call finds no one left waiting and sends nothing
            // twice.
            foreach (var participant in room.Participants.Where(p => p.Status == CallRoomParticipantStatus.WaitingForInvite).ToList())
            {
                _bus.Publish(new CallPushNotificationMessage
                {
                    RoomUid = room.RoomUid,
                    CallUid = room.CallUid,
                    CallType = room.CallType,
                    InitiatorJid = room.InitiatorJid,
                    Participants = room.Participants
                        .Where(p => p.Status == CallRoomParticipantStatus.Active)
                        .Select(p => p.UserJid)
                        .ToList(),
                    ReceiverJid = participant.UserJid
                });

                participant.Status = CallRoomParticipantStatus.Invited;
            }
        }

        /// <summary>
        /// The key joins the two uids with an underscore, so group g1 and call c7 give "g1_c7".
        /// This string is both the dictionary key and the ChatCallId in both repositories.
        /// </summary>
        private string GetCallRoomKey(CallRoom room)
        {
            return room.RoomUid + "_" + room.CallUid;
        }

        private string GetCallRoomKey(string roomUid, string callUid)
        {
            return roomUid + "_" + callUid;
        }

        /// <summary>
        /// Sweeps rooms by creation time only, whatever their current activity: a room created more
        /// than 43200 seconds ago is ended.
        /// </summary>
        private void ClearTimerCallback(object obj)
        {
            DateTime redDate = DateTime.UtcNow.AddSeconds(-_clearThresoldSeconds);
            // The matches are copied to a list so the dictionary is not enumerated while entries
            // are being removed.
            var expiredRooms = _callRooms.Values.Where(r => r.CreateTime < redDate).ToList();

            if (!Storage.Server.Contracts.Helpers.Extensions.FastAny(expiredRooms))
            {
                return;
            }

            foreach (var expiredRoom in expiredRooms)
            {
                // EndCall runs only when this sweep actually removed the entry, so a room removed
                // concurrently by a stop or removal is not ended twice from here.
                if (_callRooms.TryRemove(GetCallRoomKey(expiredRoom), out _))
                {
                    _callsRepository.EndCall(GetCallRoomKey(expiredRoom));
                }
            }
        }
    }
}
