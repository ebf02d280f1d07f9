/*
 * A user's relation to a contact, with a state, optional hold-until and timestamp, raw Json, job
 * fields and four visibility settings. As with recommendations, equality and hashing use only
 * ContactId and OwnerId, so two relations with the same pair but different states compare equal.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ChatUserRelation
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }
        public bool Enable { get; set; }    
        public ChatUserRelationState State { get; set; }
        public long? UserId { get; set; }
        public string Json { get; set; }
        public string Jid { get; set; }
        public string Position { get; set; }
        public string Company { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? HoldTo { get; set; }

        /// <summary> Видимость полей контакта (004 ContactAccessService) </summary>
        public HideStatus HideEmail { get; set; }
        public HideStatus HidePhone { get; set; }
        public HideStatus HideJobPosition { get; set; }
        public HideStatus HideManager { get; set; }


        /// <summary>
        /// Identity first, then a type check that also rejects null; only the ContactId and OwnerId
        /// pair decides the rest.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            var otherContact = obj as ChatUserRelation;
            if (otherContact == null)
                return false;

            return ContactId == otherContact.ContactId
                   && OwnerId == otherContact.OwnerId;
        }

        /// <summary>
        /// Builds the hash from the text ContactId_OwnerId; the separator keeps pairs like 1 and 23
        /// distinct from 12 and 3.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }

        /// <summary>
        /// Shows owner id and name, e.g. "7 - Team"; a null Name leaves just "7 - ".
        /// </summary>
        public override string ToString()
        {
            return $"{OwnerId} - {Name}";
        }
    }
}
