/*
 * General user fields for the full user view: names, contact data, login and confirmation flag,
 * kind and type, positions, roles, status, customer, reset link and LDAP identifier.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Impl.Profiles;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class UserGeneralInformationModel
    {
        public string Avatar { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string MiddleName { get; set; }
        public string Email { get; set; }
        public bool IsConfirmed { get; set; }
        public string Login { get; set; }
        
        /// <summary>
        /// Marked Obsolete("Old"); UserType is the field here that carries no Obsolete mark.
        /// </summary>
        [Obsolete("Old")]
        public UserKind UserKind { get; set; }
        public UserType UserType { get; set; }
        public string MobilePhone { get; set; }
        public List<PositionInfoModel> Positions { get; set; }
        /// <summary>
        /// Roles and Customer use CatalogValue, while Positions uses PositionInfoModel.
        /// </summary>
        public List<CatalogValue> Roles { get; set; }
        public UserStatus Status { get; set; }
        public string InternetAddress { get; set; }
        public CatalogValue Customer { get; set; }
        public string ResetPasswordUrl { get; set; }
        public string LdapIdentifier { get; set; }
    }
}
