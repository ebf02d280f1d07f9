/*
 * Exposes authenticated HTTP endpoints under api/v2/Calls for starting and stopping calls,
 * removing members, listing incoming calls and rooms, and reading call history. Each action checks
 * its query or body input, throws on missing values and hands the work to IChatCallsManager,
 * passing CurrentUser so the manager acts for the caller. Call history is regrouped here, so that
 * calls with the same set of members merge into one entry holding each call's start time, type and
 * duration in seconds. The request and response shapes these actions use are declared after the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Services;
using Storage.Server.Services.Chats;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class CallsController : BaseControllerV2Disabled
    {
        /// <summary>
        /// Holds no call state itself; every action below forwards to this manager with CurrentUser
        /// as the acting user.
        /// </summary>
        private readonly IChatCallsManager _chatCallsManager;

        public CallsController(IChatCallsManager chatCallsManager)
        {
            _chatCallsManager = chatCallsManager;
        }

        [HttpGet]
        [Route("start")]
        public void StartCall(string userJid, string groupUid, string callUid, string type)
        {
            // Empty strings are rejected the same as null, and each raises ArgumentNullException
            // named after the parameter.
            if (string.IsNullOrEmpty(userJid)) throw new ArgumentNullException(nameof(userJid));
            if (string.IsNullOrEmpty(groupUid)) throw new ArgumentNullException(nameof(groupUid));
            if (string.IsNullOrEmpty(callUid)) throw new ArgumentNullException(nameof(callUid));
            // Parsing ignores case, so any casing of a CallType member name is accepted;
            // Enum.TryParse also accepts numeric text, including numbers that match no defined
            // member.
            if (Enum.TryParse<CallType>(type, true, out var parseType) == false) { throw new ArgumentException("Unknown call type '" + type + "'"); }

            // The member list here always has two entries, the other user's jid followed by the
            // caller's own jid.
            _chatCallsManager.StartCall(CurrentUser, groupUid, callUid, new List<string> { userJid, CurrentUser.Jid }, parseType);
        }

        [HttpPost]
        [Route("start")]
        public void StartCalls([FromBody] StartCallRequest request)
        {
            // The null-conditional makes a missing body fail here, with GroupUid as the name,
            // instead of raising a NullReferenceException.
            if (string.IsNullOrEmpty(request?.GroupUid)) throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid)) throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null) throw new Exception(nameof(request.Members));

            if (Enum.TryParse<CallType>(request.Type, true, out var callType) == false) { throw new ArgumentException("Unknown call type '" + request.Type + "'"); }

            // The caller is appended when absent, so the manager always receives the caller among
            // the members; for example, Members [a] posted by caller c becomes [a, c]. This
            // changes the bound request object itself.
            if (!request.Members.Contains(CurrentUser.Jid))
            {
                request.Members.Add(CurrentUser.Jid);
            }
            _chatCallsManager.StartCall(CurrentUser, request.GroupUid, request.CallUid, request.Members, callType);
        }

        [HttpGet]
        [Route("stop")]
        public void StopCall(string groupUid, string callUid)
        {
            if (string.IsNullOrEmpty(groupUid)) throw new ArgumentNullException(nameof(groupUid));
            if (string.IsNullOrEmpty(callUid)) throw new ArgumentNullException(nameof(callUid));

            // GET stop ends the call through StopCall, whereas the POST variant below goes through
            // RemoveUserFromCall.
            _chatCallsManager.StopCall(CurrentUser, groupUid, callUid);
        }

        [HttpPost]
        [Route("stop")]
        public void StopCalls([FromBody] CallDeleteMembersRequest request)
        {
            if (string.IsNullOrEmpty(request?.GroupUid)) throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid)) throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null) throw new Exception(nameof(request.Members));

            // Only the caller, the group uid and the call uid reach RemoveUserFromCall.
            _chatCallsManager.RemoveUserFromCall(CurrentUser, request.GroupUid, request.CallUid);
        }

        [HttpPost]
        [Route("DeleteMembers")]
        public void DeleteMembers([FromBody] CallDeleteMembersRequest request)
        {
            if (string.IsNullOrEmpty(request?.GroupUid)) throw new ArgumentNullException(nameof(request.GroupUid));
            if (string.IsNullOrEmpty(request?.CallUid)) throw new ArgumentNullException(nameof(request.CallUid));
            if (request.Members == null) throw new Exception(nameof(request.Members));

            // Forwards the posted Members to RemoveUsersFromCallRoom along with the caller.
            _chatCallsManager.RemoveUsersFromCallRoom(CurrentUser, request.GroupUid, request.CallUid, request.Members);
        }

        [HttpGet]
        [Route("Incoming")]
        public IActionResult GetIncoming()
        {
            var rooms = _chatCallsManager.GetIncoming(CurrentUser);
            var groups = new List<GroupIncomingCall>();
            foreach (var room in rooms)
            {
                // Builds one entry per incoming room: RoomUid becomes GroupUid, originalCallType
                // becomes Type, and UserJid lists every participant's jid.
                groups.Add(new GroupIncomingCall { GroupUid = room.RoomUid, CallUid = room.CallUid, Type = room.originalCallType, UserJid = room.Participants.Select(a => a.UserJid).ToList() });
            }

            var response = new List<object>();
            response.AddRange(groups);
            // The body is JSON text already serialized with indentation, not an object left to the
            // output formatter.
            return Ok(JsonConvert.SerializeObject(response, Formatting.Indented));
        }

        [HttpGet]
        [Route("Rooms")]
        public IActionResult GetRooms(int offset = 0, int pageSize = 20)
        {
            // The manager takes page size before offset, the reverse of this action's parameter
            // order.
            var response = _chatCallsManager.GetRooms(CurrentUser, pageSize, offset);
            return Ok(response);
        }

        [HttpPost]
        [Route("CallHistory")]
        public IActionResult GetCallHistory([FromBody]GetCallHistoryRequest request)
        {
            // A null body, a null list and an empty list all throw; Offset and PageSize come
            // straight from the body and are 0 when omitted.
            if (request?.UserJids == null || request.UserJids.Count == 0)
            {
                throw new ArgumentNullException(nameof(request.UserJids));
            }
            var response = _chatCallsManager.GetCallHistory(CurrentUser, request.UserJids, request.Offset, request.PageSize);
            return Ok(ToGetCallHistoryResponse(response));
        }

        /// <summary>
        /// Returns the seconds between Start and End, counting up to now while End is null;
        /// fractions are truncated and negative results clamp to 0. Example: Start 12:00:00 and End
        /// 12:02:30.9 give 150.
        /// </summary>
        private int CalculateDuration(KeyValuePair<string, CallInfo> kv)
        {
            var duration = (int)((kv.Value.End ?? DateTime.UtcNow) - kv.Value.Start).TotalSeconds;
            if (duration < 0)
                duration = 0;
            return duration;
        }

        private GetCallHistoryResponse ToGetCallHistoryResponse(EnumerablePaging<CallInfo> info)
        {
            // The grouping key is the members sorted and joined with no separator: members [b, a]
            // and [a, b] both give the key "ab", so calls among the same people merge.
            var result = info.Data.Select(a => new KeyValuePair<string, CallInfo>(string.Join("", a.Members.OrderBy(x => x)), a)).ToList();
            var resultValued = new Dictionary<string, ShortHistoryCall>();

            foreach (var kv in result)
            {
                // A repeated key only appends a history entry, because the Members list kept for a
                // group comes from the first call seen with that key.
                if (resultValued.ContainsKey(kv.Key))
                {
                    var duration = CalculateDuration(kv);
                    resultValued[kv.Key].History.Add(new CallHistory
                    {
                        StartTime = kv.Value.Start,
                        Type = kv.Value.Type.ToString(),
                        Duration = duration
                    });
                }
                else
                {
                    var duration = CalculateDuration(kv);
                    resultValued.Add(kv.Key, new ShortHistoryCall
                    {
                        Members = kv.Value.Members,
                        History = new List<CallHistory>
                        {
                            new CallHistory
                            {
                                Type = kv.Value.Type.ToString(),
                                StartTime = kv.Value.Start,
                                Duration = duration
                            }
                        }
                    });
                }
            }

            // TotalCount is the paging result's count cast to int, not the number of grouped
            // entries.
            return new GetCallHistoryResponse
            {
                TotalCount = (int)info.TotalCount,
                Data = resultValued.Values.ToList()
            };
        }

        [HttpGet]
        [Route("getAll")]
        public IActionResult GetAll()
        {
            // GetAllRooms receives no user, so nothing here limits the list to the caller; it is
            // returned as indented JSON text.
            return Ok(JsonConvert.SerializeObject(_chatCallsManager.GetAllRooms(), Formatting.Indented));
        }

    }

    /// <summary>
    /// Body for CallHistory: UserJids must hold at least one jid, and Offset and PageSize reach the
    /// manager unchanged.
    /// </summary>
    public sealed class GetCallHistoryRequest
    {
        public List<string> UserJids { get; set; }
        public int Offset { get; set; }
        public int PageSize { get; set; }
    }

    public sealed class StopCallRequest
    {
        public string GroupUid { get; set; }
        public List<string> MembersJid { get; set; }
    }

    /// <summary>
    /// Body for POST start; Type is parsed case-insensitively into CallType, and Members may gain
    /// the caller's jid.
    /// </summary>
    public sealed class StartCallRequest
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public List<string> Members { get; set; }
        public string CallUid { get; set; }
    }

    public sealed class GetHistoryCallResponse
    {
        public string Type { get; set; }
        public string GroupUid { get; set; }
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
        public int Duration { get; set; }
        public string OwnerJid { get; set; }
        public List<string> Members { get; set; }
    }

    public sealed class GetCallHistoryResponse
    {
        public List<ShortHistoryCall> Data { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// One entry per distinct member set, with one CallHistory for each call, in the order the
    /// paging result gave them.
    /// </summary>
    public sealed class ShortHistoryCall
    {
        public List<string> Members { get; set; }
        public List<CallHistory> History { get; set; }
    }

    /// <summary>
    /// Duration is whole seconds from CalculateDuration, and Type is the CallType name from
    /// ToString.
    /// </summary>
    public sealed class CallHistory
    {
        public DateTime StartTime { get; set; }
        public int Duration { get; set; }
        public string Type { get; set; }
    }

    public sealed class PeerToPeerIncomingCall
    {
        public string UserJid { get; set; }
        public string GroupUid { get; set; }
        public string CallUid { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Filled by GetIncoming, where UserJid holds the jids of all room participants.
    /// </summary>
    public sealed class GroupIncomingCall
    {
        public List<string> UserJid { get; set; }
        public string GroupUid { get; set; }
        public string CallUid { get; set; }
        public string Type { get; set; }
    }
}
