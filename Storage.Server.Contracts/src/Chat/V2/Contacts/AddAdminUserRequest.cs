using System;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// A user added (or updated) by an administrator, an import or an LDAP sync: account, name,
    /// contact details and the customer the user belongs to.
    /// </summary>
    public sealed class AddAdminUserRequest
    {
        public int CustomerId { get; set; }

        /// <summary>
        /// Quota of the user; the customer's default quota when it is null.
        /// </summary>
        public long? QuotaId { get; set; }

        public string Login { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string AdditionalEmail { get; set; }

        /// <summary>
        /// Address to link to the user as a mailbox.
        /// </summary>
        public string LinkEmail { get; set; }

        public string Phone { get; set; }
        public string AdditionalPhoneNumber { get; set; }

        /// <summary>
        /// Overwrite the stored phone numbers even with an empty value.
        /// </summary>
        public bool ShouldUpdatePhone { get; set; }
        public bool ShouldUpdateAdditionalPhoneNumber { get; set; }

        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string MiddleName { get; set; }
        public DateTime? BirthDate { get; set; }
        public Gender Gender { get; set; }
        public string Position { get; set; }
        public string Department { get; set; }
        public string Organization { get; set; }
        public string TeamNumber { get; set; }
        public string Notes { get; set; }
        public string Address { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public string Profile { get; set; }

        /// <summary>
        /// Id of the user in the system the user comes from; the login when there is none.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Distinguished name of the user in LDAP.
        /// </summary>
        public string LoginLdap { get; set; }

        /// <summary>
        /// LDAP login of the user's manager.
        /// </summary>
        public string ManagerLdapLogin { get; set; }

        public UserStatus UserStatus { get; set; }
        public UserType UserType { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsConfirmed { get; set; }
        public bool IsNewUser { get; set; }

        /// <summary>
        /// Do not create the customer when it does not exist.
        /// </summary>
        public bool SkipAddCustomerIfNotExists { get; set; }

        /// <summary>
        /// The caller already looked for an existing user with this login.
        /// </summary>
        public bool AlreadyCallTryFound { get; set; }

        /// <summary>
        /// Address of the server, for links in the letters sent to the user.
        /// </summary>
        public string UrlServerName { get; set; }
    }
}
