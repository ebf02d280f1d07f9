/*
 * System notice for a room, with the acting user id, the affected user ids, the room's previous
 * title and the notification kind.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public class SystemGroupNotificationMessage
    {
        public long PerformedActionUserId { get; set; }
        public List<long> AffectedUserIds { get; set; }
        public string RoomUid { get; set; }
        public string roomOldTitle { get; set; }
        public SystemGroupNotificationType NotificationType { get; set; }
    }
}
