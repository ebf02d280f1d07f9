/*
 * Carries a code together with customer, login, phone, device and application data, two password
 * fields and a push token, plus profile fields such as names, birth date, department, supervisor,
 * addresses and country.
 */
using System;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class CheckCodeRequest
    {
        public int CustomerId { get; set; }
        public string Login { get; set; }
        public string Phone { get; set; }
        public string Code { get; set; }
        public string DeviceId { get; set; }
        public string DeviceDescription { get; set; }
        public string Password { get; set; }
        public string UserPassword { get; set; }
        public string Application { get; set; }
        public string PushToken { get; set; }

        public string Email { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string About { get; set; }
        public string UrlServerName { get; set; }
        public string Position { get; set; }
        public DateTime? BirthDate { get; set; }
        public long? DepartmentId { get; set; }
        public string Profile { get; set; }
        /// <summary>
        /// Gender and UserType are enums, so a request that omits them binds to their zero member.
        /// </summary>
        public Gender Gender { get; set; }
        public long? SupervisorId { get; set; }
        public long? FullAddress { get; set; }
        public long? OfficeAddress { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public string PostIndex { get; set; }

        public string Country { get; set; }
        /// <summary>
        /// Named UserType here, while AddUserRequest calls the same kind of field Type.
        /// </summary>
        public UserType UserType { get; set; }
    }
}
