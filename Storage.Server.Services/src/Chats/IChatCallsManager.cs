/*
 * Contract for group call rooms: starting and stopping calls, removing members or the acting user,
 * and listing incoming, paged, historical and all rooms.
 */
using System.Collections.Generic;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Calls;
using Storage.Server.Services.Chats.Entities;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IChatCallsManager {
    void StartCall(User contextUser, string groupUid, string callUid, List<string> participantList, CallType callType);
    void StopCall(User contextUser, string groupUid, string callUid);
    void RemoveUsersFromCallRoom(User contextUser, string groupUid, string callUid, List<string> membersToRemove);
    void RemoveUserFromCall(User contextUser, string groupUid, string callUid);
    List<CallRoom> GetIncoming(User user);
    EnumerablePaging<CallInfo> GetRooms(User user, int pageSize, int offset);
    /// <summary>
    /// Takes offset before pageSize, the reverse of GetRooms, so positional arguments must follow
    /// each method's own order.
    /// </summary>
    EnumerablePaging<CallInfo> GetCallHistory(User user, List<string> userJids, int offset, int pageSize);
    List<CallRoom> GetAllRooms();
}
