/*
 * Data holder for one call room: room and call uids, the call type both typed and as a raw string,
 * the initiator by jid and id, creation time and participants.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;

#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class CallRoom {
    public string? RoomUid { get; set; }
    public string? CallUid { get; set; }
    public CallChatTypes CallType { get; set; }
    public string? originalCallType { get; set; }
    public string? InitiatorJid { get; set; }
    public long InitiatorId { get; set; }
    public DateTime CreateTime { get; set; }
    public List<CallRoomParticipant>? Participants { get; set; }
}
