/*
 * Call push payloads: VoipPushNotification describes a call in a room with its type and
 * participants, and ParticipantShortInfo gives each participant's jid and display name.
 */
using Storage.Server.Contracts.Chat.Entities;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Push
{
    public class VoipPushNotification
    {
        public string RoomUid { get; set; }
        public string RoomTitle { get; set; }
        public string Body { get; set; }
        public string CallUid { get; set; }
        public CallChatTypes Type { get; set; }
        public List<ParticipantShortInfo> Participants { get; set; }
        public PushNotificationType PushNotificationType { get; set; }
    }

    /// <summary>
    /// Minimal participant entry used in the Participants list.
    /// </summary>
    public class ParticipantShortInfo
    {
        public string Jid { get; set; }
        public string Name { get; set; }
    }
}
