/*
 * Groups a contact's phone numbers into separate work and mobile lists.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookLinkContactContainer
    {
        public List<string> WorkPhone { get; set; }

        public List<string> MobilePhone { get; set; }
    }
}
