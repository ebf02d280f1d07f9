/*
 * Holds one contact's entry in a user's address book, made of the ids linking it to its book,
 * contact and owner, favorite and personal flags, name parts, free-text fields and group ids, and
 * builds a display name from the name parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookLink
    {
        public long Id { get; set; }
        /// <summary>
        /// Name is separate from the three name parts, and GetFullName never reads it.
        /// </summary>
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }        
        public string Surname { get; set; }        
        public long AddressBookId { get; set; }        
        public long ContactId { get; set; }        
        public bool IsFavorite { get; set; }        
        public bool IsPersonal { get; set; }        
        public ContactDetails Contact { get; set; }        
        public string Position { get; set; }        
        public string Address { get; set; }
        public string About { get; set; }
        public string Department { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string PhoneNumbers { get; set; }
        public string LocalPhone { get; set; }        
        public DateTime? BirthDate { get; set; }
        public long OwnerId { get; set; }
        public List<long> GroupIds { get; set; }

        /// <summary>
        /// Joins the non-empty parts in surname, first name, middle name order with single spaces;
        /// e.g. Surname "S", FirstName "F", MiddleName null gives "S F".
        /// </summary>
        public string GetFullName()
        {
            var result = new List<string>();
            if (!string.IsNullOrEmpty(Surname))
            {
                result.Add(Surname);
            }

            if (!string.IsNullOrEmpty(FirstName))
            {
                result.Add(FirstName);
            }

            if (!string.IsNullOrEmpty(MiddleName))
            {
                result.Add(MiddleName);
            }

            // When all three parts are null or empty, Email is returned in their place, and it may
            // itself be null.
            return result.Any()
                ? string.Join(" ", result)
                : Email;
        }
    }
}
