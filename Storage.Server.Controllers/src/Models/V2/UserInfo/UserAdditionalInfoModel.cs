/*
 * Secondary user details: phone, birth date, gender code, postal data, creation and last-visit
 * times, and FullAddress as an Id/Name ItemModel.
 */
using System;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class UserAdditionalInfoModel
    {
        public string PhoneNumber { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// A plain int, unlike the Gender enum used by UserProfileCommon.
        /// </summary>
        public int Gender { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public DateTime? DateOfCreate { get; set; }
        public DateTime? LastVisit { get; set; }
        public string InternetAddress { get; set; }
        public ItemModel FullAddress { get; set; }
    }
}
