using System.Collections.Generic;

namespace Storage.Server.Services.LDap;

/// <summary>
/// What <see cref="ILdapGroupReader"/> returns for one group (Read) or member (ReadMember) entry.
/// </summary>
public sealed class LdapGroupReadResult
{
    /// <summary> DN that was read. </summary>
    public string Dn { get; set; }

    /// <summary> False when the directory holds no entry under <see cref="Dn"/>. </summary>
    public bool Found { get; set; }

    /// <summary> Values of the group member attribute of the entry (member DNs or ids); empty when it has none. </summary>
    public List<string> Members { get; set; } = new List<string>();
}
