using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.LDap;

/// <summary>
/// A user read from LDAP, ready to be created or updated: account data, roles from group
/// membership, photo and the users reporting to them.
/// </summary>
public sealed class AddLdapUser
{
    /// <summary>
    /// Account data mapped from the directory attributes.
    /// </summary>
    public AddAdminUserRequest User { get; set; }

    /// <summary>
    /// Roles given by the user's directory groups.
    /// </summary>
    public List<AdminAddRoleToUser> Roles { get; set; } = new List<AdminAddRoleToUser>();

    /// <summary>
    /// Distinguished name of the user's directory entry.
    /// </summary>
    public string Dn { get; set; }

    /// <summary>
    /// Distinguished names of the users reporting to this one (directReports).
    /// </summary>
    public List<string> SubordinatesDn { get; set; }

    /// <summary>
    /// Photo from the directory; null when there is none.
    /// </summary>
    public byte[] Image { get; set; }
}
