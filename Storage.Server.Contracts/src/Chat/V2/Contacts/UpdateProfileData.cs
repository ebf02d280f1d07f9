/*
 * Bundles a requested profile change with the user and device it applies to, the server name, and
 * flags for password checking and privileged changes.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class UpdateProfileData
    {
        public UpdateProfileRequest NewProfile { get; set; }

        public User User { get; set; }

        public Device Device { get; set; }

        public string UrlServerName { get; set; }

        public bool IsCheckPassword { get; set; }

        public bool AllowPrivilegedChanges { get; set; }
    }
}
