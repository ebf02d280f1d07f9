/*
 * Builds a chat-facing view of a User by copying its identity, name parts, email, phone numbers,
 * type and status, and attaches the user's not-approved entries.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatUserResponse
    {
        public ChatUserResponse() { }

        /// <summary>
        /// A null user returns early and leaves every property at its default, NotApproved
        /// included, so callers get an empty response instead of an exception.
        /// </summary>
        public ChatUserResponse(User elem, IEnumerable<NotApproved> notApproved)
        {
            if (elem == null)
            {
                return;
            }

            Id = elem.Id;
            Jid = elem.Jid;
            Login = elem.Login;
            Name = elem.Name;
            // Contact may be null; the null-conditional then leaves the name parts and phone
            // numbers null instead of throwing.
            FirstName = elem.Contact?.FirstName;
            Surname = elem.Contact?.Surname;
            MiddleName = elem.Contact?.MiddleName;
            Email = elem.Email;
            PhoneNumbers = elem.Contact?.PhoneNumber;
            // The user type is stored as its integer value.
            Type = (int)elem.Type;
            UserState = elem.Status;
            // A missing ContactId becomes 0.
            ChatContactId = elem.ContactId.GetValueOrDefault();
            NotApproved = notApproved;
        }

        public long Id { get; set; }
        public string Jid { get; set; }
        public string Login { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumbers { get; set; }
        public int Type { get; set; }
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public UserStatus UserState { get; set; }
        /// <summary>
        /// The mapping constructor does not fill About or BirthDate, so they must be set
        /// separately.
        /// </summary>
        public string About { get; set; }
        public DateTime? BirthDate { get; set; }
        public long ChatContactId { get; set; }
        public IEnumerable<NotApproved> NotApproved { get; set; }
    }
}
