using System.Collections.Generic;

namespace Storage.Server.Services.LDap;

/// <summary>
/// Subordinates of a manager found in LDAP, by the unique id attribute of each.
/// </summary>
public sealed class AddUserManager
{
    /// <summary>
    /// Unique ids of the subordinates.
    /// </summary>
    public List<string> Uids { get; set; } = new List<string>();
}
