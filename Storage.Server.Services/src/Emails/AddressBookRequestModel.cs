/*
 * Describes an address-book query made of id and customer filters, text filters for a substring,
 * email and phone, paging and sort order. It can be turned into a request data object that also
 * carries a user.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.Emails
{
    public sealed class AddressBookRequestData : AddressBookRequestModel
    {
        public Storage.Server.Contracts.Models.User User { get; set; }
    }

    public class AddressBookRequestModel
    {
        public long[] Ids { get; set; }        
        public int[] CustomerIds { get; set; }
        public List<int> AllCustomerIds { get; set; }
        public List<long> ContactIds { get; set; }
        public List<long> RoleIds { get; set; }
        public List<long> GroupIds { get; set; }
        public string Like { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public int? Count { get; set; }
        public int Offset { get; set; }

        public Storage.Server.Dal.Auth.UserSortField? OrderField { get; set; }
        public Storage.Server.Contracts.SortMode SortOrder { get; set; }

        /// <summary>
        /// Copies every filter, paging and sort property into a new AddressBookRequestData. Arrays
        /// and lists are passed by reference, not cloned, so changing one later also changes the
        /// copy. User is left null for the caller to set.
        /// </summary>
        public AddressBookRequestData Convert()
        {
            return new AddressBookRequestData
            {
                Ids = Ids,
                CustomerIds = CustomerIds,
                AllCustomerIds = AllCustomerIds,
                ContactIds = ContactIds,
                RoleIds = RoleIds,
                GroupIds = GroupIds,
                Like = Like,
                Email = Email,
                Phone = Phone,
                Count = Count,
                Offset = Offset,
                OrderField = OrderField,
                SortOrder = SortOrder
            };
        }
    }
}
