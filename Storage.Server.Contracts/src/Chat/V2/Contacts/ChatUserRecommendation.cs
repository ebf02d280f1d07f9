/*
 * A contact recommended to a user, with the contact's identity, job and contact fields and four
 * visibility settings. Two recommendations count as equal when ContactId and OwnerId match,
 * whatever their other fields hold, and hashing follows the same pair so sets and dictionaries
 * stay consistent.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ChatUserRecommendation
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }   
        public bool Enable { get; set; }    
        public long? UserId { get; set; }
        public string Jid { get; set; }
        public int Type { get; set; }
        public UserAccessTypes? AccessType { get; set; }
        public int RecommendationType { get; set; }
        public string Position { get; set; }
        public string Company { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Email { get; set; }
        public string PhoneNumbers { get; set; }
        public string Department { get; set; }

        /// <summary> Видимость полей контакта (004 ContactAccessService) </summary>
        public HideStatus HideEmail { get; set; }
        public HideStatus HidePhone { get; set; }
        public HideStatus HideJobPosition { get; set; }
        public HideStatus HideManager { get; set; }

        /// <summary>
        /// Same reference returns true at once; null or any other type is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            var otherContact = obj as ChatUserRecommendation;
            if (otherContact == null)
                return false;

            return ContactId == otherContact.ContactId
                   && OwnerId == otherContact.OwnerId;
        }

        /// <summary>
        /// Hashes the text ContactId_OwnerId so equal objects hash alike; the underscore keeps
        /// contact 1 with owner 23 ("1_23") apart from contact 12 with owner 3 ("12_3").
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }

        /// <summary>
        /// Shows owner id and name, e.g. owner 7 named Team gives "7 - Team".
        /// </summary>
        public override string ToString()
        {
            return $"{OwnerId} - {Name}";
        }
    }
}
