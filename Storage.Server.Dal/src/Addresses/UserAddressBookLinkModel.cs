/*
 * Carries a reduced view of an address book entry with its ids, name, personal and favorite flags,
 * group ids and contact details, but without the separate name parts and text fields.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookLinkModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long AddressBookId { get; set; }

        public long ContactId { get; set; }

        public bool IsPersonal { get; set; }

        public bool IsFavorite { get; set; }

        public List<long> GroupIds { get; set; }

        public ContactDetails Contact { get; set; }
    }
}
