/*
 * Profile building blocks. UserProfileCommon holds personal data and dates. UserProfilePosition
 * pairs a position with a director, both as CatalogValue.
 */
using System;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Contracts.PermissionRoles;

namespace Storage.Server.Controllers.Models.V2.UserProfile
{
    public class UserProfileCommon
    {
        public string FirstName { get; set; }

        public string SurName { get; set; }

        public string MiddleName { get; set; }

        /// <summary>
        /// Gender enum here, whereas UserAdditionalInfoModel stores gender as an int.
        /// </summary>
        public Gender Gender { get; set; }

        public DateTime? BirthDate { get; set; }

        public string Address { get; set; }

        public string Phone { get; set; }
        
        public string AdditionalPhone { get; set; }

        /// <summary>
        /// Nullable, while DateOfCreate is a plain DateTime that defaults to DateTime.MinValue when
        /// unset.
        /// </summary>
        public DateTime? LastEntryDate { get; set; }
        
        public DateTime DateOfCreate { get; set; }
    }
    
    public class UserProfilePosition
    {
        public CatalogValue Position { get; set; }
        public CatalogValue Director { get; set; }
    }

    
}
