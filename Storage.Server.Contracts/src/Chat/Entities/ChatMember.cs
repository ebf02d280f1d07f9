/*
 * Base chat member entity that ties a user id, contact id and jid to a group uid, with join and
 * until dates, enable and admin flags, send permissions, roles, state and type.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public class ChatMember
    {
        /// <summary>
        /// Both send permissions start true, Roles starts as "none" and State as 1, so object
        /// initializers such as those in UserHelpers keep these values unless they set the
        /// property, as they do for CanSendNotification.
        /// </summary>
        public ChatMember()
        {
            CanSendMessages = true;
            CanSendNotification = true;

            Roles = "none";
            State = 1;
        }

        public long Id { get; set; }

        public string GroupUid { get; set; }

        public string Jid { get; set; }

        public DateTime Joined { get; set; }

        public DateTime? UntilDate { get; set; }

        public bool IsEnabled { get; set; }

        public bool CanSendMessages { get; set; }

        public bool CanSendNotification { get; set; }

        public long UserId { get; set; }

        public long ContactId { get; set; }

        public string Name { get; set; }

        public string Login { get; set; }

        public bool IsAdmin { get; set; }

        public string Roles { get; set; }

        public int State { get; set; }

        public int Type { get; set; }
    }
}
