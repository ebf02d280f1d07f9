/*
 * Carries everything a client may send to add a user: identity and contact fields, device and
 * application data, two password fields, a push token, flags that skip the SMS or ignore phone and
 * email, and profile details. Several members are marked obsolete but still bind from incoming
 * data.
 */
using System;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2.Users;
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class AddUserRequest
    {
        /// <summary>
        /// Defaults Type to UserType.User, so a request that never sets it still creates an
        /// ordinary user; a serializer that sets Type after construction overrides this default.
        /// </summary>
        public AddUserRequest()
        {
            this.Type = UserType.User;
        }

        public int CustomerId { get; set; }
        public string Login { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }

        public string About { get; set; }
        public string ExternalId { get; set; }

        public string Code { get; set; }
        public string DeviceId { get; set; }
        public string DeviceDescription { get; set; }
        public string Password { get; set; }
        public string UserPassword { get; set; }
        public string Application { get; set; }
        public string PushToken { get; set; }
        public string UrlServerName { get; set; }
        /// <summary>
        /// Both flags default to false, so the SMS is sent and phone and email are used unless a
        /// caller opts out.
        /// </summary>
        public bool IsSkipSendSms { get; set; }
        public bool IgnorePhoneEmail { get; set; }
        /// <summary>
        /// Obsolete members stay so existing clients keep binding; reading or writing them from
        /// code raises an Obsolete warning with the text shown.
        /// </summary>
        [Obsolete("Old")]
        public string Position { get; set; }
        public DateTime? BirthDate { get; set; }
        [Obsolete("Old")]
        public long? DepartmentId { get; set; }
        public string Profile { get; set; }
        [Obsolete("Old")]
        public long? SupervisorId { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public Gender Gender { get; set; }
        public long? FullAddress { get; set; }
        [Obsolete("Old")]
        public long? OfficeAddress { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public string Ip { get; set; }

        public UserType Type { get; set; }

    }
}
