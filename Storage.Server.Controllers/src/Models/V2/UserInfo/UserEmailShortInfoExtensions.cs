using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    /// <summary>
    /// Maps a user's mailbox to its short form for the profile.
    /// </summary>
    public static class UserEmailShortInfoExtensions
    {
        /// <summary>
        /// The short form of the mailbox; <paramref name="sameAddress"/> are the mailboxes with the
        /// same address, of which those of other users are listed as rename conflicts. The password
        /// is never copied. Only a mailbox on an integrated mail server, not from LDAP and without
        /// conflicts, can be renamed.
        /// </summary>
        public static UserEmailShortInfo MapUserEmailShortInfo(this UserEmail email, IEnumerable<UserEmail> sameAddress = null)
        {
            if (email == null)
                return null;

            var conflicts = (sameAddress ?? Enumerable.Empty<UserEmail>())
                .Where(x => x != null && x.UserId != email.UserId)
                .Select(x => new ConflictEmail { Email = x.Email, UserId = x.UserId, UserName = x.Name })
                .ToList();
            var isIntegrated = email.EmailServer != null && email.EmailServer.IntegrationType != EmailServerIntegrationType.None;
            var isLdap = email.EmailOrigin == ItemOrigin.Ldap;

            return new UserEmailShortInfo
            {
                Id = email.Id,
                Email = email.Email,
                Login = email.Login,
                UserId = email.UserId,
                EmailServer = email.EmailServer,
                IsIntegrated = isIntegrated,
                IsLdap = isLdap,
                IsCanRename = isIntegrated && !isLdap && conflicts.Count == 0,
                RenameConflictEmails = conflicts,
                ImapAuthFailCount = email.ImapAuthFailCount,
                ImapAuthBlocked = email.ImapAuthBlocked,
                ImapAuthError = email.ImapAuthError
            };
        }
    }
}
