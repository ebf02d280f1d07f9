/*
 * Holds the filter, paging and sort options for a lookup of address book entries, such as entry
 * and book ids, a text query with a like switch, email, phone and group filters, the requesting
 * user, and offset and size.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookRequest
    {
        public long[] Ids { get; set; }

        public string Query { get; set; }

        public long[] AddressBookIds { get; set; }

        public bool UseLike { get; set; }

        public User User { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }
        
        /// <summary>
        /// Nullable, so the sort field can be left unset, while SortOrder always holds a value.
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        public SortMode SortOrder { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }
        
        public List<long> GroupIds { get; set; }
    }
}
