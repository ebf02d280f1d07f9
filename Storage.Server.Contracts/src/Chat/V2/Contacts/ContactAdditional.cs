/*
 * Extra profile data for a contact: interests both as objects and as bare ids, group and
 * department, gender, city and country, job and company, an extra phone and email, a supervisor,
 * social accounts and a team number.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactAdditional
    {
        public List<UserInterest> UserInterests { get; set; }
        public long? GroupId { get; set; }
        public GroupEntity Group { get; set; }
        public GroupEntity Department { get; set; }
        public Gender Gender { get; set; }
        public UserCity City { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// FullAddress and OfficeAddress are nullable longs, so they hold numbers rather than
        /// address text, and null means none is set.
        /// </summary>
        public long? FullAddress { get; set; }
        public long? OfficeAddress { get; set; }
        public long[] InterestIds { get; set; }
        public string Position { get; set; }
        public string Company { get; set; }
        public string Profile { get; set; }
        public string PostIndex { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public long? SupervisorId { get; set; }
        public string AdditionalEmail { get; set; }
        public List<SocialNetworkAccount> SocialNetworkAccounts { get; set; }
        public string TeamNumber { get; set; }
    }
}
